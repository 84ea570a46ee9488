/*
 * Declares publishing a named event with object arguments, returning a bool.
 */
using System.Collections.Generic;

namespace Core.Interfaces
{
    public interface IPublisher
    {
        bool Publish(string eventname, Dictionary<string, object> args);
    }
}
