/*
 * Shapes a module response as JSON with an error flag, an exception flag, a message and data.
 */
using Newtonsoft.Json;

namespace Core.Models
{
    /// <summary>
    /// The payload of a module response.
    /// </summary>
    public class JSONOutputMessage
    {
        public bool Error { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }

        public bool Exception { get; set; }

        /// <summary>
        /// Builds and serializes the message in one call. ModuleInfo.SetError passes true, the
        /// message, null and true, which gives
        /// {"Error":true,"Message":…,"Data":null,"Exception":true}.
        /// </summary>
        public static string Output(bool error, string message, object data, bool exception)
        {
            return JsonConvert.SerializeObject(new JSONOutputMessage { Error = error, Message = message, Data = data, Exception = exception });
        }
    }
}
