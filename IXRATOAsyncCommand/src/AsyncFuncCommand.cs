/*
 * Wraps a synchronous delegate as a command. Each Execute bundles the delegate, its argument, the
 * callbacks and a description into a new job, announces it through OnJobCreated and starts it on
 * the command's Scheduler. Callbacks are wrapped in Progress objects at construction, so anything
 * reported through them runs on the synchronization context current when the command was built.
 * One variant takes no argument; the other takes a typed argument from the command parameter and
 * also accepts a cancellation callback.
 */
using Microsoft;
using System;

namespace IXRATO.AsyncCommand
{
    public class AsyncFuncCommand<TResult> : AsyncCommandBase
    {
        /// <summary>
        /// Enablement is handed to the base as an observable of booleans plus an initial value;
        /// only executeAsync is required, and every other argument may be null.
        /// </summary>
        public AsyncFuncCommand(
                                    Func<TResult> executeAsync,
                                    Action<CompletedInfo<TResult>> onCompleted,
                                    Action<ErrorInfo> onError = null,
                                    Func<string> describeJob = null,
                                    IObservable<bool> canExecuteSource = null,
                                    bool initialCanExecute = false                                    
                                )
            : base(canExecuteSource, initialCanExecute)
        {
            if (executeAsync == null) throw new ArgumentNullException("executeAsync");

            this.executeAsync = executeAsync;

            // Progress<T> captures the SynchronizationContext current at construction, so a
            // command built on the UI thread gets its completion and error callbacks there; a null
            // callback stays null instead of becoming an empty wrapper.
            this.onCompleted = (onCompleted != null) ? new Progress<CompletedInfo<TResult>>(onCompleted) : null;
            this.onError = (onError != null) ? new Progress<ErrorInfo>(onError) : null;            

            this.describeJob = describeJob;
        }
        /// <summary>
        /// Same wiring as the observable overload, but enablement is handed to the base as a
        /// delegate.
        /// </summary>
        public AsyncFuncCommand(
                                    Func<TResult> executeAsync,
                                    Action<CompletedInfo<TResult>> onCompleted,
                                    Func<bool> canExecuteDelegate,                                    
                                    Action<ErrorInfo> onError = null,
                                    Func<string> describeJob = null
                                )
            : base(canExecuteDelegate)
        {
            if (executeAsync == null) throw new ArgumentNullException("executeAsync");

            this.executeAsync = executeAsync;

            this.onCompleted = (onCompleted != null) ? new Progress<CompletedInfo<TResult>>(onCompleted) : null;
            this.onError = (onError != null) ? new Progress<ErrorInfo>(onError) : null;

            this.describeJob = describeJob;
        }

        Func<TResult> executeAsync;

        IProgress<CompletedInfo<TResult>> onCompleted;
        IProgress<ErrorInfo> onError;

        Func<string> describeJob;

        protected override void Execute(object parameter)
        {
            // A fresh job is built on every call, so overlapping executions each get their own job
            // object.
            var job = new AsyncFuncJob<TResult>
                                                (
                                                    executeAsync,                                                    
                                                    onCompleted,                                                    
                                                    onError,                                                    
                                                    describeJob == null ? "" : describeJob()
                                                );

            // Handlers of the creation notification receive the job before Start is called on it.
            OnJobCreated(job);
            job.Start(Scheduler);
        }

        /// <summary>
        /// Parameterless shortcuts for callers outside command binding; both pass null as the
        /// parameter.
        /// </summary>
        public bool CanExecute()
        {
            return CanExecute(null);
        }
        public void Execute()
        {
            Execute(null);
        }
    }

    public class AsyncFuncCommand<T, TResult> : AsyncCommandBase
    {
        public AsyncFuncCommand(
                                    Func<T, TResult> executeAsync,
                                    Action<CompletedInfo<TResult>> onCompleted,
                                    Action<ErrorInfo> onError = null,
                                    Action<CanceledInfo> onCanceled = null,
                                    Func<T, string> describeJob = null,
                                    IObservable<bool> canExecuteSource = null,
                                    bool initialCanExecute = false
                                )
            : base(canExecuteSource, initialCanExecute)
        {
            if (executeAsync == null) throw new ArgumentNullException("executeAsync");

            this.executeAsync = executeAsync;

            this.onCompleted = (onCompleted != null) ? new Progress<CompletedInfo<TResult>>(onCompleted) : null;
            this.onError = (onError != null) ? new Progress<ErrorInfo>(onError) : null;
            // Only this variant accepts a cancellation callback, wrapped the same way as the
            // others.
            this.onCanceled = (onCanceled != null) ? new Progress<CanceledInfo>(onCanceled) : null;

            this.describeJob = describeJob;
        }
        public AsyncFuncCommand(
                                    Func<T, TResult> executeAsync,
                                    Action<CompletedInfo<TResult>> onCompleted,
                                    Func<bool> canExecuteDelegate,
                                    Action<ErrorInfo> onError = null,
                                    Action<CanceledInfo> onCanceled = null,
                                    Func<T, string> describeJob = null
                                )
            : base(canExecuteDelegate)
        {
            if (executeAsync == null) throw new ArgumentNullException("executeAsync");

            this.executeAsync = executeAsync;

            this.onCompleted = (onCompleted != null) ? new Progress<CompletedInfo<TResult>>(onCompleted) : null;
            this.onError = (onError != null) ? new Progress<ErrorInfo>(onError) : null;
            this.onCanceled = (onCanceled != null) ? new Progress<CanceledInfo>(onCanceled) : null;

            this.describeJob = describeJob;
        }

        Func<T, TResult> executeAsync;

        IProgress<CompletedInfo<TResult>> onCompleted;
        IProgress<ErrorInfo> onError;
        IProgress<CanceledInfo> onCanceled;

        Func<T, string> describeJob;

        protected override void Execute(object parameter)
        {
            // A null parameter becomes default(T), which is zero for value types; a non-null
            // parameter of another type throws InvalidCastException here, before any job exists.
            T args = (parameter != null) ? (T)parameter : default(T);

            // The converted argument goes both to the job and to describeJob, so the description
            // can mention it.
            var job = new AsyncFuncJob<T, TResult>(
                executeAsync,
                args,
                onCompleted,
                onError,
                onCanceled,
                describeJob == null ? "" : describeJob(args));

            OnJobCreated(job);
            job.Start(Scheduler);
        }

        /// <summary>
        /// The argument is ignored: enablement depends only on the base state, so this returns the
        /// same result for every value.
        /// </summary>
        public bool CanExecute(T parameter)
        {
            return base.CanExecute(null);
        }
        /// <summary>
        /// Boxes the typed argument and goes through the object overload, which casts it back.
        /// </summary>
        public void Execute(T parameter)
        {
            Execute((object)parameter);
        }
    }
}
