/*
 * Turns an Action or Action<T> into an ICommand where each Execute builds a fresh background job,
 * announces it through JobCreated and then starts it on the command's Scheduler. The callbacks
 * given to a constructor are wrapped once in Progress<T>, so every job the command creates reports
 * to the synchronization context that was current when the command was constructed. The generic
 * command hands its command parameter to the action. When that parameter implements
 * ICancelableAsyncJobParameter, the job becomes cancelable. The non-generic command only builds
 * jobs that refuse Cancel.
 */
using System;
using Microsoft;

namespace IXRATO.AsyncCommand
{
    /// <summary>
    /// Offers no canceled callback, because the AsyncActionJob it creates throws
    /// NotSupportedException on Cancel.
    /// </summary>
    public class AsyncActionCommand : AsyncCommandBase
    {
        private Action executeAsync;
        private IProgress<CompletedInfo> onCompleted;
        private IProgress<ErrorInfo> onError;

        private Func<string> describeJob;

        public AsyncActionCommand(
            Action executeAsync,
            Action<CompletedInfo> onCompleted = null,
            Action<ErrorInfo> onError = null,
            Func<string> describeJob = null,
            IObservable<bool> canExecuteSource = null,
            bool initialCanExecute = false)
            :base(canExecuteSource, initialCanExecute)
        {
            if (executeAsync == null)
            {
                throw new ArgumentNullException("executeAsync");
            }
            this.executeAsync = executeAsync;
            // Progress<T> captures SynchronizationContext.Current at this point, so building the
            // command on a UI thread makes onCompleted and onError run there, posted
            // asynchronously after the job ends; a null callback stays null and the job then skips
            // that report.
            this.onCompleted = (onCompleted == null) ? null : new Progress<CompletedInfo>(onCompleted);
            this.onError = (onError == null) ? null : new Progress<ErrorInfo>(onError);
            this.describeJob = describeJob;
        }

        // STA制約が問題になる場合のコンストラクタ
        public AsyncActionCommand(
            Action executeAsync,
            Func<bool> canExecuteDelegate,
            Action<CompletedInfo> onCompleted = null,
            Action<ErrorInfo> onError = null,
            Func<string> describeJob = null)
            : base(canExecuteDelegate)
        {
            if (executeAsync == null)
            {
                throw new ArgumentNullException("executeAsync");
            }
            this.executeAsync = executeAsync;
            this.onCompleted = (onCompleted == null) ? null : new Progress<CompletedInfo>(onCompleted);
            this.onError = (onError == null) ? null : new Progress<ErrorInfo>(onError);
            this.describeJob = describeJob;
        }

        protected override void Execute(object parameter)
        {
            // describeJob runs on the thread calling Execute, once per job and before the job
            // exists; without a describer the description is the empty string.
            var job = new AsyncActionJob(this.executeAsync, this.onCompleted, this.onError,
                ((this.describeJob == null) ? "" : this.describeJob()));
            // Raised before Start, so a listener such as AsyncJobCollector already holds the job
            // before its task can begin or finish.
            this.OnJobCreated(job);
            // With a null Scheduler the task starts on the current TaskScheduler.
            job.Start(this.Scheduler);
        }

        /// <remarks>
        /// 追加
        /// Silverlightのコマンドなどは.CanExecuteメソッドを引数無しで利用していたり、
        /// .CanExecuteと.Executeメソッドが暗黙にobject型を受けるので互換性のために追加しています。
        /// </remarks>
        public bool CanExecute() { return this.CanExecute(null); }

        /// <remarks>
        /// 追加
        /// Silverlightのコマンドなどは.CanExecuteメソッドを引数無しで利用していたり、
        /// .CanExecuteと.Executeメソッドが暗黙にobject型を受けるので互換性のために追加しています。
        /// </remarks>
        public void Execute() { this.Execute(null); }
    }
    /// <summary>
    /// Same flow as the non-generic command. The command parameter is converted to T and passed to
    /// the action, and a parameter implementing ICancelableAsyncJobParameter receives a
    /// cancellation token from the job.
    /// </summary>
    public class AsyncActionCommand<T> : AsyncCommandBase
    {
        private Action<T> executeAsync;
        private IProgress<CompletedInfo> onCompleted;
        private IProgress<ErrorInfo> onError;
        private IProgress<CanceledInfo> onCanceled;

