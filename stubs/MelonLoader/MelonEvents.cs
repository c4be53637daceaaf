// Stand-in for MelonLoader's event system, not the real one: a list of subscribers per event,
// called in priority order; one subscriber's exception is logged and the others still run.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelonLoader
{
    public delegate void LemonAction();

    public abstract class MelonEventBase<T> where T : Delegate
    {
        private readonly List<MelonEventSubscriber> _subscribers = new List<MelonEventSubscriber>();

        public class MelonEventSubscriber
        {
            public T del;
            public int priority;
            public bool unsubscribeOnFirstInvocation;
        }

        public void Subscribe(T del, int priority = 0, bool unsubscribeOnFirstInvocation = false)
        {
            if (del == null) return;
            lock (_subscribers)
            {
                _subscribers.Add(new MelonEventSubscriber
                {
                    del = del,
                    priority = priority,
                    unsubscribeOnFirstInvocation = unsubscribeOnFirstInvocation
                });
            }
        }

        public void Unsubscribe(T del)
        {
            if (del == null) return;
            lock (_subscribers) _subscribers.RemoveAll(s => s.del.Equals(del));
        }

        // Lowest priority first; equal priorities keep their subscription order.
        public MelonEventSubscriber[] GetSubscribers()
        {
            lock (_subscribers) return _subscribers.OrderBy(s => s.priority).ToArray();
        }

        internal void UnsubscribeAll()
        {
            lock (_subscribers) _subscribers.Clear();
        }

        internal void Remove(MelonEventSubscriber subscriber)
        {
            lock (_subscribers) _subscribers.Remove(subscriber);
        }
    }

    public class MelonEvent : MelonEventBase<LemonAction>
    {
        public void Invoke()
        {
            foreach (var subscriber in GetSubscribers())
            {
                if (subscriber.unsubscribeOnFirstInvocation) Remove(subscriber);
                try
                {
                    subscriber.del();
                }
                catch (Exception ex)
                {
                    string section = MelonBase.SectionOf(subscriber.del.Method.DeclaringType?.Assembly);
                    MelonLogger.WriteError(section, ex.ToString());
                }
            }
        }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent OnUpdate = new MelonEvent();

        public static readonly MelonEvent OnFixedUpdate = new MelonEvent();

        public static readonly MelonEvent OnLateUpdate = new MelonEvent();

        public static readonly MelonEvent OnGUI = new MelonEvent();
    }
}
