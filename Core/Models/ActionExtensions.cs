/*
 * Invokes an action with a value only when the action is set, so unassigned callbacks are skipped.
 */
using System;

namespace Core.Models
{
    public static class ActionExtensions
    {
        public static void SendIfNotNull<T>(this Action<T> action, T value)
        {
            if (action != null)
            {
                action(value);
            }
        }
    }
}
