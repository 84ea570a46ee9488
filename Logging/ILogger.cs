/*
 * Logging contract for plain or formatted messages at a level, and for exceptions with an optional
 * message.
 */
using System;

namespace Logging
{
    public interface ILogger
    {
        void Log(LogLevel loglevel, string logmessage);
        void LogFormat(LogLevel loglevel, string logmessage, params object[] args);
        void LogException(Exception exception);
        void LogException(string logmessage, Exception exception);
    }
}
