/*
 * Wraps a WebSocket4Net socket in a client that multiplexes named events over one connection. Each
 * outgoing message is an envelope carrying a lower-cased event name and its payload as JSON text;
 * subscribing or unsubscribing sends a control envelope and records or drops a handler in a
 * concurrent map keyed by lower-cased name. Incoming frames are parsed on thread-pool tasks,
 * matched to a handler by name and delivered as a JObject. Socket open, close and error events are
 * forwarded to the public callbacks, and Subscribe, UnSubscribe and Send work only while the
 * socket is open.
 */
using Core.Models;
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using WebSocket4Net;

namespace WebSocketClientLib
{
    /// <summary>
    /// Returns a new client per call, and the options callback is invoked during that construction.
    /// </summary>
    public class WebSocketfactory : IWebsocketFactory
    {
        public IWebSocketClient Create(string url, string origin, string useragent, Func<HttpsConnectionAdapterOptions> usehttps)
        {
            return new WebSocketClient(url, origin, useragent, usehttps);
        }
    }

    public class WebSocketClient : IWebSocketClient
    {
        private static readonly ILogger logger = LoggerManager.GetLogger("WebSocketClient");
        private WebSocket webSocket;
        //OnConnected is triggered when the connection is opened
        public Action<Result> OnConnected { get; set; }
        //OnDisConnected is triggered when the connection is closed
        public Action<Result<CloseReason>> OnDisConnected { get; set; }
        //for any errors
        public Action<Result> OnError { get; set; }
        /// <summary>
        /// Maps each lower-cased event name to one handler. It is a concurrent map because
        /// HandleMessage reads it from thread-pool tasks while Subscribe, UnSubscribe and
        /// DisConnect change it from the caller's thread.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<Result<JObject>>> subscriptions = new ConcurrentDictionary<string, Action<Result<JObject>>>();
        private readonly object objLocker = new object();
        /// <summary>
        /// Builds and wires the socket without opening it, so Connect must succeed before any
        /// subscription or send.
        /// </summary>
        public WebSocketClient(string url, string origin, string useragent = "", Func<HttpsConnectionAdapterOptions> usehttps = null)
        {
            Init(url, origin, useragent, usehttps);
        }
        private void Init(string url, string origin, string useragent, Func<HttpsConnectionAdapterOptions> usehttps)
        {
            logger.Log(LogLevel.Info, "Entered Method");
            logger.Log(LogLevel.Info, string.Format("url = {0}", url ?? string.Empty));
            HttpsConnectionAdapterOptions httpsoptions = null;

            if (usehttps != null)
            {
                httpsoptions = usehttps();
            }

            // The socket starts with no SSL protocols enabled. Protocols and the certificate are
            // set below only when options with a certificate are supplied, so options without a
            // certificate are ignored entirely.
            webSocket = new WebSocket(url, string.Empty, null, null, useragent, origin, WebSocketVersion.None, null, SslProtocols.None);

            if (httpsoptions != null && httpsoptions.ServerCertificate != null)
            {
                webSocket.Security.EnabledSslProtocols = httpsoptions.SslProtocols;
                webSocket.Security.Certificates = new X509CertificateCollection();
                webSocket.Security.Certificates.Add(httpsoptions.ServerCertificate);
            }

            webSocket.Opened += OnOpen;
            webSocket.Closed += OnClientDisconnected;
            webSocket.MessageReceived += OnMessageReceiveEvent;
            webSocket.Error += OnErrorEvent;
            logger.Log(LogLevel.Info, "Exited Method");
        }


