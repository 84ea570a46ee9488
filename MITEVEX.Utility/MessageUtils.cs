/*
 * Splits a string into pieces of at most 100,000 characters, pairs each piece with a lowercase hex
 * MD5 checksum, and wraps them as envelopes carrying the event name, a zero-based sequence number
 * and the total piece count. GetEnvelopes calls GetResponseChunks, which calls ChunkData and then
 * GetMd5Hash for each piece.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Logging;

namespace MITEVEX.Utility
{
    [ExcludeFromCodeCoverage]
    public static class MessageUtils
    {
        private static readonly ILogger log = LoggerManager.GetLogger("Utility");   
        public static List<object> GetEnvelopes(string data, string eventName = "")
        {
            // Materialized so that the Count used in every envelope does not re-run the lazy query
            // and hash every piece again.
            var responseChunks = GetResponseChunks(data).ToList();
            log.Log(LogLevel.Info, String.Format("data = {0}, eventName = {1}", data, eventName));
            // Example: 250,000 characters give three envelopes with sequenceNum 0, 1 and 2, each
            // with totalChunkNumber 3.
            return responseChunks.Select((t, i) => new { type = eventName, data = t["data"], sequenceNum = i, totalChunkNumber = responseChunks.Count, checksum = t["checksum"] }).Cast<object>().ToList();
        }

        public static IEnumerable<Dictionary<string, string>> GetResponseChunks(string data)
        {
            var chunkedData = ChunkData(data);
            log.Log(LogLevel.Info, String.Format("data = {0}", data));
            // Lazy: each piece is hashed only when the result is enumerated.
            return chunkedData.Select(dataChunk => new Dictionary<string, string> { { "data", dataChunk }, { "checksum", GetMd5Hash(dataChunk) } });                
        }
        
        public static List<string> ChunkData(string data)
        {
            log.Log(LogLevel.Info, "Entered Method");
            const int chunkSize = 100000;
            var chunkedData = new List<string>();
            // Empty data skips the loop and yields an empty list; null data throws when Length is
            // read.
            for (var i = 0; i < data.Length; i += chunkSize)
            {
                // Example: with 250,000 characters, offsets 0 and 100,000 take full pieces, and
                // offset 200,000 takes the remaining 50,000.
                if (i + chunkSize < data.Length)
                {
                    chunkedData.Add(data.Substring(i, chunkSize));
                }
                else
                {
                    chunkedData.Add(data.Substring(i));
                }
            }
            log.Log(LogLevel.Info, String.Format("data = {0}", data));
            log.Log(LogLevel.Info, "Exited Method");          
            return chunkedData;
        }

        public static string GetMd5Hash(this string chunk)
        {

            log.Log(LogLevel.Info, "Entered Method");
            // The checksum covers the UTF-8 bytes of the piece, so the receiver must hash the same
            // encoding to match.
            var byteArray = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(chunk));    
            var hashValue = new StringBuilder();
            foreach (var aByte in byteArray)
            {
                hashValue.Append(aByte.ToString("x2"));
            }
            log.Log(LogLevel.Info, String.Format("chunk = {0}", chunk));
            log.Log(LogLevel.Info, "Exited Method");
            return hashValue.ToString();
        }    
    }
}
