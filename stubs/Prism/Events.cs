// Stand-in for Prism 8 (Prism.Core/Prism.Wpf/Prism.Unity), not served here: the event aggregator.
// Only the members the program calls. The aggregator keeps the SynchronizationContext of the
// thread that builds it (the UI thread in a WPF program); a UIThread subscription is posted to
// that context, a PublisherThread one runs on the thread that publishes. Subscriptions are held
// by strong references, whatever keepSubscriberReferenceAlive says.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Prism.Events
{
    /// <summary>
    /// Prism's ThreadOption also has BackgroundThread, which this stub lacks.
    /// </summary>
    public enum ThreadOption
    {
        PublisherThread,
        UIThread
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();
        private readonly SynchronizationContext _syncContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType { SynchronizationContext = _syncContext };
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<Tuple<Delegate, ThreadOption>> _subscriptions = new List<Tuple<Delegate, ThreadOption>>();

        public SynchronizationContext SynchronizationContext { get; set; }

        protected void InternalSubscribe(Delegate action, ThreadOption threadOption)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (threadOption == ThreadOption.UIThread && SynchronizationContext == null)
                throw new InvalidOperationException("A UIThread subscription needs the EventAggregator to be built on the UI thread.");
            lock (_subscriptions)
                _subscriptions.Add(Tuple.Create(action, threadOption));
        }

        protected void InternalPublish(Action<Delegate> invoke)
        {
            Tuple<Delegate, ThreadOption>[] subscriptions;
            lock (_subscriptions)
                subscriptions = _subscriptions.ToArray();

            foreach (var subscription in subscriptions)
            {
                if (subscription.Item2 == ThreadOption.UIThread)
                    SynchronizationContext.Post(_ => invoke(subscription.Item1), null);
                else
                    invoke(subscription.Item1);
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        /// <summary>
        /// Prism's Subscribe returns a SubscriptionToken that can be passed to Unsubscribe. This
        /// stub returns nothing and has no Unsubscribe, so a subscription stays until the event is
        /// gone.
        /// </summary>
        public void Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
        {
            InternalSubscribe(action, threadOption);
        }

        public void Publish()
        {
            InternalPublish(action => ((Action)action)());
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread, bool keepSubscriberReferenceAlive = false)
        {
            InternalSubscribe(action, threadOption);
        }

        public void Publish(TPayload payload)
        {
            InternalPublish(action => ((Action<TPayload>)action)(payload));
        }
    }
}