        /// <summary>
        /// Runs on a thread-pool task, so every exception is logged and swallowed here: the sender
        /// never sees a failure and no handler is called for a bad frame. An empty frame,
        /// unparsable JSON or a missing event name each end in a logged exception.
        /// </summary>
        private void HandleMessage(string message)
        {
            try
            {
                logger.Log(LogLevel.Info, "Entered Method");

                if (string.IsNullOrEmpty(message))
                {
                    throw new Exception("Empty message received from server");
                }

                WebsocketMessage result = null;

                try
                {
                    result = JsonConvert.DeserializeObject<WebsocketMessage>(message);

                    if (result == null || string.IsNullOrEmpty(result.EventName))
                    {
                        throw new Exception("EventName is missing");
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                    // The parse error is logged first and then replaced by a generic message, so
                    // the outer log shows both.
                    throw new Exception("Message format is not correct, please contact administrator");
                }

                // Lower-casing matches the keys Subscribe stores: a frame named TestEvent reaches
                // a handler registered as testEvent, because both become testevent.
                var eventname = result.EventName.ToLower();
                Action<Result<JObject>> action = null;

                subscriptions.TryGetValue(eventname, out action);

                if (action == null)
                {
                    logger.Log(LogLevel.Warning, string.Format("Event name : {0} is not subscribed ignoring event", eventname));
                    return;
                }
                else
                {
                    // Data holds JSON text, possibly double-encoded. Text {"a":1} parses straight
                    // to a JObject, while text "{\"a\":1}" first yields the string {"a":1}, which
                    // is parsed again. A payload that is not an object, such as an array, fails
                    // the cast, so the exception is logged and the handler is not called.
                    var objectresult = JsonConvert.DeserializeObject(result.Data);
                    JObject response = null;
                    if (objectresult.GetType() == typeof(string))
                    {
                        response = (JObject)JsonConvert.DeserializeObject(objectresult.ToString());
                    }
                    else
                    {
                        response = (JObject)objectresult;
                    }

                    if (response != null)
                    {
                        // The sender's ClientGuid from the envelope is written into the payload
                        // handed to the handler, overwriting any field of that name.
                        response["ClientGuid"] = result.ClientGuid;
                    }

                    action(new Result<JObject>() { Data = response });
                }

            }
            catch (Exception exception)
            {
                logger.LogException(exception);
            }

            logger.Log(LogLevel.Info, "Exited Method");
        }
        //Received a message from the opponent websocket.
        private void OnMessageReceiveEvent(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                logger.Log(LogLevel.Info, "Entered Method");

                var message = e != null ? e.Message : string.Empty;
                // Handing the frame to a new task returns control to the socket at once, so frames
                // can be handled concurrently and handlers may see them out of arrival order.
                Task.Factory.StartNew(() => HandleMessage(message));
            }
            catch (Exception exception)
            {
                logger.LogException(exception);
            }

            logger.Log(LogLevel.Info, "Exited Method");
        }

        private void OnClientDisconnected(object sender, EventArgs e)
        {
            try
            {
                logger.Log(LogLevel.Info, "Entered Method");
                // Only ClosedEventArgs produce a callback, carrying the code and reason. Any other
                // argument type closes without notifying.
                var wse = e as ClosedEventArgs;

                if (wse != null && OnDisConnected != null)
                {
                    OnDisConnected(new Result<CloseReason>()
                    {
                        Data = new CloseReason()
                        {
                            Code = wse.Code,
                            Reason = wse.Reason
                        }
                    }
                    );

                }
            }
            catch (Exception ex)
            {
                logger.LogException(ex);

                if (OnDisConnected != null)
                {
                    // Any exception in the try, including one thrown by the OnDisConnected handler
                    // itself, is reported through the same callback as an error result.
                    OnDisConnected(new Result<CloseReason>(ex));
                }
            }

            logger.Log(LogLevel.Info, "Exited Method");
        }
        private void OnErrorEvent(object sender, SuperSocket.ClientEngine.ErrorEventArgs errorEventArgs)
        {
            logger.Log(LogLevel.Info, "Entered Method");
            // A null argument is replaced by a generic exception, so OnError, when set, receives a
            // Result carrying an error.
            var error = errorEventArgs == null ? new Exception("Some Error has occurred") : errorEventArgs.Exception;

            if (OnError != null)
            {
                OnError(new Result(error));
            }
            logger.Log(LogLevel.Info, "Exited Method");
        }
        private void OnOpen(object sender, EventArgs e)
        {
            logger.Log(LogLevel.Info, "Entered Method");

            if (OnConnected != null)
            {
                // An empty Result marks success, and the sample's OnConnected relies on this to
                // release its wait.
                OnConnected(new Result());
            }

            logger.Log(LogLevel.Info, "Exited Method");
        }

