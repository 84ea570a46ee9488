/*
 * Writes an event's message in double quotes, with carriage returns and line feeds written as the
 * escapes \r and \n, so each event stays on one line.
 */
using System.IO;
using log4net.Core;
using log4net.Layout.Pattern;

namespace Logging
{
    class SingleLinePatternConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent loggingEvent)
        {
            var renderedMessage = "\"" + loggingEvent.RenderedMessage + "\"";
            renderedMessage = renderedMessage.Replace("\r", "\\r").Replace("\n", "\\n");
            writer.Write(renderedMessage);
        }
    }
}
