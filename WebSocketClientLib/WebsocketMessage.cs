namespace WebSocketClientLib
{
    /// <summary>
    /// One message on the socket: Data is the JSON of the payload.
    /// </summary>
    public class WebsocketMessage
    {
        public string EventName { get; set; }

        public string Data { get; set; }

        public string ClientGuid { get; set; }
    }
}
