namespace WebSocketClientLib
{
    /// <summary>
    /// Why the server closed the connection.
    /// </summary>
    public class CloseReason
    {
        public int Code { get; set; }

        public string Reason { get; set; }
    }
}
