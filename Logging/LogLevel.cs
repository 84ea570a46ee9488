/*
 * Severity levels for messages; Trace comes last, and SystemLogger logs it at Info level.
 */
namespace Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal,
        Trace
    }
}
