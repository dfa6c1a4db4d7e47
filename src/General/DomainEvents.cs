/*
 * Static publish/subscribe list: Register appends a handler that stays for the life of the
 * process. Raise calls, in registration order, every handler usable as Action<T>, iterating a copy
 * so that a handler may register more.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalmenex.General
{
    public static class DomainEvents
    {
        private static readonly List<Delegate> _handlers = new List<Delegate>();

        public static void Register<T>(Action<T> handler) where T : DomainEvent
        {
            _handlers.Add(handler);
        }

        public static void Raise<T>(T domainEvent) where T : DomainEvent
        {
            foreach (var handler in _handlers.OfType<Action<T>>().ToList())
            {
                handler(domainEvent);
            }
        }
    }
}
