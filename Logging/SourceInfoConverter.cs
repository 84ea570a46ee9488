using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using log4net.Core;
using log4net.Layout.Pattern;

namespace Logging
{
    /// <summary>
    /// Pattern converter registered as "source"; writes the method name and API name separated by a
    /// space.
    /// </summary>
    class SourceInfoConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            writer.Write(GetLogSource(loggingEvent));
        }

        /// <summary>
        /// Same frame collection as in LogUtils; innermost exception frames end up first.
        /// </summary>
        private List<StackFrame> GetFrames(Exception exception)
        {
            // if no exception is passed then get the full current stackframe
            var stackFrames = new StackTrace().GetFrames();
            // if exception is passed then get the complete stack of all the inner exceptions
            if (exception != null)
            {
                var allframes = new List<StackFrame>();
                while (exception != null)
                {
                    var innerFrames = new StackTrace(exception, false).GetFrames();
                    allframes.InsertRange(0, innerFrames); // at position 0, so that the innermost exception comes first in the stack
                    exception = exception.InnerException;
                }
                return allframes;
            }
            return stackFrames.ToList();
        }

        private string GetLogSource(LoggingEvent loggingEvent)
        {
            // check if currentmethodname and apiname are set in logging event
            // else get & use it respectively
            var methodName = loggingEvent.Properties["currentmethodname"] ??
                             LogUtils.GetCurrentMethodName(loggingEvent);
            // Event properties "currentmethodname" and "apiName" override the computed values, so
            // callers can set either one without the stack walk.
            var apiName = loggingEvent.Properties["apiName"] ?? LogUtils.GetApiName(loggingEvent);
            
            // For example, "Save Instantiate" when the method is Save and a constructor frame
            // matched.
            return string.Format("{0} {1}", methodName, apiName);
        }
    }
}
