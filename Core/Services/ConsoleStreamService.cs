namespace Core.Services
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    using CommunicationLayer;

    using Core.Interfaces;

    /// <summary>
    /// The console stream service.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ConsoleStreamService : IConsoleStream
    {
        /// <summary>
        /// The open standard input.
        /// </summary>
        /// <returns>
        /// The <see cref="Stream"/>.
        /// </returns>
        public Stream OpenStandardInput()
        {
            // The raw byte stream of this process's stdin, without Console.In text decoding, which
            // the binary frames need.
            return Console.OpenStandardInput();
        }

        /// <summary>
        /// The open standard error.
        /// </summary>
        /// <returns>
        /// The <see cref="Stream"/>.
        /// </returns>
        public Stream OpenStandardError()
        {
            // The raw byte stream of this process's stderr.
            return Console.OpenStandardError();
        }

        /// <summary>
        /// The read <see cref="stream"/> till <see cref="count"/> .
        /// </summary>
        /// <param name="stream">
        /// The stream.
        /// </param>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <param name="offset">
        /// The offset.
        /// </param>
        /// <param name="count">
        /// The count.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int ReadExact(Stream stream, byte[] buffer, int offset, int count)
        {
            // Forwards to the same stream extension ProcessService uses, so both ends read frames
            // the same way.
            return stream.ReadExact(buffer, offset, count);
        }

        /// <summary>
        /// Converts byte to integer according to given options.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <param name="startIndex">
        /// The start index.
        /// </param>
        /// <returns>
        /// The <see cref="int"/>.
        /// </returns>
        public int ByteToInt32(byte[] value, int startIndex)
        {
            // Uses machine byte order, e.g. 10 00 00 00 gives 16 on x86 and x64. Throws when fewer
            // than four bytes follow startIndex.
            return BitConverter.ToInt32(value, startIndex);
        }

        /// <summary>
        /// The convert buffer to <see cref="string"/> type.
        /// </summary>
        /// <param name="bytes">
        /// The bytes.
        /// </param>
        /// <param name="index">
        /// The index.
        /// </param>
        /// <param name="count">
        /// The count.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string GetUTF8String(byte[] bytes, int index, int count)
        {
            // Invalid UTF-8 sequences become U+FFFD rather than throwing.
            return System.Text.Encoding.UTF8.GetString(bytes, index, count);
        }
    }
}
