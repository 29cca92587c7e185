using System;
using System.Collections.Generic;

namespace Common.Mediator
{
    /// <summary>
    /// One shared message board per message type: colleagues register a callback for a message,
    /// and NotifyColleagues calls every callback registered for it, in order, with the message.
    /// </summary>
    public sealed class Mediator<T>
    {
        private static readonly Mediator<T> _instance = new Mediator<T>();

        private readonly Dictionary<T, List<Action<object>>> _callbacks = new Dictionary<T, List<Action<object>>>();
        private readonly object _locker = new object();

        private Mediator()
        {
        }

        public static Mediator<T> Instance
        {
            get { return _instance; }
        }

        public void Register(Action<object> callback, T message)
        {
            lock (_locker)
            {
                List<Action<object>> callbacks;
                if (!_callbacks.TryGetValue(message, out callbacks))
                {
                    callbacks = new List<Action<object>>();
                    _callbacks.Add(message, callbacks);
                }
                callbacks.Add(callback);
            }
        }

        public void NotifyColleagues(T message)
        {
            List<Action<object>> callbacks;
            lock (_locker)
            {
                if (!_callbacks.TryGetValue(message, out callbacks))
                    return;
                // Called outside the lock, so a callback may register another.
                callbacks = new List<Action<object>>(callbacks);
            }

            foreach (var callback in callbacks)
            {
                callback(message);
            }
        }
    }
}
