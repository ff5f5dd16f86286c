/*
 * Tests the async command library through its public surface. Each test builds commands inside a
 * UiThread so its SynchronizationContext is current during construction, executes them there with
 * Run, and polls with WaitUntil until callbacks or job states settle before asserting. Jobs are
 * seen through the JobCreated event, which Jobs turns into a list. The tests cover action and func
 * commands, cancelable parameters, CanExecute fed by an observable or a delegate, the reactive
 * command, and the registration and cleanup rules of AsyncJobCollector.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IXRATO.AsyncCommand;
using IXRATO.AsyncCommand.Properties;
using Xunit;

namespace AsyncCommand.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Holds only the last observer. When built with a value, it replays that value at once
        /// inside Subscribe, so a command sees it while being constructed.
        /// </summary>
        private sealed class Source : IObservable<bool>
        {
            private IObserver<bool> observer;
            private readonly bool? current;

            public Source(bool? current = null) => this.current = current;

            public IDisposable Subscribe(IObserver<bool> observer)
            {
                this.observer = observer;
                if (this.current.HasValue) { observer.OnNext(this.current.Value); }
                // Returns no disposable because the tests never end a subscription.
                return null;
            }

            /// <summary>
            /// Requires a prior Subscribe, since observer is null until then.
            /// </summary>
            public void Push(bool value) => this.observer.OnNext(value);
        }

        /// <summary>
        /// The settable token is what the cancelable test's action polls, so a command taking this
        /// type can stop its job through it.
        /// </summary>
        private sealed class Parameter : ICancelableAsyncJobParameter
        {
            public CancellationToken CancellationToken { get; set; }
        }

        /// <summary>
        /// Returns a live list filled as JobCreated fires. Call it before Execute, because only
        /// jobs created after subscribing are recorded. Index 0 is the first job.
        /// </summary>
        private static List<IAsyncJob> Jobs(IAsyncCommand command)
        {
            var jobs = new List<IAsyncJob>();
            command.JobCreated += (s, e) => jobs.Add(e.CreatedJob);
            return jobs;
        }

        [Fact]
        public void ActionCommand_RunsOffTheCallerThread_AndCallsBackOnTheContextThatBuiltIt()
        {
            // Dispose completes the queue, which ends the UI thread's loop.
            using var ui = new UiThread();
            var boom = new InvalidOperationException("boom");
            Thread worker = null, completedOn = null, failedOn = null;
            CompletedInfo completed = null;
            ErrorInfo error = null;
            // Built inside Run so the UI context is current. The asserts below expect the
            // callbacks on ui.Thread, while the action itself runs elsewhere.
            var ok = ui.Run(() => new AsyncActionCommand(
                () => worker = Thread.CurrentThread,
                i => { completed = i; completedOn = Thread.CurrentThread; }));
            var failing = ui.Run(() => new AsyncActionCommand(
                () => { throw boom; },
                null,
                e => { error = e; failedOn = Thread.CurrentThread; }));
            var okJobs = Jobs(ok);
            var failingJobs = Jobs(failing);

            // Both executes go in one posted item, on the UI thread.
            ui.Run(() => { ok.Execute(); failing.Execute(); });

            // Also waits for the failing job to report IsCompleted, so IsFaulted is read after it
            // has finished.
            ui.WaitUntil(() => completed != null && error != null && failingJobs[0].IsCompleted);
            Assert.NotSame(ui.Thread, worker);
            Assert.Same(ui.Thread, completedOn);
            Assert.Same(ui.Thread, failedOn);
            Assert.Equal(okJobs[0].Id, completed.Id);
            Assert.Equal(failingJobs[0].Id, error.Id);
            // The thrown object arrives wrapped, as the first of error.Exception.InnerExceptions.
            Assert.Same(boom, error.Exception.InnerExceptions[0]);
            Assert.True(failingJobs[0].IsFaulted);
            Assert.False(okJobs[0].IsFaulted);
        }

        [Fact]
        public void CancelableParameter_LetsTheJobBeCanceled_OtherJobsRefuseCancel()
        {
            using var ui = new UiThread();
            CanceledInfo canceled = null;
            // The loop can only end through ThrowIfCancellationRequested. The cast picks the
            // overload whose fourth argument is the canceled callback.
            var command = ui.Run(() => new AsyncActionCommand<Parameter>(
                p => { while (true) { p.CancellationToken.ThrowIfCancellationRequested(); Thread.Sleep(10); } },
                (Action<CompletedInfo>)null,
                null,
                c => canceled = c));
            var jobs = Jobs(command);
            var plain = ui.Run(() => new AsyncActionCommand<string>(s => { }));
            var plainJobs = Jobs(plain);

            ui.Run(() => { command.Execute(new Parameter()); plain.Execute("plain"); });
            // Cancel is tried only once the job is running.
            ui.WaitUntil(() => jobs[0].IsRunning);
            Assert.True(jobs[0].CanBeCanceled);
            jobs[0].Cancel();

            ui.WaitUntil(() => canceled != null && jobs[0].IsCompleted);
            Assert.Equal(jobs[0].Id, canceled.Id);
            // Ending through the token's exception counts as canceled, not faulted.
            Assert.True(jobs[0].IsCanceled);
            Assert.False(jobs[0].IsFaulted);
            // A string parameter gives a job that cannot be canceled, and Cancel throws
            // NotSupportedException.
            Assert.False(plainJobs[0].CanBeCanceled);
            Assert.Throws<NotSupportedException>(() => plainJobs[0].Cancel());
        }

        [Fact]
        public void FuncCommands_DeliverTheirResult()
        {
            using var ui = new UiThread();
            var results = new List<int>();
            var constant = ui.Run(() => new AsyncFuncCommand<int>(() => 42, c => results.Add(c.Result)));
            var doubling = ui.Run(() => new AsyncFuncCommand<int, int>(x => x * 2, c => results.Add(c.Result)));

            // Three jobs produce 42 from the constant, and 42 and 10 from doubling 21 and 5.
            ui.Run(() => { constant.Execute(); doubling.Execute(21); doubling.Execute(5); });

            ui.WaitUntil(() => results.Count == 3);
            // Completion order is not fixed, so the results are sorted to {10, 42, 42}. They are
            // read on the UI thread, where the callbacks add them.
            Assert.Equal(new[] { 10, 42, 42 }, ui.Run(() => { results.Sort(); return results.ToArray(); }));
        }

        [Fact]
        public void CanExecute_FollowsTheSourceOnChange_OrTheDelegateWhenRaised()
        {
            // No UiThread here, so everything runs synchronously on the test thread.
            var source = new Source();
            // initialCanExecute gives true before the source has pushed anything.
            var command = new AsyncActionCommand(() => { }, canExecuteSource: source, initialCanExecute: true);
            var raised = 0;
            command.CanExecuteChanged += (s, e) => raised++;

            Assert.True(command.CanExecute(null));
            // Pushing true while already true raises nothing, because only a change raises.
            source.Push(true);
            Assert.Equal(0, raised);
            source.Push(false);
            Assert.False(command.CanExecute(null));
            Assert.Equal(1, raised);

            var open = true;
            // The first CanExecute is false even though open is true. The delegate's answer is
            // only taken up when RaiseCanExecuteChanged runs.
            var byDelegate = new AsyncActionCommand(() => { }, () => open);
            Assert.False(byDelegate.CanExecute(null));
            byDelegate.RaiseCanExecuteChanged();
            Assert.True(byDelegate.CanExecute(null));

            // The value replayed on subscribe sets CanExecute without initialCanExecute.
            Assert.True(new AsyncActionCommand(() => { }, canExecuteSource: new Source(true)).CanExecute(null));
        }

        [Fact]
        public void ReactiveCommand_FollowsItsSource_AndItsJobReachesTheCollector()
        {
            using var ui = new UiThread();
            var source = new Source();
            CompletedInfo completed = null;
            var command = ui.Run(() => new ReactiveAsyncActionCommand(() => { }, i => completed = i, canExecuteSource: source));
            var raised = 0;
            command.CanExecuteChanged += (s, e) => raised++;
            var collector = new AsyncJobCollector();
            // Regist makes the collector gather the jobs this command creates.
            collector.Regist(command);

            // Without initialCanExecute, the reactive command starts out false.
            Assert.False(command.CanExecute(null));
            source.Push(true);
            Assert.True(command.CanExecute(null));
            Assert.Equal(1, raised);
            Assert.True(new ReactiveAsyncActionCommand(() => { }, canExecuteSource: new Source(true)).CanExecute(null));

            ui.Run(() => command.Execute());
            // The job is already collected when Execute returns, before it completes.
            var job = Assert.Single(collector.CollectedJobs);
            ui.WaitUntil(() => completed != null);
            Assert.Equal(job.Id, completed.Id);
        }

        [Fact]
        public void Collector_GathersJobsOfRegisteredCommands_AndClearsOnlyFinishedOnes()
        {
            using var ui = new UiThread();
            // The gate keeps the slow job running until Set.
            using var gate = new ManualResetEventSlim();
            var quick = ui.Run(() => new AsyncActionCommand(() => { }));
            var slow = ui.Run(() => new AsyncActionCommand(() => gate.Wait()));
            var collector = new AsyncJobCollector();
            collector.Regist(quick);
            collector.Regist(slow);
            // Registering the same command twice throws with the resource message.
            var twice = Assert.Throws<InvalidOperationException>(() => collector.Regist(quick));
            Assert.Equal(Resources.AsyncJobCollector_Regist_InvalidOperationExceptionMessage, twice.Message);

            ui.Run(() => { quick.Execute(); slow.Execute(); });
            // Jobs are collected in execution order, quick first and slow second.
            Assert.Equal(2, collector.CollectedJobs.Count);
            var done = collector.CollectedJobs[0];
            var running = collector.CollectedJobs[1];
            ui.WaitUntil(() => done.IsCompleted && running.IsRunning);

            // RemoveJob refuses a running job and returns false.
            Assert.False(collector.RemoveJob(running));
            collector.ClearCompletedJobs();
            Assert.Equal(new[] { running }, collector.CollectedJobs);

            // After Unregist, new jobs of quick are not collected, and a second Unregist throws.
            collector.Unregist(quick);
            ui.Run(() => quick.Execute());
            Assert.Single(collector.CollectedJobs);
            var never = Assert.Throws<InvalidOperationException>(() => collector.Unregist(quick));
            Assert.Equal(Resources.AsyncJobCollector_Unregist_InvalidOperationExceptionMessage, never.Message);

            // Releasing the gate lets the slow job finish, after which RemoveJob succeeds and the
            // list empties.
            gate.Set();
            ui.WaitUntil(() => running.IsCompleted);
            Assert.True(collector.RemoveJob(running));
            Assert.Empty(collector.CollectedJobs);
        }
    }
}
