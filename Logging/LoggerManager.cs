/*
 * Hands out ILogger instances backed by SystemLogger and holds the paths that its one-time setup
 * reads. SchemaFilePath and LogBaseFolderPath only take effect if they are set before the first
 * logger is created.
 */
using System;
using System.IO;
namespace Logging
{
    public static class LoggerManager
    {
        public static string SchemaFilePath { get; set; }
     
        public static String LogBaseFolderPath { get; set; }

        internal static readonly string TempLogFilePath = Path.Combine(Path.GetTempPath(), "Logging.xml");

        public static ILogger GetLogger(string name)
        {
            return new SystemLogger(name);
        }

        public static ILogger GetLogger(Type type)
        {
            return new SystemLogger(type);
        }

        /// <summary>
        /// Deletes the generated temporary configuration file if it exists, and ignores any IO or
        /// access error.
        /// </summary>
        public static void ClearTemporaryFiles()
        {
            try
            {
                var tmpfile = LoggerManager.TempLogFilePath;
                //Delete temp log configuration file if exists
                if (File.Exists(tmpfile))
                    File.Delete(tmpfile);
            }
            catch(Exception)
            {}
        }
    }
}
