/*
 * Declares sending a named event with string data for a module, with the outcome returned as a
 * Result.
 */
using System.Collections.Generic;
using Core.Models;

namespace Core.Interfaces
{
    public interface IModuleCommunication
    {
        Result SendEvent(string modulename, string eventname, Dictionary<string, string> data);
    }
}
