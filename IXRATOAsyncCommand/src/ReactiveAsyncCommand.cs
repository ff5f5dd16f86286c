/*
 * Wraps the asynchronous action and function commands so that whether each can run is driven by an
 * observable stream of booleans. The abstract base keeps one cached flag that CanExecute returns.
 * A nested observer writes that flag and raises OnCanExecuteChanged only when the value actually
 * changes. Each concrete command builds its inner command in its constructor and forwards the
 * inner command's JobCreated events to the base's OnJobCreated. Execute(object) hands the call to
 * that inner command.
 */
using System;

namespace IXRATO.AsyncCommand
{
	public abstract class ReactiveAsyncCommandBase : AsyncCommandBase
	{
		public ReactiveAsyncCommandBase(IObservable<bool> canExecuteSource = null, bool initialCanExecute = false)
		{
			// With no source the command is always executable, and initialCanExecute is ignored.
			if (canExecuteSource == null)
				this.canExecute = true;
			else
			{
				// The observer is pushed the initial value before subscribing, so a source that
				// emits on subscribe overrides initialCanExecute.
				CanExecuteObserver canExecuteObserver = new CanExecuteObserver(this);
				// The field starts false, so an initial value of false raises no change event,
				// while true sets the flag and raises OnCanExecuteChanged during construction.
				canExecuteObserver.OnNext(initialCanExecute);
				canExecuteSource.Subscribe(canExecuteObserver);
			}
		}

		/// <summary>
		/// The parameter plays no part; the result is whatever value the observer last stored.
		/// </summary>
		public override bool CanExecute(object parameter)
		{
			return this.canExecute;
		}

		class CanExecuteObserver : IObserver<bool>
		{
			ReactiveAsyncCommandBase reactiveAsyncCommand = null;

			public CanExecuteObserver(ReactiveAsyncCommandBase reactiveAsyncCommand)
			{
				if (reactiveAsyncCommand == null)
					throw new ArgumentNullException("reactiveAsyncCommand");

				this.reactiveAsyncCommand = reactiveAsyncCommand;
			}

			public void OnCompleted()
			{
                throw new NotImplementedException("CanExecuteObserver.OnCompleted");
			}

			public void OnError(Exception error)
			{
                throw new NotImplementedException("CanExecuteObserver.OnError");
			}

			public void OnNext(bool value)
			{
				// Repeated values are dropped, so a stream emitting true, true, false raises
				// CanExecuteChanged twice, not three times.
				if (this.reactiveAsyncCommand.canExecute == value)
					return;
				this.reactiveAsyncCommand.canExecute = value;
				this.reactiveAsyncCommand.OnCanExecuteChanged();
			}
		}

		bool canExecute = false;
	}


	public class ReactiveAsyncActionCommand : ReactiveAsyncCommandBase
	{
		public ReactiveAsyncActionCommand(Action executeAsync, Action<CompletedInfo> onCompleted = null, Action<ErrorInfo> onError = null, Func<string> describeJob = null, IObservable<bool> canExecuteSource = null, bool initialCanExecute = false)
			: base(canExecuteSource, initialCanExecute)
		{
			this.asyncCommand = new AsyncActionCommand(executeAsync, onCompleted, onError, describeJob);
			// Listeners attached to this wrapper learn of jobs started by the inner command only
			// through this forwarding.
			this.asyncCommand.JobCreated += asyncCommand_JobCreated;
		}

		void asyncCommand_JobCreated(object sender, JobCreatedEventArgs e)
		{
			base.OnJobCreated(e.CreatedJob);
		}

		/// <summary>
		/// The command parameter is discarded because the wrapped action takes no argument.
		/// </summary>
		protected override void Execute(object parameter)
		{
			this.asyncCommand.Execute();
		}

		public void Execute()
		{
			this.Execute(null);
		}

		AsyncActionCommand asyncCommand = null;
	}


	public class ReactiveAsyncActionCommand<T> : ReactiveAsyncCommandBase
	{
		public ReactiveAsyncActionCommand(Action<T> executeAsync, Action<CompletedInfo> onCompleted = null, Action<ErrorInfo> onError = null, Action<CanceledInfo> onCanceled = null, Func<T, string> describeJob = null, IObservable<bool> canExecuteSource = null, bool initialCanExecute = false)
			: base(canExecuteSource, initialCanExecute)
		{
			this.asyncCommand = new AsyncActionCommand<T>(executeAsync, onCompleted, onError, onCanceled, describeJob);
			this.asyncCommand.JobCreated += this.asyncCommand_JobCreated;
		}

		void asyncCommand_JobCreated(object sender, JobCreatedEventArgs e)
		{
			base.OnJobCreated(e.CreatedJob);
		}

		protected override void Execute(object parameter)
		{
			// A null parameter becomes default(T), for example 0 when T is int. A non-null value
			// of another type fails the cast with InvalidCastException.
			this.asyncCommand.Execute(parameter != null ? (T)parameter : default(T));
		}

		public void Execute(T parameter)
		{
			// Boxing routes the typed call through the override, so both entry points share one
			// conversion path.
			this.Execute((object)parameter);
		}

		AsyncActionCommand<T> asyncCommand = null;
	}


	public class ReactiveAsyncFuncCommand<TResult> : ReactiveAsyncCommandBase
	{
		public ReactiveAsyncFuncCommand(Func<TResult> executeAsync, Action<CompletedInfo<TResult>> onCompleted, Action<ErrorInfo> onError = null, Func<string> describeJob = null, IObservable<bool> canExecuteSource = null, bool initialCanExecute = false)
			: base(canExecuteSource: canExecuteSource, initialCanExecute: initialCanExecute)
		{
			this.asyncCommand = new AsyncFuncCommand<TResult>(executeAsync, onCompleted, onError, describeJob);
			this.asyncCommand.JobCreated += this.asyncCommand_JobCreated;
		}

		void asyncCommand_JobCreated(object sender, JobCreatedEventArgs e)
		{
			base.OnJobCreated(e.CreatedJob);
		}
		protected override void Execute(object parameter)
		{
			// The parameter is discarded, since the wrapped function takes no input; its result
			// reaches the onCompleted callback through the inner command.
			this.asyncCommand.Execute();
		}

		public void Execute()
		{
			this.Execute(null);
		}

		AsyncFuncCommand<TResult> asyncCommand = null;
	}


	public class ReactiveAsyncFuncCommand<T, TResult> : ReactiveAsyncCommandBase
	{
		public ReactiveAsyncFuncCommand(Func<T, TResult> executeAsync, Action<CompletedInfo<TResult>> onCompleted, Action<ErrorInfo> onError = null, Action<CanceledInfo> onCanceled = null, Func<T, string> describeJob = null, IObservable<bool> canExecuteSource = null, bool initialCanExecute = false)
			: base(canExecuteSource: canExecuteSource, initialCanExecute: initialCanExecute)
		{
			this.asyncCommand = new AsyncFuncCommand<T, TResult>(executeAsync, onCompleted, onError, onCanceled, describeJob);
			this.asyncCommand.JobCreated += this.asyncCommand_JobCreated;
		}

		void asyncCommand_JobCreated(object sender, JobCreatedEventArgs e)
		{
			base.OnJobCreated(e.CreatedJob);
		}

		protected override void Execute(object parameter)
		{
			// As in the single-argument action command, null maps to default(T) before the inner
			// function command runs.
			this.asyncCommand.Execute(parameter != null ? (T)parameter : default(T));
		}

		public void Execute(T parameter)
		{
			this.Execute((object)parameter);
		}

		AsyncFuncCommand<T, TResult> asyncCommand = null;
	}
}
