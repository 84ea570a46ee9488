/*
 * Declares subscribing and unsubscribing a typed callback for a named event.
 */
using System;

namespace Core.Interfaces
{
    public interface ISubscriber
    {
        void Subscribe<T>(string eventname, Action<T> callback);

        void UnSubscribe<T>(string eventname, Action<T> callback);
    }
}
