/*
 * Holds the executability state shared by the async commands, and the JobCreated event they raise
 * for each job they build. The state comes from one of two sources. It can be an IObservable<bool>
 * fed through a private observer, or a Func<bool> that is evaluated only when
 * RaiseCanExecuteChanged is called. Derived commands implement the protected Execute, which the
 * explicit ICommand.Execute forwards to.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IXRATO.AsyncCommand
{
    public abstract class AsyncCommandBase : IAsyncCommand, ICommand
    {
        // STA制約が問題になるため
        private Func<bool> canExecuteDelegate;

        public event EventHandler CanExecuteChanged;

        protected void OnCanExecuteChanged()
        {
            var canExecuteChanged = this.CanExecuteChanged;

            if (canExecuteChanged != null) { canExecuteChanged(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Starts false; with the Func&lt;bool&gt; constructor it stays false until the first
        /// RaiseCanExecuteChanged call.
        /// </summary>
        private bool canExecute;

        /// <summary>
        /// The parameter is ignored and the cached value is returned; nothing is re-evaluated here.
        /// </summary>
        public virtual bool CanExecute(object parameter)
        {
            return this.canExecute;
        }

        protected abstract void Execute(object parameter);

        void ICommand.Execute(object parameter)
        {
            this.Execute(parameter);
        }

        public event EventHandler<JobCreatedEventArgs> JobCreated;

        protected virtual void OnJobCreated(IAsyncJob job)
        {
            var jobCreated = this.JobCreated;

            if (jobCreated != null)
            {
                jobCreated(this, new JobCreatedEventArgs(job));
            }
        }
        
        /// <summary>
        /// Null makes each job start on the current TaskScheduler; a value assigned later affects
        /// only jobs created after it.
        /// </summary>
        public TaskScheduler Scheduler { get; set; }



        /// <summary>
        /// Without a source the command is always executable. With one, initialCanExecute is pushed
        /// before subscribing, so a source that emits on subscribe overrides it.
        /// </summary>
        public AsyncCommandBase(IObservable<bool> canExecuteSource = null, bool initialCanExecute = false)
        {
            if (canExecuteSource == null)
            {
                this.canExecute = true;
                return;
            }

            var observer = new CanExecuteObserver(this);

            observer.OnNext(initialCanExecute);
            canExecuteSource.Subscribe(observer);
        }

        // STA制約が問題になる場合のコンストラクタ
        public AsyncCommandBase(Func<bool> canExecuteDelegate)
        {
            if (canExecuteDelegate == null)
                throw new ArgumentNullException("canExecuteDelegate");
            this.canExecuteDelegate = canExecuteDelegate;
        }

        /// <summary>
        /// With an observable source there is no delegate, so this only re-raises CanExecuteChanged
        /// with the value unchanged.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (canExecuteDelegate != null)
            {
                canExecute = canExecuteDelegate();
            }
            OnCanExecuteChanged();
        }

        private class CanExecuteObserver : IObserver<bool>
        {
            private AsyncCommandBase asyncCommand;
            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            /// <summary>
            /// A repeated value raises nothing; the event is raised on whatever thread the source
            /// emits on, and OnError or OnCompleted leave the last value in place.
            /// </summary>
            public void OnNext(bool value)
            {
                if (this.asyncCommand.canExecute == value)
                {
                    return;
                }

                this.asyncCommand.canExecute = value;
                this.asyncCommand.OnCanExecuteChanged();
            }

            public CanExecuteObserver(AsyncCommandBase asyncCommand)
            {
                if (asyncCommand == null)
                {
                    throw new ArgumentNullException("asyncCommand");
                }
                this.asyncCommand = asyncCommand;
            }
        }
    }
}
