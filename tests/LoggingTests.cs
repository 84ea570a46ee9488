/*
 * Checks two logging paths. LoggerManager is set up and used inside a separate AppDomain through
 * LoggingProbe, and the test then reads the file it wrote. It checks line layout, newline
 * escaping, caller names and exception order. LogUtils.WriteLog is checked against a private
 * log4net repository with a MemoryAppender, so its rendered message and exception object can be
 * read back without a file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;
using log4net.Config;
using Logging;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Logs in an AppDomain of its own, since SystemLogger configures log4net once a domain.
    /// </summary>
    public class LoggingProbe : MarshalByRefObject
    {
        /// <summary>
        /// Both paths are set before the first GetLogger call in this domain.
        /// </summary>
        public void WriteMessages(string schemafile, string logfolder)
        {
            LoggerManager.SchemaFilePath = schemafile;
            LoggerManager.LogBaseFolderPath = logfolder;
            ILogger logger = LoggerManager.GetLogger("LoggingTests");
            // The CR LF inside the message is expected to appear as an escaped \r\n within quotes,
            // so the entry stays on one line.
            logger.Log(LogLevel.Info, "first line\r\nsecond line");
            // The test expects this Trace entry in the file with the INFO level.
            logger.Log(LogLevel.Trace, "traced");
            logger.LogException(new Exception("outer", new InvalidOperationException("inner")));
            // Creating the object runs its static constructor. That call site is expected to be
            // logged with the method name .cctor.
            new StaticallyLogged();
        }

        private class StaticallyLogged
        {
            static StaticallyLogged()
            {
                LoggerManager.GetLogger("LoggingTests").Log(LogLevel.Info, "from a static constructor");
            }
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void LoggerManagerWritesSingleLinesThroughTheStylesheet()
        {
            string logfolder = TestPaths.NewTempDir();
            // The new domain copies this domain's setup so it can load the test assembly. Because
            // LoggingProbe is a MarshalByRefObject, calls on the unwrapped proxy run inside that
            // domain.
            AppDomain domain = AppDomain.CreateDomain("LoggingProbe", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var probe = (LoggingProbe)domain.CreateInstanceAndUnwrap(typeof(LoggingProbe).Assembly.FullName, typeof(LoggingProbe).FullName);
                probe.WriteMessages(Path.Combine(TestPaths.Root, "modules", "CoreModule", "Logging.xsl"), logfolder);
            }
            finally
            {
                // The domain is unloaded even if the probe throws. The log file is read only
                // afterwards.
                AppDomain.Unload(domain);
            }

            // The expected file name, LoggingProbe.log, matches the name given to the domain.
            string[] lines = File.ReadAllLines(Path.Combine(logfolder, "LoggingProbe.log"));

            string message = lines.Single(line => line.Contains("first line"));
            Assert.Contains(" INFO LoggingTests WriteMessages NA \"first line\\r\\nsecond line\"", message);
            Assert.Contains(lines, line => line.EndsWith(" INFO LoggingTests WriteMessages NA \"traced\""));

            // Under Mono, "new" runs a static constructor below a runtime wrapper frame.
            Assert.Contains(lines, line => line.EndsWith(" INFO LoggingTests .cctor NA \"from a static constructor\"") && line.IndexOf(" INFO ") == line.LastIndexOf(" INFO "));

            string exception = lines.Single(line => line.Contains("Exception Message : outer"));
            Assert.Contains(" ERROR LoggingTests ", exception);
            // The inner exception's message is expected earlier in the line than the outer one's.
            Assert.True(exception.IndexOf("Exception Message : inner", StringComparison.Ordinal) < exception.IndexOf("Exception Message : outer", StringComparison.Ordinal));
        }

        [Fact]
        public void UtilityWriteLogNamesTheMethodAndKeepsTheException()
        {
            var appender = new MemoryAppender();
            // A uniquely named repository keeps this test's events apart from any other log4net
            // setup in the process.
            var repository = LogManager.CreateRepository("WriteLog-" + Guid.NewGuid());
            BasicConfigurator.Configure(repository, appender);
            ILog log = LogManager.GetLogger(repository.Name, "WriteLog");
            var failure = new InvalidOperationException("disk full");

            MITEVEX.Utility.LogUtils.WriteLog(log, MethodBase.GetCurrentMethod(), "could not save", failure);

            var logged = appender.GetEvents().Single();
            // The full method name, namespace and class included, is expected in brackets before
            // the message.
            Assert.Equal("[Tests.LoggingTests.UtilityWriteLogNamesTheMethodAndKeepsTheException] could not save", logged.RenderedMessage);
            Assert.Same(failure, logged.ExceptionObject);
        }
    }
}
