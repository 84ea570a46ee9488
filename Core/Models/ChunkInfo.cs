using System;

namespace Core.Models
{
    /// <summary>
    /// Describes one chunk of a message; Checksum is MessageUtils.GetMd5Hash of the chunk's data.
    /// </summary>
    public class ChunkInfo
    {
        public Guid MessageIdentifier { get; set; }

        public int ChunkNumber { get; set; }

        public int TotalChunks { get; set; }

        public string Checksum { get; set; }
    }
}