        private Func<T, string> describeJob;

        public AsyncActionCommand(
            Action<T> executeAsync,
            Action<CompletedInfo> onCompleted = null,
            Action<ErrorInfo> onError = null,
            Action<CanceledInfo> onCanceled = null,
            Func<T, string> describeJob = null,
            IObservable<bool> canExecuteSource = null,
            bool initialCanExecute = false)
            : base(canExecuteSource, initialCanExecute)
        {
            if (executeAsync == null)
            {
                throw new ArgumentNullException("executeAsync");
            }
            this.executeAsync = executeAsync;
            this.onCompleted = (onCompleted == null) ? null : new Progress<CompletedInfo>(onCompleted);
            this.onError = (onError == null) ? null : new Progress<ErrorInfo>(onError);
            // onCanceled is reported only when Cancel was called on a job whose parameter was
            // cancelable.
            this.onCanceled = (onCanceled == null) ? null : new Progress<CanceledInfo>(onCanceled);
            this.describeJob = describeJob;
        }

        // STA制約が問題になる場合のコンストラクタ
        public AsyncActionCommand(
            Action<T> executeAsync,
            Func<bool> canExecuteDelegate,
            Action<CompletedInfo> onCompleted = null,
            Action<ErrorInfo> onError = null,
            Action<CanceledInfo> onCanceled = null,
            Func<T, string> describeJob = null)
            : base(canExecuteDelegate)
        {
            if (executeAsync == null)
            {
                throw new ArgumentNullException("executeAsync");
            }
            this.executeAsync = executeAsync;
            this.onCompleted = (onCompleted == null) ? null : new Progress<CompletedInfo>(onCompleted);
            this.onError = (onError == null) ? null : new Progress<ErrorInfo>(onError);
            this.onCanceled = (onCanceled == null) ? null : new Progress<CanceledInfo>(onCanceled);
            this.describeJob = describeJob;
        }

        protected override void Execute(object parameter)
        {
            // A null parameter becomes default(T), so a value-type T gets zero or false; a
            // non-null parameter of another type throws InvalidCastException here, before any job
            // is created.
            T o = ((parameter != null) ? (T)parameter : default(T));
            var job = new AsyncActionJob<T>(this.executeAsync, o, this.onCompleted, this.onError, this.onCanceled,
                ((this.describeJob == null) ? "" : this.describeJob(o)));
            this.OnJobCreated(job);
            job.Start(this.Scheduler);
        }

        /// <summary>
        /// 追加
        /// XAMLのCommandParameter指定子にこのメソッドの引数が付いた型のみを要求できる箇所が存在する場合、
        /// コンパイルが通らないのでこのメソッドを追加してみました。
        /// UserControlにCommandParameter="{Binding NewTask.DownloadCommand.CanExecute}"の形式で渡すような時にこのメソッドを使います。
        /// また、このメソッドによって元の.CanExecuteメソッドが隠蔽されている可能性もあります．
        /// </summary>
        /// <remarks>
        /// .CanExecuteメソッドが隠蔽されているので独自に定義します。
        /// </remarks>
        public bool CanExecute(T parameter) { return base.CanExecute(null); }

        /// <summary>
        /// 追加
        /// XAMLのCommandParameter指定子にこのメソッドの引数が付いた型のみを要求できる箇所が存在する場合、
        /// コンパイルが通らないのでこのメソッドを追加してみました。
        /// UserControlにCommandParameter="{Binding NewTask.DownloadCommand.RunAsync}"の形式で渡すような時にこのメソッドを使います。
        /// また、このメソッドによって元の.Executeメソッドが隠蔽されている可能性もあります．
        /// </summary>
        /// <remarks>
        /// .Executeメソッドが隠蔽されているので独自に定義します。
        /// </remarks>
        public void Execute(T parameter) { this.Execute((object)parameter); }
    }
}
