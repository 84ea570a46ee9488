using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.Interfaces;
using Core.Models;
using Logging;
using Unity;

namespace Core.Engine
{
    /// <summary>
    /// DataReceiveHandler publishes events if subscribed, otherwise invokes the controller method named by the action name
    /// </summary>
    /// <typeparam name="TModuleController">Controller type whose methods are invoked</typeparam>
    public class DataReceiveHandler<TModuleController> : IDataReceiveHandler
    {
        private readonly ICommunication commLayer;
        private readonly TModuleController controller;
        private readonly IDataReceiveHandler eventdatareceiver;
        private readonly ILogger logger = LoggerManager.GetLogger("DataReceiveHandler");

        /// <summary>
        /// Constructor with controller and communication layer
        /// </summary>
        /// <param name="controller">Controller object</param>
        /// <param name="commlayer">Microservice communication layer</param>
        public DataReceiveHandler(TModuleController controller, ICommunication commlayer)
        {
            this.controller = controller;
            commLayer = commlayer;
            eventdatareceiver = new EventDataReceiver(commlayer);
        }

        /// <summary>
        /// Constructor used by the container
        /// </summary>
        /// <param name="controller">Controller object</param>
        /// <param name="commlayer">Module communication layer</param>
        /// <param name="subscriber">Event subscriber which also publishes</param>
        [InjectionConstructor]
        public DataReceiveHandler(TModuleController controller, IModuleCommunication commlayer, ISubscriber subscriber)
        {
            this.controller = controller;
            // The as casts give null when the objects do not implement ICommunication or
            // IPublisher.
            commLayer = commlayer as ICommunication;
            IPublisher publisher = subscriber as IPublisher;
            eventdatareceiver = new EventDataReceiver(commLayer, publisher);
        }

        /// <summary>
        /// Invokes the controller method named by the action name and writes the result
        /// </summary>
        /// <param name="inputinfo">info including action name and data</param>
        private void ProcessActionData(ModuleInfo inputinfo)
        {
            ModuleInfo outputinfo = new ModuleInfo();
            MethodInfo method = null;
            string actionname = string.Empty;
            try
            {
                logger.Log(LogLevel.Info, "Entered Method");
                outputinfo.Attributes.Add("EventName", "AsyncTrayAppResponse");

                if (inputinfo != null)
                {
                    actionname = inputinfo.Attributes.Get("ActionName");
                    foreach (string key in inputinfo.Attributes.GetKeys())
                    {
                        outputinfo.Attributes.Add(key, inputinfo.Attributes.Get(key));
                    }
                }

                Type controllertype = controller.GetType();
                if (!string.IsNullOrEmpty(actionname))
                {
                    // GetMethod throws AmbiguousMatchException on overloaded names. That exception
                    // is caught below and returned as error output.
                    method = controllertype.GetMethod(actionname, BindingFlags.Public | BindingFlags.Instance);

                    // only the controller's own action methods are invocable, not object members or property/event accessors
                    if (method != null && (method.DeclaringType == typeof(object) || method.IsSpecialName))
                    {
                        method = null;
                    }
                }

                if (method == null)
                {
                    throw new Exception(string.Format("Invalid action:{0}", actionname ?? string.Empty));
                }

                logger.Log(LogLevel.Info, string.Format("Type = {0}, MethodInfo = {1}", controllertype.Name, actionname));

                // With null data, Invoke gets null arguments, which succeeds only for
                // parameterless methods. Otherwise the failure is reported as an error.
                Dictionary<string, object> parsedData = inputinfo.GetData<Dictionary<string, object>>();

                // all parameters of the method should be present in the data
                if (parsedData != null && !method.GetParameters().All(info => parsedData.Keys.Contains(info.Name)))
                {
                    throw new Exception("Invalid parameter specification");
                }

                // Arguments follow the method's parameter order, not the order of keys in the
                // data.
                object result = method.Invoke(controller, parsedData == null ? null : method.GetParameters().Select(p => p.Name).Select(parameter => parsedData[parameter]).ToArray());
                outputinfo.SetData<JSONOutputMessage>(new JSONOutputMessage { Error = false, Message = "Success", Data = result });
                logger.Log(LogLevel.Info, "Exited Method");
            }
            catch (Exception ex)
            {
                string message = "";
                // Builds message and stack trace for each exception in the chain, outermost first.
                // Invoke wraps controller exceptions, so the inner entry holds the controller's
                // own message.
                for (Exception current = ex; current != null; current = current.InnerException)
                {
                    message += string.Format("{0}{2}{1}{2}", current.Message, current.StackTrace, Environment.NewLine);
                }
                outputinfo.SetData<JSONOutputMessage>(new JSONOutputMessage { Error = true, Message = message, Exception = true });
            }

            // Output is written on both success and failure. A failure here propagates to
            // ProcessData, which logs it and returns false.
            commLayer.WriteOutput(outputinfo);
        }

        /// <summary>
        /// Publishes the data as event, if no event is published then the action is invoked on the controller
        /// </summary>
        /// <param name="inputinfo">info including action name</param>
        /// <returns>Returns true/false indicating the success</returns>
        public bool ProcessData(ModuleInfo inputinfo)
        {
            bool isprocessed = false;
            try
            {
                // Event subscribers take precedence. The controller runs only when nothing was
                // published, which includes the case where publishing threw and EventDataReceiver
                // already wrote an error.
                if (!eventdatareceiver.ProcessData(inputinfo))
                {
                    ProcessActionData(inputinfo);
                }
                // True even when the action failed, since ProcessActionData reports its own errors
                // as output.
                isprocessed = true;
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
            return isprocessed;
        }
    }
}
