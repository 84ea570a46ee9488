using System;
using System.IO;
using System.Text;
using Core.Models;
using Newtonsoft.Json;

namespace CommunicationLayer
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads until count bytes have arrived or the stream ends; returns the bytes read, 0 at
        /// the end of the stream.
        /// </summary>
        public static int ReadExact(this Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, offset + total, count - total);
                if (read == 0)
                {
                    break;
                }

                total += read;
            }

            return total;
        }

        /// <summary>
        /// Writes one frame: "^", the Int32 length, then the UTF-8 JSON of the attributes.
        /// </summary>
        internal static void WriteFrame(this Stream stream, ModuleInfo info)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info.ToDictionary()));
            byte[] frame = new byte[5 + data.Length];
            frame[0] = (byte)'^';
            BitConverter.GetBytes(data.Length).CopyTo(frame, 1);
            data.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }
    }
}
