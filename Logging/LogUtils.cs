using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using log4net.Core;

namespace Logging
{
    /// <summary>
    /// Helpers used by the pattern converters to fill in method, API and message fields; each falls
    /// back to "NA" rather than throwing.
    /// </summary>
    public static class LogUtils
    {
        /// <summary>
        /// Returns the name of the second frame of the event's captured location; any failure,
        /// including too few frames, yields "NA".
        /// </summary>
        public static string GetCurrentMethodName(LoggingEvent loggingEvent)
        {
            try
            {
                return loggingEvent.LocationInformation.StackFrames.Skip(1).FirstOrDefault().Method.Name;
            }
            catch (Exception)
            {
                return "NA";
            }
        }

        private static bool IsModuleLoaderApi(StackFrame frame)
        {
            var method = frame.GetMethod();
            // Throws if the method has no declaring type; callers only use this through
            // FirstOrDefault, so such a frame ends the lookup, and GetApiName gives "NA".
            return method.DeclaringType.Name == "ModuleLoader" && method.IsPublic;
        }

        private static bool IsModuleController(StackFrame frame)
        {
            var method = frame.GetMethod();
            // Checks only the immediate base type's name, so a class two levels below the
            // controller type does not match.
            return method.DeclaringType.BaseType.Name == "ModuleController" && method.IsPublic;
        }

        private static bool IsObjectCreate(StackFrame frame)
        {
            return frame.GetMethod().Name.Equals(".ctor");
        }
        
        /// <summary>
        /// Search order sets priority: a public controller method wins over a constructor, which
        /// wins over a public loader method. The first matching frame in stack order is used.
        /// A frame the lookup cannot read yields "NA": Mono's runtime wrapper frames have no
        /// method, or one declared on System.Object, which has no base type.
        /// </summary>
        public static string GetApiName(LoggingEvent loggingEvent)
        {
            try
            {
                var frames = GetFrames(loggingEvent.ExceptionObject);
                var stackFrame = frames.FirstOrDefault(IsModuleController);
                if (stackFrame != null)
                {
                    return stackFrame.GetMethod().Name;
                }

                stackFrame = frames.FirstOrDefault(IsObjectCreate);
                if (stackFrame != null)
                {
                    return "Instantiate";
                }

                stackFrame = frames.FirstOrDefault(IsModuleLoaderApi);
                if (stackFrame != null)
                {
                    return stackFrame.GetMethod().Name;
                }

                return "NA";
            }
            catch (Exception)
            {
                return "NA";
            }
        }

        public static string GetExceptionMessage(LoggingEvent loggingEvent)
        {
            //Retreive exception from logging event
            var exceptionMessage = "NA";
            // An attached exception's message takes precedence over the logged message object.
            if (loggingEvent.ExceptionObject != null)
            {
                exceptionMessage = loggingEvent.ExceptionObject.Message;
            }

            else if (loggingEvent.MessageObject != null)
            {
                exceptionMessage = loggingEvent.MessageObject.ToString();
            }
            return exceptionMessage;
        }


            
        /// <summary>
        /// With no exception the frames come from the current call stack, not from where the event
        /// was raised.
        /// </summary>
        private static List<StackFrame> GetFrames(Exception exception)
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
                    // Each inner exception's frames go in front of the outer ones, so the
                    // innermost exception's frames end up first in the list.
                    // An exception that was never thrown has no frames; GetFrames then gives null.
                    allframes.InsertRange(0, innerFrames ?? new StackFrame[0]);
                    exception = exception.InnerException;
                }
                return allframes;
            }
            return stackFrames.ToList();
        }
    }
}
