/*
 * Runs a function with no argument or one argument as an unstarted Task<TResult>, using the same
 * construction and continuation order as the action jobs. onCompleted is mandatory here because
 * the job has no result property. The CompletedInfo<TResult> report is the only way the return
 * value leaves the job. The one-argument job becomes cancelable when its parameter implements
 * ICancelableAsyncJobParameter, and a requested cancellation then discards any returned value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime;

namespace IXRATO.AsyncCommand
{
    internal class AsyncFuncJob<TResult> : AsyncJobBase
    {
        public AsyncFuncJob(
          Func<TResult> executeAsync,
          IProgress<CompletedInfo<TResult>> onCompleted,
          IProgress<ErrorInfo> onError = null,
          string desciption = "")
            : base(desciption, executeAsync, onCompleted, onError)
        {
            if (executeAsync == null)
            {
                throw new ArgumentNullException("executeAsync");
            }
            // Checked after the base constructor has already built the task; a null callback still
            // makes construction fail.
            if (onCompleted == null)
            {
                throw new ArgumentNullException("onCompleted");
            }
            this.CanBeCanceled = false;
        }

        protected override Task CreateTask(CancellationToken token, params object[] parameters)
        {
            // Positions match the base constructor arguments: 0 function, 1 onCompleted, 2
            // onError.
            var executeAsync = parameters[0] as Func<TResult>;
            var onCompleted = parameters[1] as IProgress<CompletedInfo<TResult>>;
            var onError = parameters[2] as IProgress<ErrorInfo>;

            // Task<TResult> carries the return value to the continuation; the base token controls
            // both starting the task and running the continuation.
            var task = new Task<TResult>(() =>
            {
                this.IsRunning = true;
                return executeAsync();
            }, token);

            task.ContinueWith(completedTask =>
            {
                this.IsRunning = false;
                this.IsNotifying = true;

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
                    // Result is read only on the non-faulted path, where it does not throw; a task
                    // canceled before it starts never gets here, because the continuation shares
                    // its token.
                    onCompleted.Report(new CompletedInfo<TResult>(this.Id, completedTask.Result));
                }

                this.IsNotifying = false;
                this.IsCompleted = true;
            }, token);

            return task;
        }

        /// <summary>
        /// Always NotSupportedException, unless the job is disposed, in which case
        /// ObjectDisposedException comes first.
        /// </summary>
        public override void Cancel()
        {
            this.ThrowIfDisposed();
            throw new NotSupportedException();
        }
    }

    internal class AsyncFuncJob<T, TResult> : AsyncJobBase
    {
        private CancellationTokenSource tokenSource;

        public AsyncFuncJob(
      Func<T, TResult> executeAsync,
      T parameter,
      IProgress<CompletedInfo<TResult>> onCompleted,
      IProgress<ErrorInfo> onError = null,
      IProgress<CanceledInfo> onCanceled = null,
      string desciption = "")
            : base(desciption, executeAsync, parameter, onCompleted, onError, onCanceled)
        {
            if (executeAsync == null)
            {
                throw new ArgumentNullException("executeAsync");
            }
            if (onCompleted == null)
            {
                throw new ArgumentNullException("onCompleted");
            }

            // The token given to the parameter belongs to this job's own source, so only this
            // job's Cancel signals it.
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
            var executeAsync = parameters[0] as Func<T, TResult>;
            // A null array entry becomes default(T); any other value is cast back to T.
            T parameter = ((parameters[1] != null) ? (T)parameters[1] : default(T));
            var onCompleted = parameters[2] as IProgress<CompletedInfo<TResult>>;
            var onError = parameters[3] as IProgress<ErrorInfo>;
            var onCanceled = parameters[4] as IProgress<CanceledInfo>;

            var task = new Task<TResult>(() =>
            {
                this.IsRunning = true;
                return executeAsync(parameter);
            }, token);

            task.ContinueWith(completedTask =>
            {
                this.IsRunning = false;
                this.CanBeCanceled = false;
                this.IsNotifying = true;

                // Example: Cancel is requested during the run and the function then returns 42.
                // onCanceled receives the Id, IsCanceled becomes true, and 42 is dropped.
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
                    onCompleted.Report(new CompletedInfo<TResult>(this.Id, completedTask.Result));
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
            if (this.tokenSource == null)
            {
                throw new NotSupportedException();
            }
            // A non-cancelable parameter gives NotSupportedException; otherwise only the first
            // call signals the token, and later calls do nothing.
            if (this.CanBeCanceled)
            {
                this.CanBeCanceled = false;
                this.tokenSource.Cancel();
            }
        }
    }
}
