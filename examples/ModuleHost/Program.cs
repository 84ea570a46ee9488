/*
 * Runs one exe module from a console so its actions can be tried by hand. Main registers the
 * communication, process, factory and directory services in a container, gives the resolved
 * factory and directory service to a ModuleExePlugin, and loads the folder named by the first
 * argument. Each typed line becomes a ModuleInfo request for ExecData. ConsoleCallback prints
 * whatever the plugin reports back.
 */
using System;
using System.IO;
using CommunicationLayer;
using Core.Concrete;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Logging;
using Newtonsoft.Json;

namespace ModuleHost
{
    /// <summary>
    /// Does a module manager's part for one exe module: loads the folder named on the command
    /// line, then sends each line "ActionName [json]" read from standard input; "quit" ends it.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // root is the parent of the executable's folder. For "/opt/app/bin/" it becomes
            // "/opt/app". Without TrimEnd, GetParent would see the trailing separator and return
            // "/opt/app/bin" itself. The log paths are set here, before anything asks for a
            // logger.
            string root = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).FullName;
            LoggerManager.SchemaFilePath = Path.Combine(root, "modules", "CoreModule", "Logging.xsl");
            LoggerManager.LogBaseFolderPath = Path.Combine(root, "Logs");

            var container = new ContainerService();
            // Registering the container as IContainer means anything resolved that asks for
            // IContainer gets this same container.
            container.RegisterInstance<IContainer>(container);
            container.RegisterType<ICommunication, ProcessStream>();
            container.RegisterType<IProcessFactory, ProcessFactory>();
            container.RegisterType<IFactory, Factory>();
            container.RegisterType<IDirectoryService, DirectoryService>();

            var plugin = new ModuleExePlugin(null, container.Resolve<IFactory>(), container.Resolve<IDirectoryService>());
            // args[0] must be given, or this throws. A relative folder is made absolute against
            // the current directory.
            plugin.Load(Path.GetFullPath(args[0]), new ConsoleCallback(), null);

            string line;
            // ReadLine returns null at the end of input, so the loop also ends there, not only on
            // "quit".
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // A split count of 2 keeps everything after the first space as the JSON, spaces
                // included. For example, Echo {"text":"a b"} gives "Echo" and {"text":"a b"}.
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                // A blank line splits into one empty part and is skipped, so no request is sent
                // with an empty ActionName.
                if (parts[0].Length == 0)
                {
                    continue;
                }

                var info = new ModuleInfo();
                info.Attributes.Add("ActionName", parts[0]);
                if (parts.Length > 1)
                {
                    info.SetData(parts[1]);
                }

                plugin.ExecData(info);
            }

            // This runs after the loop ends, whether input ran out or "quit" was read.
            plugin.DestroyModule();
        }

        private class ConsoleCallback : IModuleCallback
        {
            public void RefreshModule(string modulename)
            {
                Console.WriteLine("refresh: " + modulename);
            }

            public void SendNotification(string modulename)
            {
                Console.WriteLine("notification: " + modulename);
            }

            public void UpdateModuleStatus(string modulename, DeviceConnectStatus connectstatus, ModuleInstanceMode instancemode, bool ismodulevisible)
            {
                Console.WriteLine("status: {0} {1} {2} {3}", modulename, connectstatus, instancemode, ismodulevisible);
            }

            public void SendResponseAsync(ModuleInfo info)
            {
                // Responses and autoupdate reports are printed as the JSON of the ModuleInfo's
                // dictionary form.
                Console.WriteLine("response: " + JsonConvert.SerializeObject(info.ToDictionary()));
            }

            public void SendAutoupdateAsync(ModuleInfo info)
            {
                Console.WriteLine("autoupdate: " + JsonConvert.SerializeObject(info.ToDictionary()));
            }
        }
    }
}