        public Result Subscribe(string eventname, Action<Result<JObject>> action)
        {
            try
            {
                logger.Log(LogLevel.Info, "Entered Method");
                logger.Log(LogLevel.Info, string.Format("eventname = {0}", eventname ?? string.Empty));

                if (string.IsNullOrEmpty(eventname))
                {
                    throw new Exception("EventName is missing");
                }

                // Subscribing needs an open socket because the request goes to the server
                // immediately; otherwise a failed Result with "Connection is closed" is returned
                // and nothing is recorded.
                if (webSocket == null || webSocket.State != WebSocketState.Open)
                {
                    throw new Exception("Connection is closed");
                }

                eventname = eventname.ToLower();

                // A second Subscribe for the same name replaces the stored handler and sends the
                // request again. The handler is stored before sending, so it stays registered even
                // if the send throws and an error Result is returned.
                subscriptions.AddOrUpdate(eventname, action, (key, updateaction) =>
                {
                    return action;
                });

                webSocket.Send(
                    JsonConvert.SerializeObject(
                    new WebsocketMessage()
                    {
                        EventName = "0x12c",
                        Data = JsonConvert.SerializeObject(
                        new SubscriptionMessage()
                        {
                            Event = eventname
                        }
                        )
                    }
                    )
                    );
                logger.Log(LogLevel.Info, "Exited Method");
                return new Result();
            }
            catch (Exception exception)
            {
                logger.LogException(exception);
                logger.Log(LogLevel.Info, "Exited Method");
                return new Result(exception);
            }
        }
        public Result UnSubscribe(string eventname)
        {

            try
            {
                logger.Log(LogLevel.Info, "Entered Method");
                logger.Log(LogLevel.Info, string.Format("eventname = {0}", eventname ?? string.Empty));

                if (string.IsNullOrEmpty(eventname))
                {
                    throw new Exception("EventName is missing");
                }

                if (webSocket == null || webSocket.State != WebSocketState.Open)
                {
                    throw new Exception("Connection is closed");
                }

                eventname = eventname.ToLower();

                Action<Result<JObject>> action = null;

                // The unsubscribe request is sent only when a handler was actually removed, so
                // dropping an unknown name returns success without contacting the server.
                if (subscriptions.TryRemove(eventname, out action))
                {
                    webSocket.Send(
                       JsonConvert.SerializeObject(
                       new WebsocketMessage()
                       {
                           EventName = "0x12d",
                           Data = JsonConvert.SerializeObject(
                           new SubscriptionMessage()
                           {
                               Event = eventname
                           }
                           )
                       }
                       )
                       );
                }

                logger.Log(LogLevel.Info, "Exited Method");
                return new Result();
            }
            catch (Exception exception)
            {
                logger.LogException(exception);
                logger.Log(LogLevel.Info, "Exited Method");
                return new Result(exception);
            }
        }

        public Result Send<T>(string eventname, T data)
        {
            try
            {
                logger.Log(LogLevel.Info, "Entered Method");
                logger.Log(LogLevel.Info, string.Format("eventname = {0}", eventname ?? string.Empty));

                if (string.IsNullOrEmpty(eventname))
                {
                    throw new Exception("EventName is missing");
                }

                if (webSocket == null || webSocket.State != WebSocketState.Open)
                {
                    throw new Exception("Connection is closed");
                }

                // Data is serialized on its own and then serialized again inside the envelope, so
                // it travels as a JSON string; for example, Send("x", 5) puts the text 5 in Data.
                var msg = new WebsocketMessage()
                {
                    EventName = eventname.ToLower(),
                    Data = JsonConvert.SerializeObject(data)
                };
                webSocket.Send(JsonConvert.SerializeObject(msg));
                logger.Log(LogLevel.Info, "Exited Method");
                return new Result();
            }
            catch (Exception exception)
            {
                logger.Log(LogLevel.Info, "Exited Method");
                logger.LogException(exception);
                return new Result(exception);
            }
        }

        /// <summary>
        /// Opening starts only when the socket is not already open. The Result returned here is
        /// always a success and does not reflect the handshake outcome, which reaches the caller
        /// through OnConnected or OnError.
        /// </summary>
        public Result Connect()
        {
            logger.Log(LogLevel.Info, "Entered Method");
            if (webSocket != null && webSocket.State != WebSocketState.Open)
            {
                webSocket.Open();
            }

            logger.Log(LogLevel.Info, "Exited Method");
            return new Result();
        }

        /// <summary>
        /// Handlers are cleared only when the socket is open, and no unsubscribe requests are sent,
        /// so after a later Connect each event must be subscribed again.
        /// </summary>
        public Result DisConnect()
        {
            logger.Log(LogLevel.Info, "Entered Method");
            if (webSocket != null && webSocket.State == WebSocketState.Open)
            {
                subscriptions.Clear();
                webSocket.Close();
            }

            logger.Log(LogLevel.Info, "Exited Method");
            return new Result();
        }


        /// <summary>
        /// Disposes the socket only; the event handlers and the subscription map are left as they
        /// are.
        /// </summary>
        public void Dispose()
        {
            if (webSocket != null)
            {
                webSocket.Dispose();
            }
        }
    }
}
