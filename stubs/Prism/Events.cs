// Plain stand-in of Prism.Events (Prism is not served): the event aggregator and PubSubEvent as the modules use them.
namespace Prism.Events
{
    public enum ThreadOption { PublisherThread, UIThread, BackgroundThread }

    public sealed class SubscriptionToken
    {
        internal SubscriptionToken(Delegate action) => Action = action;
        internal Delegate Action { get; }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new();

        // The UI context of the thread that creates the aggregator (the application's start) serves UIThread subscriptions.
        private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var ev))
                    _events[typeof(TEventType)] = ev = new TEventType { UIContext = _uiContext };
                return (TEventType)ev;
            }
        }
    }

    public abstract class EventBase
    {
        internal SynchronizationContext? UIContext { get; set; }
        private readonly List<(SubscriptionToken Token, ThreadOption Option, Func<object?, bool> Filter, Action<object?> Invoke)> _subscriptions = new();

        protected SubscriptionToken InternalSubscribe(Delegate action, ThreadOption option, Func<object?, bool> filter, Action<object?> invoke)
        {
            var token = new SubscriptionToken(action);
            lock (_subscriptions) _subscriptions.Add((token, option, filter, invoke));
            return token;
        }

        protected void InternalPublish(object? payload)
        {
            List<(SubscriptionToken Token, ThreadOption Option, Func<object?, bool> Filter, Action<object?> Invoke)> targets;
            lock (_subscriptions) targets = _subscriptions.ToList();
            foreach (var s in targets.Where(s => s.Filter(payload)))
            {
                switch (s.Option)
                {
                    // When the aggregator has no UI context, a UIThread subscriber runs on the
                    // publishing thread here, whereas Prism rejects such a subscription with an
                    // exception.
                    case ThreadOption.UIThread when UIContext != null && UIContext != SynchronizationContext.Current:
                        UIContext.Post(_ => s.Invoke(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => s.Invoke(payload));
                        break;
                    default:
                        s.Invoke(payload);
                        break;
                }
            }
        }

        protected void InternalUnsubscribe(Func<SubscriptionToken, bool> match)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(s => match(s.Token));
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        /// <summary>
        /// keepSubscriberReferenceAlive is ignored and every subscriber is held strongly, whereas
        /// Prism keeps only a weak reference when it is false.
        /// </summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread,
            bool keepSubscriberReferenceAlive = false, Predicate<TPayload>? filter = null)
            => InternalSubscribe(action, threadOption, p => filter == null || filter((TPayload)p!), p => action((TPayload)p!));

        public void Publish(TPayload payload) => InternalPublish(payload);
        public void Unsubscribe(Action<TPayload> action) => InternalUnsubscribe(t => Equals(t.Action, action));
    }
}
