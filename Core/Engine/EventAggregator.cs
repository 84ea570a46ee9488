using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Core.Comparer;
using Core.Interfaces;
using Logging;
using Newtonsoft.Json.Linq;

namespace Core.Engine
{
    /// <summary>
    /// Event Aggregator class which enables loosely coupled publishing of events and subscription to the events.
    /// </summary>
    public class EventAggregator : ISubscriber, IPublisher
    {
        /// <summary>
        /// Callback info class has the details for performing callback
        /// </summary>
        private class Callbackinfo
        {
            /// <summary>
            /// Call back method
            /// </summary>
            public MethodInfo Method { get; set; }

            /// <summary>
            /// Target Object to whom method belongs to
            /// </summary>
            public object Target { get; set; }
        }

        /// <summary>
        /// Dictionary of events with list of corresponding callbacks for the corresponaing event
        /// </summary>
        private readonly Dictionary<string, List<Callbackinfo>> callbacks = new Dictionary<string, List<Callbackinfo>>(new CaseinsensativeComparer());
        private readonly ILogger logger;
        private readonly object objLocker = new object();

        /// <summary>
        /// Constructor with logger object required for unit testing as we can mock it
        /// </summary>
        /// <param name="logger">Logger object</param>
        public EventAggregator(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public EventAggregator() : this(LoggerManager.GetLogger("EventAggregator"))
        { }

        /// <summary>
        /// Subscribes to corresponding event if it is not already there
        ///   eventname=rulecreation
        ///   callbackinfo = method defined ( args can be object of custom object or simple dictionary of key-value pairs) 
        /// For Eg
        /// TestComponent TC = new TestComponent();
        /// TC.Subscribe("event");
        /// 
        /// public class TestComponent
        /// {
        ///    public void Subscribe(string eventname)
        ///    {
        ///         ServiceLocator.GetInstance<ISubscriber>().Subscribe<Dictionary<string,string>>(eventname BasicEvent); // subscribes with Dictionary
        ///         
        ///         //or
        ///         
        ///         ServiceLocator.GetInstance<ISubscriber>().Subscribe<TestClass>(eventname,BasicObj);
        ///    }
        ///    
        ///    public void BasicEvent(Dictionary<string,object> dict)
        ///    {
        ///           // whenever we publish dictionary we will be called with dictionary if eventname is matched
        ///    }
        ///    
        ///    public void BasicObj(TestClass testobj)
        ///    {
        ///          // Whenever we publish TestClass type parameter, it will be called
        ///    }
        /// }
        /// </summary>
        /// <typeparam name="T">Subscriber generic type should be Dictionary</typeparam>
        /// <param name="eventname">Name of the event</param>
        /// <param name="callback">Callback method</param>
        public void Subscribe<T>(string eventname, Action<T> callback)
        {
            if (!string.IsNullOrEmpty(eventname))
            {
                lock (objLocker)
                {
                    // Method and target are stored instead of the delegate, so UnSubscribe matches
                    // on that pair. T is not recorded; Publish binds arguments by parameter name
                    // only.
                    Callbackinfo info = new Callbackinfo
                    {
                        Method = callback.Method,
                        Target = callback.Target
                    };

                    // Subscribing the same callback twice stores it twice, and it then runs twice
                    // per publish.
                    if (!callbacks.ContainsKey(eventname))
                    {
                        List<Callbackinfo> cbs = new List<Callbackinfo>();
                        cbs.Add(info);
                        callbacks.Add(eventname, cbs);
                    }
                    else
                    {
                        callbacks[eventname].Add(info); // add the item to corresponding event
                    }
                }
                logger.LogFormat(LogLevel.Info, "Subscription done for the event : {0}", eventname);
            }
        }

        /// <summary>
        /// UnSubscribes by removing callback for corresponding event
        /// </summary>
        /// <typeparam name="T">Generic type subscriber method</typeparam>
        /// <param name="eventname">Name of the event</param>
        /// <param name="callback">Callback method to unsubscribe</param>
        public void UnSubscribe<T>(string eventname, Action<T> callback)
        {
            if (!string.IsNullOrEmpty(eventname))
            {
                lock (objLocker)
                {
                    if (callbacks.ContainsKey(eventname))
                    {
                        List<Callbackinfo> callbacklist = callbacks[eventname];
                        int matchedindex = -1;

                        // Only the first match is removed, so a callback subscribed twice needs
                        // two UnSubscribe calls.
                        for (int index = 0; index < callbacklist.Count; index++)
                        {
                            // Do not use simple equals only evaluate if targets are same and also methods are same
                            if (callbacklist[index].Method == callback.Method && callbacklist[index].Target == callback.Target)
                            {
                                matchedindex = index;
                                break;
                            }
                        }

                        // if found then remove it, we can't sure that index based removal will work if there are multiple threads working in tandem
                        if (matchedindex != -1)
                        {
                            callbacks[eventname].RemoveAt(matchedindex);
                        }

                        // Logged even when no callback matched. Nothing is logged when the event
                        // has no entry at all.
                        logger.LogFormat(LogLevel.Info, "UnSubscription done for the event : {0}", eventname);
                    }
                }
            }
        }

        /// <summary>
        /// Publishes the event. If event is already being subscribed this method will find and run all the callbacks available to this event
        /// 
        /// For Eg:
        /// 
        /// TestComponent TC = new TestComponent();
        /// TC.Subscribe("event");
        /// 
        /// TestComponent2 TC = new TestComponent2();
        /// TC2.Publish("event");
        /// OutPut:
        /// baseevent({"eventname","event"})
        /// 
        /// public class TestComponent
        /// {
        ///    public void Subscribe(string eventname)
        ///    {
        ///         ServiceLocator.GetInstance<ISubscriber>().Subscribe<Dictionary<string,string>>(eventname BasicEvent); // subscribes with Dictionary
        ///         
        ///           //or
        ///         
        ///         ServiceLocator.GetInstance<ISubscriber>().Subscribe<TestClass>(eventname,BasicObj);
        ///    }
        ///    
        ///    public void BasicEvent(Dictionary<string,object> dict)
        ///    {
        ///           // whenever we publish dictionary we will be called with dictionary if eventname is matched
        ///    }
        ///    
        ///    public void BasicObj(TestClass testobj)
        ///    {
        ///          // Whenever we publish TestClass type parameter, it will be called
        ///    }
        /// }
        /// 
        /// public class TestComponent2
        /// {
        ///    public void Publish(string eventname)
        ///    {
        ///         Dictionary<string,object> publishdata = new Dictionary<string,object>();
        ///         publishdata.Add("eventname",eventname);
        ///         ServiceLocator.GetInstance<IPublisher>().Publish(eventname,publishdata); // publishes event and dictionary
        ///    }
        /// }
        /// 
        /// </summary>
        /// <param name="eventname">Name of the event</param>
        /// <param name="args">Data to be sent</param>
        /// <returns>Return true/false indicating whether eventname is available or not</returns>
        public bool Publish(string eventname, Dictionary<string, object> args)
        {
            bool isexists = false;
            // A copy taken under the lock, so callbacks may subscribe or unsubscribe meanwhile.
            List<Callbackinfo> eventcallbacks;
            lock (objLocker)
            {
                // Dictionary rejects a null key, so a null eventname throws here rather than
                // returning false.
                eventcallbacks = callbacks.ContainsKey(eventname) ? callbacks[eventname].ToList() : null;
            }

            // Returns true whenever the event has an entry, even if its list was emptied by
            // unsubscribes or every callback was skipped.
            if (eventcallbacks != null)
            {
                // Perform all the existing callbacks
                foreach (Callbackinfo cinfo in eventcallbacks)
                {
                    ParameterInfo[] parameterinfos = cinfo.Method.GetParameters();

                    // Use data validation if parameter information is present, otherwise proceed without it
                    if (args != null)
                    {
                        // if all parameters are not present then it is different set of method, continue with next method
                        if(!parameterinfos.All(info=> args.Keys.Contains(info.Name)))
                        {
                            logger.Log(LogLevel.Warning, "Invalid parameter specification");
                            continue;
                        }
                    }

                    // use parameters only if args is not null, otherwise pass null params for methodinfo
                    object[] @params = args==null?null:parameterinfos.Select(parameter=>
                        {
                            string strparam = parameter.Name;
                            // If data is json, we need to get object and set the value to contained parameter
                            if(args[strparam] != null && args[strparam].GetType()== typeof(JObject))
                            {
                                return GetObject(args[strparam] as JObject, parameter.ParameterType);
                            }
                            else
                            {
                                return args[strparam];
                            }                            
                        }).ToArray();

                    // Invoke call back method
                    cinfo.Method.Invoke(cinfo.Target, @params);
                }
                isexists = true;
            }

            return isexists;
        }

        /// <summary>
        /// Get The object by setting all the properties of object
        /// </summary>
        /// <param name="jobj">json object containing the data</param>
        /// <param name="objecttype">Custom object type</param>
        /// <returns></returns>
        private object GetObject(JObject jobj, Type objecttype)
        {
            try
            {
                // Requires a public parameterless constructor. Any failure here is logged, and
                // null is passed as the argument instead.
                object custobj = Activator.CreateInstance(objecttype);

                // Iterate through all the properties
                foreach (PropertyInfo pinfo in objecttype.GetProperties())
                {
                    // Get Property Info of the object contained, try to parse the input as property type and set it
                    if (jobj[pinfo.Name] != null)
                    {
                        pinfo.SetValue(custobj, jobj[pinfo.Name].ToObject(pinfo.PropertyType));
                    }
                }
                return custobj;
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
            return null;
        }
    }
}
