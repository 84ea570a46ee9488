/*
 * Finds which process owns a local TCP port. GetProcessIdFromPort first asks the IP Helper API for
 * the IPv4 TCP table with owning process ids, copies each native row into a managed struct and
 * takes the first row whose local port matches and whose PID is nonzero. If that gives -1, whether
 * because nothing matched or because the native path failed, it runs netstat and parses its text
 * output the same way. Both paths log their errors and answer -1, and nothing but the logger is
 * shared between calls.
 */
using Logging;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MITEVEX.Utility
{
    [ExcludeFromCodeCoverage]
    public static class PortUtils
    {
        private static readonly ILogger log = LoggerManager.GetLogger("Utility");

        /// <summary>
        /// Members take the native values in declaration order from 0, so TCP_TABLE_OWNER_PID_ALL
        /// is 5; reordering them changes which table the native call builds.
        /// </summary>
        private enum TCP_TABLE_CLASS : int
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        /// <summary>
        /// Returns a Win32 error code rather than throwing; ipVersion takes an address family, and
        /// dwOutBufLen is both the buffer size passed in and the needed size passed back.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

        /// <summary>
        /// The sequential layout mirrors one native row of 24 bytes: six 4-byte parts, with each
        /// port held in four bytes of which the getters read only the first two.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            public uint localAddr;
            public byte localPort1;
            public byte localPort2;
            public byte localPort3;
            public byte localPort4;
            public uint remoteAddr;
            public byte remotePort1;
            public byte remotePort2;
            public byte remotePort3;
            public byte remotePort4;
            /// <summary>
            /// Zero for rows with no owning process; both lookups skip such rows.
            /// </summary>
            public int owningPid;

            public ushort LocalPort
            {
                get
                {
                    // The port bytes are in network order; swapping them yields the host-order
                    // value on little-endian machines, e.g. bytes 0x1F,0x90 give 8080.
                    return BitConverter.ToUInt16(new byte[2] { localPort2, localPort1 }, 0);
                }
            }

            public ushort RemotePort
            {
                get
                {
                    return BitConverter.ToUInt16(new byte[2] { remotePort2, remotePort1 }, 0);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPTABLE_OWNER_PID
        {
            /// <summary>
            /// Its 4-byte size is also the offset from the table start to the first row.
            /// </summary>
            public uint dwNumEntries;
            /// <summary>
            /// Only the first row is declared; the rest follow in memory and are read by pointer
            /// arithmetic in GetAllTcpConnections.
            /// </summary>
            MIB_TCPROW_OWNER_PID table;
        }

        /// <summary>
        /// Returns -1 when no IPv4 TCP row uses the port locally; the native table is tried first
        /// and netstat is the fallback.
        /// </summary>
        public static int GetProcessIdFromPort(int port)
        {
            log.Log(LogLevel.Trace, "Entered Method");
            int processId = FindProcessWithIpHelper(port);

            if(processId == -1)
            {
                processId = FindProcessWithNetstat(port);
            }
            log.Log(LogLevel.Trace, String.Format("port = {0}", port));
            log.Log(LogLevel.Trace, "Exited Method");
            return processId;
        }

        /// <summary>
        /// Returns managed copies of every IPv4 row, because the native buffer is freed before
        /// returning; any unexpected return code throws.
        /// </summary>
        private static MIB_TCPROW_OWNER_PID[] GetAllTcpConnections()
        {
            log.Log(LogLevel.Trace, "Entered Method");
            MIB_TCPROW_OWNER_PID[] tTable = null;
            const int AF_INET = 2;    // IP_v4
            int buffTableLength = 0;  // The size of the table returned in bytes

            // The first call passes no buffer only to learn the needed size; 122 reports that
            // size, so allocation follows.
            uint ret = GetExtendedTcpTable(IntPtr.Zero, ref buffTableLength, false, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL,0);
            switch (ret)
            {
                case 0:       // no error
                case 122:     // insufficient buffer size
                    // The second call must return 0; any other code, including 122 if the table
                    // grew after sizing, throws and is turned into -1 by FindProcessWithIpHelper.
                    IntPtr tcpTablePtr = Marshal.AllocHGlobal(buffTableLength);
                    try
                    {
                        ret = GetExtendedTcpTable(tcpTablePtr, ref buffTableLength, false, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL,0);
                        if (ret != 0)
                        {
                            var ex1 = new Exception("Bad return on GetExtendedTcpTable: " + ret);
                            log.LogException(ex1);
                            throw ex1;
                        }

                        MIB_TCPTABLE_OWNER_PID tcpRowOwnerPidTable =
                          (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTABLE_OWNER_PID));
                        // Rows begin right after the 4-byte entry count.
                        IntPtr buffTablePtr = (IntPtr)((long)tcpTablePtr + Marshal.SizeOf(tcpRowOwnerPidTable.dwNumEntries));
                        // The array is sized from the native count, so a count of 0 gives an empty
                        // array and the loop does not run.
                        tTable = new MIB_TCPROW_OWNER_PID[tcpRowOwnerPidTable.dwNumEntries];

                        for (int i = 0; i < tcpRowOwnerPidTable.dwNumEntries; i++)
                        {
                            var tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(buffTablePtr, typeof(MIB_TCPROW_OWNER_PID));
                            tTable[i] = tcpRow;
                            // The stride is the managed row size, 24 bytes, so row i is read at
                            // offset 4 + 24 * i, e.g. the third row at 52.
                            buffTablePtr = (IntPtr)((long)buffTablePtr + Marshal.SizeOf(tcpRow));
                        }
                    }
                    finally
                    {
                        // The rows were already copied into tTable by value, so they stay usable
                        // after the buffer is freed.
                        Marshal.FreeHGlobal(tcpTablePtr);
                        log.Log(LogLevel.Trace, "Exited Method");
                    }
                    break;
                default:
                    var ex2 = new Exception("Bad return on GetExtendedTcpTable check: " + ret);
                    log.LogException(ex2);
                    throw ex2;
            }

            return tTable;
        }

        private static int FindProcessWithIpHelper(int port)
        {
            log.Log(LogLevel.Trace, "Entered Method");
            // -1 is the not-found result that sends GetProcessIdFromPort to the netstat fallback.
            int pid = -1;

            try
            {
                var tcpTable = GetAllTcpConnections();
                // The first matching row wins, whether listening or connected; rows of closed
                // connections in time-wait belong to no process and show 0.
                var tcpTableWherePort = tcpTable.Where(row => row.LocalPort == port && row.owningPid != 0);

                if (tcpTableWherePort.Count() > 0)
                {
                    pid = tcpTableWherePort.First().owningPid;
                }

                log.Log(LogLevel.Trace, "Exited Method");
            }
            catch(Exception ex)
            {
                // Any failure, such as a bad return code or iphlpapi.dll not loading, ends here
                // and leaves pid at -1.
                log.LogException("Could not determine process with iphlpapi", ex);
            }

            return pid;
        }

        private static int FindProcessWithNetstat(int port)
        {
            try
            {
                log.Log(LogLevel.Trace, "Entered Method");

                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    ps.FileName = "netstat.exe";
                    // -a lists listening and connected sockets, -n keeps addresses numeric so the
                    // port parses as a number, -o adds the PID column and -p tcp limits output to
                    // TCP.
                    ps.Arguments = "-a -n -o -p tcp";
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.UseShellExecute = false;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;
                    p.StartInfo = ps;

                    p.Start();

                    log.Log(LogLevel.Debug, "netstat.exe process started");

                    StreamReader stdOutput = p.StandardOutput;
                    StreamReader stdError = p.StandardError;
                    // Both streams are read to the end before WaitForExit so a full pipe cannot
                    // block netstat; stdout is drained before stderr.
                    string content = stdOutput.ReadToEnd() + stdError.ReadToEnd();
                    p.WaitForExit();
                    int exitCode = p.ExitCode;

                    // A failed netstat gives -1 without parsing any output.
                    if (exitCode != 0)
                    {
                        log.Log(LogLevel.Trace,String.Format("Could not run netstat status = {0}", exitCode));
                        return -1;
                    }

                    // The rows are split on CRLF, the line ending netstat writes on Windows.
                    string[] rows = Regex.Split(content, "\r\n");
                    foreach (string row in rows)
                    {
                        // Rows start with whitespace, so tokens[0] is empty: [1] protocol, [2]
                        // local address, [5] PID. Lines that fail to parse are skipped.
                        string[] tokens = Regex.Split(row, "\\s+");
                        // Header and blank lines fail this check because their second token is not
                        // TCP.
                        if (tokens.Length > 4 && tokens[1].Equals("TCP"))
                        {
                            try
                            {
                                string localPortDetail = tokens[2];
                                // Only IPv4 "addr:port" splits this way; IPv6 entries have several
                                // colons.
                                string localPortValue = localPortDetail.Split(':')[1];
                                // Convert.ToInt32 throws on text that is not a number; the empty
                                // catch below skips that row.
                                bool isPortValid = Convert.ToInt32(localPortValue) == port;
                                if (isPortValid && Convert.ToInt32(tokens[5]) != 0)
                                {
                                    // As in the native path, the first matching row with a nonzero
                                    // PID wins.
                                    return Convert.ToInt32(tokens[5]);
                                }
                            }
                            catch { }
                        }
                    }
                }

                log.Log(LogLevel.Trace, "Exited Method");

                // Reached when no row matched the port.
                return -1;
            }
            catch (Exception ex)
            {
                log.LogException("Error determining port or process", ex);
            }

            return -1;
        }
    }
}
