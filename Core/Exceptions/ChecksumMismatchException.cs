using System;

namespace Core.Exceptions
{
    /// <summary>
    /// Raised when a chunk's data does not hash to the checksum it was sent with.
    /// </summary>
    public class ChecksumMismatchException<T> : Exception
    {
        public ChecksumMismatchException(T info, string checksum)
            : base(string.Format("Checksum mismatch: computed {0} does not match the checksum of {1}", checksum, Newtonsoft.Json.JsonConvert.SerializeObject(info)))
        {
        }
    }
}
