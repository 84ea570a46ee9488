/*
 * Declares an event-based socket client contract: connect, disconnect, register or drop a handler
 * per event name, send typed data under an event name, and report open, close and errors through
 * assignable callbacks; a factory builds such clients.
 */
using Core.Models;
using Newtonsoft.Json.Linq;
using System;

namespace WebSocketClientLib
{
    public interface IWebSocketClient : IDisposable
    {
        Result Connect();
        Result DisConnect();
        Result Subscribe(string eventname, Action<Result<JObject>> action);
        Result UnSubscribe(string eventname);
        Result Send<T>(string eventname, T data);

        Action<Result> OnConnected { get; set; }
        Action<Result<CloseReason>> OnDisConnected { get; set; }
        Action<Result> OnError { get; set; }
    }

    public interface IWebsocketFactory
    {
        IWebSocketClient Create(string url, string origin, string useragent, Func<HttpsConnectionAdapterOptions> usehttps);
    }
}
