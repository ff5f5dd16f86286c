/*
 * Shared life cycle of every job. The constructor asks the derived class for an unstarted task,
 * Start schedules it once, the derived continuation drives the state flags, and Dispose tears the
 * job down. The task's Id becomes the job Id, so the Id carried in CompletedInfo, ErrorInfo and
 * CanceledInfo matches the job. Each state property raises PropertyChanged only when its value
 * changes. It does so on the thread that sets it, which is the task or continuation thread, not
 * the context the Progress callbacks post to.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IXRATO.AsyncCommand
{
    internal abstract class AsyncJobBase : IAsyncJob, INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var propertyChanged = this.PropertyChanged;

            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Dispose Pattern
        
        private Task task;
        /// <summary>
        /// Its token goes only to the task and continuation built by CreateTask, never to the
        /// action, so canceling it stops only work that has not started yet.
        /// </summary>
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        
        private bool disposed;

        protected virtual void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        protected virtual void ReleaseManagedResources()
        {
            // do nothing
        }

        protected virtual void ReleaseUnmanagedResources()
        {
            // do nothing
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            if (disposing)
            {
                // A task that is already running keeps running; the cancel only stops a task that
                // has not started, or its continuation, and in that case IsCompleted is never set.
                if (!this.task.IsCompleted && (this.tokenSource != null))
                {
                    this.tokenSource.Cancel();
                }

                // Removes every subscriber, so nothing is notified through this job after
                // disposal.
                if (this.PropertyChanged != null)
                {
                    foreach (var handler in PropertyChanged.GetInvocationList().Cast<PropertyChangedEventHandler>())
                    {
                        this.PropertyChanged -= handler;
                    }
                }
                
                this.tokenSource.Dispose();
                this.tokenSource = null;

                // Task.Dispose throws on a task that has not reached a final state, so an
                // unfinished task is left alone and only a finished one is disposed.
                if (this.task != null && this.task.IsCompleted)
                {
                    this.task.Dispose();
                    this.task = null;
                }

                // Derived jobs release their own cancellation source here.
                this.ReleaseManagedResources();
            }

            this.ReleaseUnmanagedResources();

            // Set last; after this, a second Dispose returns at the top, and Start and Cancel
            // throw ObjectDisposedException.
            this.disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Dispose Pattern

        /// <summary>
        /// キャンセル可能かどうか
        /// </summary>
        public bool CanBeCanceled
        {
            get
            {
                return this._CanBeCanceled;
            }
            protected set
            {
                if (this._CanBeCanceled == value)
                { return; }

                this._CanBeCanceled = value;
                this.OnPropertyChanged();
            }
        }
        private bool _CanBeCanceled;

        /// <summary>
        /// 実行中かどうか
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return this._IsRunning;
            }
            protected set
            {
                if (this._IsRunning == value)
                { return; }

                this._IsRunning = value;
                this.OnPropertyChanged();
            }
        }
        private bool _IsRunning;

        /// <summary>
        /// 実行終了通知中かどうか
        /// </summary>
        public bool IsNotifying
        {
            get
            {
                return this._IsNotifying;
            }
            protected set
            {
                if (this._IsNotifying == value)
                { return; }

                this._IsNotifying = value;
                this.OnPropertyChanged();
            }
        }
        private bool _IsNotifying;

        /// <summary>
        /// 完了したかどうか
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                return this._IsCompleted;
            }
            protected set
            {
                if (this._IsCompleted == value)
                { return; }

                this._IsCompleted = value;
                this.OnPropertyChanged();
            }
        }
        private bool _IsCompleted;

        /// <summary>
        /// キャンセルされたかどうか
        /// </summary>
        public bool IsCanceled
        {
            get
            {
                return this._IsCanceled;
            }
            protected set
            {
                if (this._IsCanceled == value)
                { return; }

                this._IsCanceled = value;
                this.OnPropertyChanged();
            }
        }
        private bool _IsCanceled;

        /// <summary>
        /// 実行が失敗したかどうか
        /// </summary>
        public bool IsFaulted
        {
            get
            {
                return this._IsFaulted;
            }
            protected set
            {
                if (this._IsFaulted == value)
                { return; }

                this._IsFaulted = value;
                this.OnPropertyChanged();
            }
        }
        private bool _IsFaulted;

        /// <summary>
        /// 実行が失敗した場合に示される例外
        /// </summary>
        public AggregateException Exception
        {
            get
            {
                return this._Exception;
            }
            protected set
            {
                if (this._Exception == value)
                { return; }

                this._Exception = value;
                this.OnPropertyChanged();
            }
        }
        private AggregateException _Exception;

        /// <summary>
        /// ジョブの説明
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// ジョブID
        /// </summary>
        public int Id { get; private set; }

        public abstract void Cancel();

        protected abstract Task CreateTask(CancellationToken token, params object[] parameters);

        /// <summary>
        /// Task.Start throws InvalidOperationException on a second call, so each job can be started
        /// only once.
        /// </summary>
        public void Start(TaskScheduler scheduler = null)
        {
            this.ThrowIfDisposed();

            if (scheduler == null)
            {
                this.task.Start();
            }
            else
            {
                this.task.Start(scheduler);
            }
        }

        /// <summary>
        /// CreateTask is virtual and runs here, before the derived constructor body, so
        /// implementations must take their inputs from parameters and not from derived fields.
        /// </summary>
        public AsyncJobBase(string description = "", params object[] parameters)
        {
            this.Description = description;
            this.task = this.CreateTask(this.tokenSource.Token, parameters);
            // Task.Id is assigned on first access, so reading it here fixes the job Id before the
            // task starts.
            this.Id = this.task.Id;
        }
    }
}
