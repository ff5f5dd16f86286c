// Stand-in for Prism's event aggregator (EventAggregator, PubSubEvent<T>, ThreadOption): only the
// members the tester calls. Subscribers are held by strong references whatever
// keepSubscriberReferenceAlive says; the tester unsubscribes each one itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.Practices.Prism.PubSubEvents
{
    public enum ThreadOption
    {
        /// <summary>The action runs on the context that was current when the aggregator was built.</summary>
        UIThread,
    }

    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    public abstract class EventBase
    {
        internal SynchronizationContext UIContext { get; set; }
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current;

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (this.events)
            {
                if (!this.events.TryGetValue(typeof(TEvent), out var found))
                {
                    found = new TEvent { UIContext = this.uiContext };
                    this.events.Add(typeof(TEvent), found);
                }
                return (TEvent)found;
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        private readonly List<(Action<TPayload> Action, Predicate<TPayload> Filter)> subscriptions =
            new List<(Action<TPayload>, Predicate<TPayload>)>();

        public void Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            lock (this.subscriptions)
            {
                this.subscriptions.Add((action, filter));
            }
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            lock (this.subscriptions)
            {
                this.subscriptions.RemoveAll(s => s.Action == subscriber);
            }
        }

        /// <summary>
        /// Checks each filter now, on the publishing thread, and posts the matching actions to the
        /// UI context.
        /// </summary>
        public void Publish(TPayload payload)
        {
            Action<TPayload>[] matching;
            lock (this.subscriptions)
            {
                matching = this.subscriptions.Where(s => s.Filter(payload)).Select(s => s.Action).ToArray();
            }
            foreach (var action in matching)
            {
                this.UIContext.Post(_ => action(payload), null);
            }
        }
    }
}
