using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MITEVEX.Utility;
using Core.Interfaces;
using Core.Models;
using Logging;
using Newtonsoft.Json;
using Core.Exceptions;

namespace Core.Engine
{
    /// <summary>
    /// ChunkDataHandler does the conversion between chunked data and original message
    /// File Structure in tmp directory
    /// 
    /// tmp/msgidguid/[chunknumber].pkt => Actual contents of chunk
    /// msgidguid/firstpkt => Contains contents of first packet with module information
    /// </summary>
    public class ChunkDataHandler : IChunkDataHandler
    {
        // Default chunk directory
        private readonly string chunkDir = Path.Combine(Path.GetTempPath(), "ChunkData");
        private readonly ILogger logger = LoggerManager.GetLogger("ChunkDataHandler");
        /// <summary>
        /// Maps each message identifier string to its own lock object. Entries are added in
        /// AggregateChunk and removed in ClearData.
        /// </summary>
        private readonly Dictionary<string, object> objlocker = new Dictionary<string, object>();
        private readonly object objidentifierlocker = new object();

        /// <summary>
        /// Constructor for ChunkDataHandler
        /// </summary>
        public ChunkDataHandler()
        {
            if (!Directory.Exists(chunkDir))
            {
                Directory.CreateDirectory(chunkDir);
            }
        }

        /// <summary>
        /// Clear Chunked data folder for corresponding message Identifier
        /// </summary>
        /// <param name="messageid">Message Identifier</param>
        private void ClearData(string messageid)
        {
            try
            {
                string path = Path.Combine(chunkDir, messageid);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }

                // The table of locks is only read or changed under objidentifierlocker.
                lock (objidentifierlocker)
                {
                    if (objlocker.ContainsKey(messageid))
                    {
                        objlocker.Remove(messageid);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }

        /// <summary>
        /// Aggregate chunks and send the actual data
        /// </summary>
        /// <param name="info">information containing chunked data</param>
        /// <param name="senddata">Return the aggregated Data</param>
        /// <param name="senderror">Return if any error occured during processing</param>
        public void AggregateChunk(ModuleInfo info, Action<ModuleInfo> senddata, Action<Exception> senderror)
        {
            try
            {
                // info should not be null
                if (info == null)
                {
                    throw new Exception("No info object defined");
                }

                // If it is chunked data then process only then merge all chunks and send data if it is not chunked data then initinfo will be null
                string strchunkinfo = info.Attributes.Get("ChunkInfo");
                // When the ChunkInfo attribute is absent, chunkinfo stays null and the message is
                // passed straight through unchanged.
                ChunkInfo chunkinfo = strchunkinfo == null ? null : JsonConvert.DeserializeObject<ChunkInfo>(strchunkinfo);

                // if data is not null then only we need to process chunk data, other wise no need to process it
                string strdata = info.GetData();

                // It is chunk data then no need to hold the data until we get complete set of files
                if (chunkinfo != null && chunkinfo.TotalChunks > 1)
                {
                    // message identifier should be defined
                    if (chunkinfo.MessageIdentifier == Guid.Empty)
                    {
                        throw new Exception("Undefined MessageIdentifier is not permissible");
                    }

                    string msgidguid = chunkinfo.MessageIdentifier.ToString();
                    string chunkpath = Path.Combine(chunkDir, msgidguid);
                    // Each chunk carries the hash of its own data only. A mismatch discards every
                    // chunk already stored for this message, not just this one.
                    string crcchecksum = strdata.GetMd5Hash();

                    // string.Equals is ordinal and case-sensitive, so both hashes must use the
                    // same hex casing.
                    if (crcchecksum == null || chunkinfo.Checksum == null || !crcchecksum.Equals(chunkinfo.Checksum))
                    {
                        ClearData(msgidguid);
                        throw new ChecksumMismatchException<ChunkInfo>(chunkinfo, crcchecksum);
                    }

                    // If the directory doesn't exist then create it
                    if (!Directory.Exists(chunkpath))
                    {
                        Directory.CreateDirectory(chunkpath);
                    }

                    // The per-message lock is fetched under the table lock, so all chunks of one
                    // message share one lock while different messages proceed in parallel.
                    object msglocker;
                    lock (objidentifierlocker)
                    {
                        if (!objlocker.ContainsKey(msgidguid))
                        {
                            objlocker.Add(msgidguid, new object());
                        }

                        msglocker = objlocker[msgidguid];
                    }

                    lock (msglocker)
                    {
                        string chunkpktpath = Path.Combine(chunkpath, chunkinfo.ChunkNumber.ToString());

                        // If already packet is present then we are not overwriting it, we just send ignore as it is duplicate
                        if (!File.Exists(chunkpktpath))
                        {
                            File.WriteAllText(chunkpktpath, strdata, Encoding.UTF8);
                            string firstpktpath = Path.Combine(chunkpath, "firstpkt");

                            // Once firstpkt exists, this listing counts it too, so the file count
                            // is chunks plus one.
                            string[] datafiles = Directory.GetFiles(chunkpath);

                            // if directory contains only the current chunk then create firstpkt file using moduleinfo, we don't overwrite this
                            if (datafiles.Length == 1)
                            {
                                string strfirstpkt = JsonConvert.SerializeObject(info.ToDictionary());
                                File.WriteAllText(firstpktpath, strfirstpkt, Encoding.UTF8);
                            }

                            // firstpkt is read back for every new chunk so that each chunk is
                            // compared against the first arrival.
                            ModuleInfo firstpktinfo = ModuleInfo.Clone(JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(firstpktpath, Encoding.UTF8)));

                            // ModuleInfo of all requests should be same, we should not allow to call two different logic by using same message identifier
                            if (info.Attributes.Get("ModuleName") != firstpktinfo.Attributes.Get("ModuleName") ||
                                info.Attributes.Get("ActionName") != firstpktinfo.Attributes.Get("ActionName") ||
                                info.Attributes.Get("Callback") != firstpktinfo.Attributes.Get("Callback"))
                            {
                                // clear all the data and throw exception
                                ClearData(msgidguid);
                                throw new ChunkPropertyMismatchException(info, firstpktinfo);
                            }

                            // proceed only if total packets are available
                            if (datafiles.Length == chunkinfo.TotalChunks + 1)
                            {
                                // Get only if it is number, after that order it by number
                                var orderedfiles = datafiles.Where(file =>
                                {
                                    int filenumber;
                                    return int.TryParse(Path.GetFileNameWithoutExtension(file), out filenumber);
                                }).OrderBy(file => int.Parse(Path.GetFileNameWithoutExtension(file)));

                                StringBuilder sb = new StringBuilder();

                                // Concatenate all the data
                                foreach (var file in orderedfiles)
                                {
                                    sb.Append(File.ReadAllText(file, Encoding.UTF8));
                                }

                                // If data length is not zero then we have to send it
                                if (sb.Length > 0)
                                {
                                    // The result carries the first-arrived chunk's attributes,
                                    // including its ChunkInfo.
                                    firstpktinfo.SetData(sb.ToString());
                                    senddata.SendIfNotNull(firstpktinfo);
                                }

                                // we can safely clear the data
                                ClearData(msgidguid);
                            }
                        }
                    }
                }
                else
                {
                    // If not chunked then send the data
                    if (senddata != null)
                    {
                        senddata.SendIfNotNull(info);
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure lands here, including exceptions thrown by the senddata callback
                // itself.
                senderror.SendIfNotNull(e);
            }
        }
    }
}
