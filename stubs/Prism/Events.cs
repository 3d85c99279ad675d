// Stands in for Prism.Core's Prism.Events (IEventAggregator, EventAggregator, EventBase, PubSubEvent, PubSubEvent<T>,
// ThreadOption, SubscriptionToken): only the members CalleVia calls, with the parameter names its callers use.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    /// <summary>
    /// This token carries nothing, so a subscription can be ended only by calling Unsubscribe with
    /// the same delegate; Prism's SubscriptionToken is disposable and can also be passed to
    /// Unsubscribe.
    /// </summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken() { }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out var ev))
                {
                    ev = new TEventType { SynchronizationContext = context };
                    events[typeof(TEventType)] = ev;
                }
                return (TEventType)ev;
            }
        }
    }

    public abstract class EventBase
    {
        // Subscribers are held strongly (keepSubscriberReferenceAlive is accepted but not needed for that).
        private readonly List<(Delegate Action, Action<object> Run, ThreadOption Option, Func<object, bool> Filter)> subscriptions = new();

        public SynchronizationContext SynchronizationContext { get; set; }

        internal SubscriptionToken Add(Delegate action, Action<object> run, ThreadOption option, Func<object, bool> filter)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (subscriptions) subscriptions.Add((action, run, option, filter));
            return new SubscriptionToken();
        }

        internal void Remove(Delegate action)
        {
            // Every subscription holding an equal delegate is removed here, while Prism removes
            // only the first match.
            lock (subscriptions) subscriptions.RemoveAll(s => s.Action.Equals(action));
        }

        internal void PublishCore(object payload)
        {
            (Delegate, Action<object> Run, ThreadOption Option, Func<object, bool> Filter)[] list;
            lock (subscriptions) list = subscriptions.ToArray();
            foreach (var s in list)
            {
                if (s.Filter != null && !s.Filter(payload)) continue;
                var target = s.Run;
                Action run = () => target(payload);
                switch (s.Option)
                {
                    case ThreadOption.BackgroundThread:
                        Task.Run(run);
                        break;
                    // Without a captured SynchronizationContext, a UIThread subscriber falls
                    // through to the publisher's thread here; Prism refuses such a subscription at
                    // Subscribe with InvalidOperationException.
                    case ThreadOption.UIThread when SynchronizationContext != null:
                        SynchronizationContext.Post(_ => run(), null);
                        break;
                    default:
                        run();
                        break;
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action, ThreadOption option = ThreadOption.PublisherThread)
            => Add(action, _ => action(), option, null);

        public void Unsubscribe(Action action) => Remove(action);

        public void Publish() => PublishCore(null);
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption option = ThreadOption.PublisherThread,
            bool keepSubscriberReferenceAlive = false, Predicate<TPayload> predicate = null)
            => Add(action, p => action((TPayload)p), option, predicate == null ? null : p => predicate((TPayload)p));

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption option, Predicate<TPayload> filter)
            => Subscribe(action, option, false, filter);

        public void Unsubscribe(Action<TPayload> action) => Remove(action);

        public void Publish(TPayload payload) => PublishCore(payload);
    }
}
