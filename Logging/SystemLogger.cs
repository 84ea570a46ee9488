/*
 * Wraps log4net loggers behind ILogger and sets up log4net once per process. The static
 * constructor picks the log directory and builds a configuration file by running an XSL transform
 * into a temporary file, guarded by a named mutex. It configures log4net from that file, or from
 * the application's own configuration when no file results, and then writes environment and file
 * version details. Instances only forward calls to their ILog, mapping LogLevel to log4net levels
 * and flattening exception chains into text.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Configuration;
using System.Xml.Xsl;
using log4net;
using log4net.Config;
using log4net.Core;
using Microsoft.Win32;

namespace Logging
{
    /// <summary>
    /// Each instance holds one log4net logger, while all configuration lives in static state shared
    /// by every instance.
    /// </summary>
    public class SystemLogger : ILogger
    {
        private readonly ILog log;
        /// <summary>
        /// Logger for this class's own setup failures. It is assigned first in the static
        /// constructor because the catch blocks in SetLogDirectory and GetLogFilePath write to it.
        /// </summary>
        private static readonly ILog eventlog;
        /// <summary>
        /// Named mutex created without initial ownership, so the temporary configuration file is
        /// written by one thread at a time, across any processes that open the same name.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(false, "LogMutex");

        static SystemLogger()
        {
            eventlog = LogManager.GetLogger(typeof(SystemLogger));
            // Runs before configuration, so the logDir global property is already in place when
            // the configuration is applied.
            SetLogDirectory();  // Common log dir path for all the products
            // Null when no stylesheet is found or the transform fails. In that case the
            // parameterless Configure below reads the application's own configuration file.
            var filename = GetLogFilePath();
            if(!string.IsNullOrEmpty(filename))
            {
                XmlConfigurator.Configure(new FileInfo(filename));
            }
            else
            {   
                // In case the log file is not defined, Default Logging would be enabled
                XmlConfigurator.Configure();
            }

            // Runs after configuration, so these entries go to whatever appenders were just set
            // up.
            LogEnvironmentDetails();
        }
        
        /// <summary>
        /// Uses the given log4net logger as is; the type and name constructors look one up through
        /// LogManager and then delegate here.
        /// </summary>
        public SystemLogger(ILog log)
        {
            this.log = log;
        }

        public SystemLogger(Type type) : this(LogManager.GetLogger(type))
        {
        }

        public SystemLogger(string name) : this(LogManager.GetLogger(name))
        {
        }

        private static void LogEnvironmentDetails()
        {
            try
            {
                //Get App Version
                var searchPath = AppDomain.CurrentDomain.RelativeSearchPath;
                // File whose version info is read: the AppDomain friendly name plus .dll under the
                // private bin path when one is set, otherwise the process's main module. For
                // example, bin path C:\site\bin and name App give C:\site\bin\App.dll, and that
                // path is dropped if the file is absent.
                string processName = null;
                if (!string.IsNullOrEmpty(searchPath))
                {
                    processName = Path.Combine(searchPath, (AppDomain.CurrentDomain.FriendlyName ?? string.Empty) + ".dll");
                    if (!File.Exists(processName))
                        processName = null; // Ignoring the process name, in case the the dll not present in this path
                }
                else
                {
                    // For services
                    processName = Process.GetCurrentProcess().MainModule.FileName;
                }

                FileVersionInfo appfileInfo = null;
                if(!string.IsNullOrEmpty(processName))
                {
                    appfileInfo = FileVersionInfo.GetVersionInfo(processName);
                }

                GlobalContext.Properties["version"] = appfileInfo != null && appfileInfo.ProductVersion != null
                                                          ? appfileInfo.ProductVersion
                                                          : "0.0.0.0";

                //Environment Info
                var eventLogger = LogManager.GetLogger("Environment-Info");
                // Each value goes out as its own Info event in "Name = value" form, for example
                // "Is64BitProcess = True".
                eventLogger.Info(string.Format("{0} = {1}", "TimeZone Name", TimeZone.CurrentTimeZone.StandardName));
                eventLogger.Info(string.Format("{0} = {1}", "UserDomainName", Environment.UserDomainName));
                eventLogger.Info(string.Format("{0} = {1}", "UserName", Environment.UserName));
                eventLogger.Info(string.Format("{0} = {1}", "MachineName", Environment.MachineName));
                eventLogger.Info(string.Format("{0} = {1}", "OSVersion", Environment.OSVersion));
                eventLogger.Info(string.Format("{0} = {1}", "Is64BitOperatingSystem", Environment.Is64BitOperatingSystem));
                eventLogger.Info(string.Format("{0} = {1}", "Is64BitProcess", Environment.Is64BitProcess));
                // Null from GetDotNetVersion (no registry key) is shown as 0.0. A key without a
                // Version value gives an empty string instead. Any exception there ends this
                // method early through the catch below, which also skips the file details.
                eventLogger.Info(string.Format("{0} = {1}", "Microsoft .Net Version", GetDotNetVersion() ?? "0.0"));

                // File details are written only when a version resource was read. Every failure in
                // this method is swallowed, so the static constructor goes on.
                if (appfileInfo != null)
                {
                    //File Information
                    var fileinfologger = LogManager.GetLogger("File-Info");
                    fileinfologger.Info(string.Format("{0} = {1}", "Company Name", appfileInfo.CompanyName ?? string.Empty));
                    fileinfologger.Info(string.Format("{0} = {1}", "File Desciption", appfileInfo.FileDescription ?? string.Empty));
                    fileinfologger.Info(string.Format("{0} = {1}", "File Version", appfileInfo.FileVersion ?? string.Empty));
                    fileinfologger.Info(string.Format("{0} = {1}", "Product Name", appfileInfo.ProductName ?? string.Empty));
                    fileinfologger.Info(string.Format("{0} = {1}", "Product Version", appfileInfo.ProductVersion ?? string.Empty));
                    // The helper returns null when its executable is missing or has no file
                    // version, which is shown here as 0.0.0.0.
                    fileinfologger.Info(string.Format("{0} = {1}", "CoreModule Version", GetCoreModuleVersion() ?? "0.0.0.0"));
                }
            }
            catch (Exception)
            { }
        }

        private static void SetLogDirectory()
        {
            try
            {
                // A path set on LoggerManager before first use is kept; the folder is derived only
                // when that path is null or empty.
                if (string.IsNullOrEmpty(LoggerManager.LogBaseFolderPath))
                {
                    var localpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    // Private bin path when set, otherwise the base directory. GetLogFilePath
                    // makes the same choice.
                    var binpath = string.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath) ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.RelativeSearchPath;

                    // Two levels up from the bin folder: C:\app\web\bin gives C:\app, so the
                    // default log folder is C:\app\Logs. A bin folder directly under a root gives
                    // null and takes the else branch. A bin path that is itself a root throws
                    // here, so the catch logs a warning and logDir is never set.
                    var di = new DirectoryInfo(binpath).Parent.Parent;
                    if (di != null && di.Exists)
                    {
                        LoggerManager.LogBaseFolderPath = Path.Combine(di.FullName, "Logs");
                        string filename = "Logging.dll.config";
                        // A locallogpath entry in the logsettings section of Logging.dll.config,
                        // beside the binaries, replaces the Logs path above with a folder under
                        // local application data. An absolute locallogpath replaces localpath
                        // entirely, as Path.Combine does.
                        if (File.Exists(Path.Combine(binpath, filename)))
                        {
                            var nameValueCollection = GetNameValueCollectionSection("logsettings", Path.Combine(binpath, filename));
                            string locallogpath = "";
                            if (nameValueCollection != null && nameValueCollection["locallogpath"] != null)
                            {
                                locallogpath = nameValueCollection["locallogpath"];
                                LoggerManager.LogBaseFolderPath = Path.Combine(localpath, locallogpath);
                            }
                        }
                    }
                    else
                    {
                        // Used when the grandparent folder is missing: a fixed folder under local
                        // application data.
                        LoggerManager.LogBaseFolderPath = Path.Combine(localpath, @"draveria, Inc\elneLixDeviceManager\Logs");
                    }
                }

                // Published as a log4net global property whether the path came from LoggerManager
                // or was derived above.
                GlobalContext.Properties["logDir"] = LoggerManager.LogBaseFolderPath;
            }
            catch (Exception e)
            {
                eventlog.Warn("Unable to set Logging path", e);
            }
        }

        /// <summary>
        /// Reads one section of a mapped configuration file as raw XML. Each child element's first
        /// attribute becomes the key and its second the value, in document order; for example
        /// &lt;add key="k" value="v"/&gt; gives k=v. A repeated key makes the indexer return both
        /// values joined by a comma. A missing section makes GetSection return null, so the next
        /// step throws, and the caller's catch handles that.
        /// </summary>
        private static NameValueCollection GetNameValueCollectionSection(string section, string filePath)
        {
            var xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced in the raw XML are not
            // fetched.
            xmlDoc.XmlResolver = null;
            var keyValueCollection = new NameValueCollection();
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = filePath }, ConfigurationUserLevel.None);
            string sectionResult = config.GetSection(section).SectionInformation.GetRawXml();
            xmlDoc.LoadXml(sectionResult);

            // ChildNodes[0] is the section's own element, so this loops over its children.
            foreach (XmlNode child in xmlDoc.ChildNodes[0])
            {
                keyValueCollection.Add(child.Attributes[0].Value, child.Attributes[1].Value);
            }

            return keyValueCollection;
        }

        private static string GetLogFilePath()
        {
            string filename = null;
            try
            {
                // The source is Logging.xml in the bin folder. The stylesheet is
                // LoggerManager.SchemaFilePath when that names an existing file, otherwise
                // Logging.xsl beside the process executable.
                var logSrcXmlPath = Path.Combine(string.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath) ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.RelativeSearchPath, "Logging.xml");
                var logTransformationPath = !string.IsNullOrEmpty(LoggerManager.SchemaFilePath) && File.Exists(LoggerManager.SchemaFilePath)
                                   ? LoggerManager.SchemaFilePath
                                   : Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Logging.xsl");

                // Without a stylesheet no file is made, and the caller falls back to the default
                // configuration.
                if (!File.Exists(logTransformationPath))
                    return null;

                // Output always goes to the same file in the user's temp folder, so processes
                // sharing that folder share the file; hence the mutex.
                filename = LoggerManager.TempLogFilePath;

                // When Logging.xml is present, it is transformed again on every startup, under
                // the mutex like the first creation below.
                if (File.Exists(logSrcXmlPath))
                {
                    // WaitOne has no timeout and blocks until the mutex is free. The finally block
                    // releases it even when loading or transforming throws.
                    mutex.WaitOne();
                    try
                    {
                        var transform = new XslCompiledTransform();
                        transform.Load(logTransformationPath);
                        transform.Transform(logSrcXmlPath, filename);
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
                else if (!File.Exists(filename))
                {
                    // Reached only when there is no Logging.xml and no generated file yet. An
                    // existing temp file is reused as is.
                    mutex.WaitOne();

                    try
                    {
                        // Checked again under the mutex because another process may have written
                        // the file between the first check and taking the lock.
                        if (!File.Exists(filename))
                        {
                            var transform = new XslCompiledTransform();
                            transform.Load(logTransformationPath);
                            // Here the stylesheet file also serves as the input document.
                            transform.Transform(logTransformationPath, filename);
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including one in the transform, gives null, so the static
                // constructor uses the default configuration.
                filename = null;
                eventlog.Error("Logging file is Missing", e);
            }

            return filename;
        }

        private string GetCallerMethodInfo()
        {
            try
            {
                // Frame 0 is this method, frame 1 is Log, and frame 2 is whoever called Log. The
                // name is right only when this method is called straight from Log.
                var stackFrame = new StackFrame(2, false);
                var callingMethod = stackFrame.GetMethod();
                if (callingMethod != null)
                {
                    // DeclaringType prints its full name, giving text such as "MyApp.Service.Run".
                    // An empty string is returned when there is no method or the lookup fails.
                    return callingMethod.DeclaringType + "." + callingMethod.Name;
                }
            }
            catch (Exception ex)
            {
                eventlog.Error(ex.Message, ex);
            }

            return string.Empty;
        }

        public void Log(LogLevel loglevel, string logmessage)
        {
            switch (loglevel)
            {
                case LogLevel.Debug:
                    // The caller is looked up only when debug is enabled, because walking the
                    // stack is wasted for a message that is dropped. The output is, for example,
                    // "MyApp.Service.Run->started".
                    if (log.IsDebugEnabled)
                    {
                        string callingmethod = GetCallerMethodInfo();
                        log.Debug(string.Format("{0}->{1}", callingmethod, logmessage));
                    }
                    break;
                case LogLevel.Error:
                    log.Error(logmessage);
                    break;
                case LogLevel.Warning:
                    log.Warn(logmessage);
                    break;
                case LogLevel.Fatal:
                    log.Fatal(logmessage);
                    break;
                // Info and Trace both land here, so Trace messages are logged at Info level.
                default:
                    log.Info(logmessage);
                    break;
            }
        }

        /// <summary>
        /// Uses the same level mapping as Log, but debug messages get no caller prefix, and
        /// formatting with args is left to log4net.
        /// </summary>
        public void LogFormat(LogLevel loglevel, string logmessage, params object[] args)
        {
            switch (loglevel)
            {
                case LogLevel.Debug:
                    if (log.IsDebugEnabled)
                        log.DebugFormat(logmessage, args);
                    break;
                case LogLevel.Error:
                    log.ErrorFormat(logmessage, args);
                    break;
                case LogLevel.Warning:
                    log.WarnFormat(logmessage, args);
                    break;
                case LogLevel.Fatal:
                    log.FatalFormat(logmessage, args);
                    break;
                default:
                    log.InfoFormat(logmessage, args);
                    break;
            }
        }

        public void LogException(Exception exception)
        {
            // The message is the whole chain as text, innermost exception first. The exception
            // object is passed as well, for log4net's own rendering.
            log.Error(GetInnerExceptions(exception), exception);
        }

        public void LogException(string logmessage, Exception exception)
        {
            var innerExceptions = new StringBuilder(GetInnerExceptions(exception));
            // For message "save", the text begins with a newline, then "LogMessage : save", then
            // another newline, then the chain text.
            innerExceptions.Insert(0, string.Format("{0}LogMessage : {1}{0}", Environment.NewLine, logmessage));
            log.Error(innerExceptions.ToString(), exception);
        }

        /// <summary>
        /// Each exception's block is inserted at the front, so the innermost exception comes first.
        /// For example, A wrapping B gives B's message and trace, then A's. A null exception gives
        /// an empty string, and a never-thrown exception's null StackTrace is formatted as empty.
        /// </summary>
        private string GetInnerExceptions(Exception exception)
        {
            var innerExceptions = new StringBuilder();

            while (exception != null)
            {
                innerExceptions.Insert(0, string.Format("Exception Message : {0}{2}Stack Trace : {1}{2}",
                                                  exception.Message,
                                                  exception.StackTrace,
                                                  Environment.NewLine));

                exception = exception.InnerException;
            }
            return innerExceptions.ToString();
        }

        ///<remarks>
        /// Gets the Product Version for CoreModule.exe file
        /// CoreModule.exe should be included as Build Content file
        /// </remarks>
        private static string GetCoreModuleVersion()
        {
            // Looks beside this assembly's file, not beside the process executable; null is
            // returned when the file is absent or has an empty file version.
            var fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "CoreModule.exe");
            string version = null;
            if (!string.IsNullOrEmpty(fileName))
            {
                if (File.Exists(fileName))
                {
                    var fvi = FileVersionInfo.GetVersionInfo(fileName);
                    if (fvi != null && !string.IsNullOrEmpty(fvi.FileVersion))
                    {
                        version = fvi.FileVersion;
                    }
                }
            }

            return version;
        }

        ///<remarks>
        /// Registry Query Reference
        /// http://msdn.microsoft.com/en-us/library/hh925568(v=vs.110).aspx#net_b
        /// </remarks>
        private static string GetDotNetVersion()
        {
            // Reads the Version value of the v4 Full setup key from the 32-bit view of the local
            // machine registry. It returns null when the key is absent and an empty string when
            // the value is missing.
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
            string version = null;
            var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
            using (var ndpKey = baseKey.OpenSubKey(subkey))
            {
                if (ndpKey != null)
                {
                    var ver = ndpKey.GetValue("Version");
                    version = ver == null ? string.Empty : ver.ToString();
                }
            }

            return version;
        }

    }
}
