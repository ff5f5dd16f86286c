/*
 * Runs an action with no argument or one argument as an unstarted Task, whose continuation turns
 * the outcome into state flags and Progress reports. AsyncJobBase calls CreateTask from its own
 * constructor, before these constructor bodies run, so the action and callbacks travel through the
 * params array in a fixed order. Fields set here are read only later, when the continuation
 * executes. The continuation clears IsRunning, sets IsNotifying, posts at most one report, clears
 * IsNotifying and sets IsCompleted last, so a reader seeing IsCompleted already sees the outcome
 * flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IXRATO.AsyncCommand
{
    internal class AsyncActionJob : AsyncJobBase
    {
        public AsyncActionJob(
            Action executeAsync,
            IProgress<CompletedInfo> onCompleted = null,
            IProgress<ErrorInfo> onError = null,
            string description = "")
            : base(description, executeAsync, onCompleted, onError)
        {
            // The base constructor has already built the task around this delegate by now; a null
            // still makes construction fail here.
            if (executeAsync == null)
                throw new ArgumentNullException("executeAsync");

            this.CanBeCanceled = false;
        }

        protected override Task CreateTask(CancellationToken token, params object[] parameters)
        {
            // Positions follow the argument order given to the base constructor: 0 action, 1
            // onCompleted, 2 onError.
            var executeAsync = parameters[0] as Action;
            var onCompleted = parameters[1] as IProgress<CompletedInfo>;
            var onError = parameters[2] as IProgress<ErrorInfo>;

            // Task and continuation both take the base token, so canceling it before they start
            // keeps them from running; the action itself never receives that token.
            var task = new Task(() =>
            {
                this.IsRunning = true;
                executeAsync();
            }, token);

            task.ContinueWith(completedTask =>
            {
                this.IsRunning = false;
                this.IsNotifying = true;

                // The AggregateException is kept on the job as well as sent to onError, so it
                // stays readable when no callback was given.
                if (completedTask.IsFaulted)
                {
                    if (onError != null)
                    {
                        onError.Report(new ErrorInfo(this.Id, completedTask.Exception));
                    }
                    this.Exception = completedTask.Exception;
                    this.IsFaulted = true;
                }
                else
                {
                    if (onCompleted != null)
                    {
                        onCompleted.Report(new CompletedInfo(this.Id));
                    }
                }

                this.IsNotifying = false;
                this.IsCompleted = true;
            }, token);

            return task;
        }

        public override void Cancel()
        {
            this.ThrowIfDisposed();
            throw new NotSupportedException();
        }
    }
    internal class AsyncActionJob<T> : AsyncJobBase
    {
        /// <summary>
        /// Separate from the base token source: its token goes to the parameter, and Cancel only
        /// has an effect if the action checks that token itself.
        /// </summary>
        private CancellationTokenSource tokenSource;

        public AsyncActionJob(
            Action<T> executeAsync,
            T parameter,
            IProgress<CompletedInfo> onCompleted = null,
            IProgress<ErrorInfo> onError = null,
            IProgress<CanceledInfo> onCanceled = null,
            string description = "")
            : base(description, executeAsync, parameter, onCompleted, onError, onCanceled)
        {
            if (executeAsync == null)
                throw new ArgumentNullException("executeAsync");

            if (parameter is ICancelableAsyncJobParameter)
            {
                var canceler = parameter as ICancelableAsyncJobParameter;
                this.tokenSource = new CancellationTokenSource();
                canceler.CancellationToken = this.tokenSource.Token;
                this.CanBeCanceled = true;
            }
        }

        protected override Task CreateTask(CancellationToken token, params object[] parameters)
        {
            var executeAsync = parameters[0] as Action<T>;
            T parameter = ((parameters[1] != null) ? (T)parameters[1] : default(T));
            var onCompleted = parameters[2] as IProgress<CompletedInfo>;
            var onError = parameters[3] as IProgress<ErrorInfo>;
            var onCanceled = parameters[4] as IProgress<CanceledInfo>;

            var task = new Task(() =>
            {
                this.IsRunning = true;
                if (parameter == null)
                {
                    executeAsync(default(T));
                }
                else
                {
                    executeAsync(parameter);
                }
            }, token);

            task.ContinueWith(completedTask =>
            {
                this.IsRunning = false;
                // Cleared first, so any Cancel call made after the action has ended does nothing.
                this.CanBeCanceled = false;
                this.IsNotifying = true;

                // Cancellation wins over the task's outcome. For example, if Cancel is requested
                // and the action then throws, the job ends with IsCanceled true, IsFaulted false
                // and no error report.
                if ((this.tokenSource != null) && this.tokenSource.IsCancellationRequested)
                {
                    if (onCanceled != null)
                    {
                        onCanceled.Report(new CanceledInfo(this.Id));
                    }
                    this.IsCanceled = true;
                }
                else if (completedTask.IsFaulted)
                {
                    if (onError != null)
                    {
                        onError.Report(new ErrorInfo(this.Id, completedTask.Exception));
                    }
                    this.Exception = completedTask.Exception;
                    this.IsFaulted = true;
                }
                else
                {
                    if (onCompleted != null)
                    {
                        onCompleted.Report(new CompletedInfo(this.Id));
                    }
                }

                this.IsNotifying = false;
                this.IsCompleted = true;
            }, token);

            return task;
        }

        /// <summary>
        /// Called from AsyncJobBase.Dispose once the base token source has been disposed.
        /// </summary>
        protected override void ReleaseManagedResources()
        {
            if (this.tokenSource != null)
            {
                this.tokenSource.Dispose();
                this.tokenSource = null;
            }
        }

        public override void Cancel()
        {
            this.ThrowIfDisposed();
            // A parameter that was not cancelable gives NotSupportedException; after Dispose,
            // ThrowIfDisposed throws ObjectDisposedException first.
            if (this.tokenSource == null)
            {
                throw new NotSupportedException();
            }
            // Only the first call signals the token; repeated calls, and calls after the run, find
            // CanBeCanceled already false.
            if (this.CanBeCanceled)
            {
                this.CanBeCanceled = false;
                this.tokenSource.Cancel();
            }
        }
    }
}
