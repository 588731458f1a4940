using System;
using System.Collections.Generic;

namespace Manager.Operations
{
    /// <summary>
    /// Passes messages between the view models: every subscriber to a message is called
    /// at once, on the publisher's thread. A message that nobody subscribes to is dropped.
    /// </summary>
    public static class Mediator
    {
        private static readonly Dictionary<string, List<Action<object>>> _subscribers = new Dictionary<string, List<Action<object>>>();

        public static void Subscribe(string a_message, Action<object> a_callback)
        {
            lock (_subscribers)
            {
                if (!_subscribers.ContainsKey(a_message))
                {
                    _subscribers[a_message] = new List<Action<object>>();
                }
                _subscribers[a_message].Add(a_callback);
            }
        }

        public static void Publish(string a_message, object a_args)
        {
            Action<object>[] _callbacks;
            lock (_subscribers)
            {
                if (!_subscribers.ContainsKey(a_message))
                {
                    return;
                }
                _callbacks = _subscribers[a_message].ToArray();
            }

            foreach (Action<object> _callback in _callbacks)
            {
                _callback(a_args);
            }
        }
    }
}
