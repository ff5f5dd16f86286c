using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace AsyncCommand.Tests
{
    /// <summary>
    /// A SynchronizationContext that runs posted work in order on one thread of its own, as a UI
    /// thread does. Run builds and drives objects on that thread.
    /// </summary>
    public sealed class UiThread : SynchronizationContext, IDisposable
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public Thread Thread { get; }

        public UiThread()
        {
            this.Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in this.queue.GetConsumingEnumerable()) { work(); }
            }) { IsBackground = true };
            this.Thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => this.queue.Add(() => d(state));

        public T Run<T>(Func<T> func)
        {
            var result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                this.queue.Add(() =>
                {
                    try { result = func(); } catch (Exception e) { error = e; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null) { throw error; }
            return result;
        }

        public void Run(Action action) => this.Run(() => { action(); return 0; });

        public void Dispose() => this.queue.CompleteAdding();

        /// <summary>Waits up to ten seconds for the condition, checked on the UI thread.</summary>
        public void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!this.Run(condition))
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(10);
            }
        }
    }
}
