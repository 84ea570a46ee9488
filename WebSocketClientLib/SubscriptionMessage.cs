namespace WebSocketClientLib
{
    /// <summary>
    /// The Data of a subscribe (0x12c) or unsubscribe (0x12d) message.
    /// </summary>
    public class SubscriptionMessage
    {
        public string Event { get; set; }
    }
}
