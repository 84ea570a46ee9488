using System;
using System.Collections.Generic;
using Core.Interfaces;
using Core.Models;
using Logging;

namespace Core.Engine
{
    /// <summary>
    /// EventDataReceiver will publish data which has defined eventname as action name
    /// </summary>
    public class EventDataReceiver : IDataReceiveHandler
    {
        private readonly IPublisher eventaggregate;
        private readonly ICommunication commlayer;
        private readonly ILogger logger = LoggerManager.GetLogger("EventDataReceiver");

        /// <summary>
        /// Constructor of EventDataReceiver takes Microservice communication object
        /// </summary>
        /// <param name="commlayer">Microservice Communication object</param>
        public EventDataReceiver(ICommunication commlayer)
        {
            // Resolved once at construction. It is null if no ISubscriber was registered
            // beforehand or the registered one is not an IPublisher, and then every Publish fails
            // into the catch below.
            eventaggregate = ServiceLocator.GetInstance<ISubscriber>() as IPublisher;
            this.commlayer = commlayer;
        }

        /// <summary>
        /// Constructor with microservice communication layer and publisher, it is required for testing as we can mock them
        /// </summary>
        /// <param name="commlayer">Microservice communication layer</param>
        /// <param name="publisher">Interface implemented by event aggregator</param>
        public EventDataReceiver(ICommunication commlayer, IPublisher publisher)
        {
            eventaggregate = publisher;
            this.commlayer = commlayer;
        }

        /// <summary>
        /// Publish data if Action name attribute is available, this will be published irrespective of data received
        /// 
        /// For Eg, If the input message is defined with actionname attribute, this method will simply publish with input data
        /// Consider that event "AsyncTrayAppResponse" is being subscribed by the programmer using Event Aggregator service and input message contains "AsyncTrayAppResponse" as action name then this method will simply publish the 
        /// event with "AsyncTrayAppResponse"
        /// </summary>
        /// <param name="inputinfo">info including action name</param>
        /// <returns>Returns true/false indicating the success</returns>
        public bool ProcessData(ModuleInfo inputinfo)
        {
            bool ispublished = false;
            try
            {
                // Without an action name nothing is published and false is returned, letting the
                // caller fall back.
                if (inputinfo != null && !string.IsNullOrEmpty(inputinfo.Attributes.Get("ActionName")))
                {
                    var data = inputinfo.GetData<Dictionary<string, object>>();
                    // True only when a subscription exists for this event name.
                    ispublished = eventaggregate.Publish(inputinfo.Attributes.Get("ActionName"), data);
                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);

                // Sends exception
                ModuleInfo errinfo = new ModuleInfo();
                // Only the exception message is sent, not its stack trace.
                errinfo.SetError(ex.Message);
                commlayer.WriteError(errinfo);
            }
            // Also false after an error, so DataReceiveHandler goes on to try the controller as
            // well.
            return ispublished;
        }
    }
}
