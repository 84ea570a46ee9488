/*
 * Helpers that write log4net error and info entries prefixed with a method's type and name, and
 * that load log4net settings. The static constructor applies the application's configuration on
 * first use of the class, so InitializeXmlConfigurator afterwards overrides it with the given
 * file.
 */
using log4net.Config;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using log4net;

namespace MITEVEX.Utility
{
    [ExcludeFromCodeCoverage]
    public static class LogUtils
    {
        private static readonly ILog log;
       
        static LogUtils()
        {
            log = LogManager.GetLogger(typeof(LogUtils));
            XmlConfigurator.Configure();
        }
        
        public static void WriteLog(ILog log, MethodBase method, string message, Exception e)
        {
            // Example: a method Foo on type A.B logs "[A.B.Foo] message" with the exception
            // attached.
            log.Error(string.Format("[{0}.{1}] {2}", method.DeclaringType.FullName, method.Name, message),e);
        }

        public static void WriteLogInfo(ILog log, MethodBase method, string message)
        {
            log.Info(string.Format("[{0}.{1}] {2}", method.DeclaringType.FullName, method.Name, message));
        }

        public static void InitializeXmlConfigurator(string log4netConfigFileLocation)
        {
            // When the file is absent, nothing changes and no error is reported.
            if (File.Exists(log4netConfigFileLocation))
            {
                XmlConfigurator.Configure(new FileInfo(log4netConfigFileLocation));
            }
        }
    }
}
