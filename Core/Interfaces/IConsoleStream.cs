/*
 * Wraps the standard input and error streams and the byte helpers that ConsoleStream uses, so
 * another implementation can stand in for them.
 */
using System.IO;

namespace Core.Interfaces
{
    public interface IConsoleStream
    {
        Stream OpenStandardInput();

        Stream OpenStandardError();

        int ReadExact(Stream stream, byte[] buffer, int offset, int count);

        int ByteToInt32(byte[] value, int startIndex);

        string GetUTF8String(byte[] bytes, int index, int count);
    }
}
