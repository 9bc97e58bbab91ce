/*
 * Ends the processes that own a local TCP port. GetTcpPorts runs netstat, waits for it to finish,
 * and parses each TCP row into a port and PID record. KillByPort filters those records by local
 * port and kills each matching process. Nothing is cached, so every call runs netstat again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AuraWallpaper.Helpers
{
    /// <summary>
    /// Finds the owners of local TCP ports from "netstat -ano" and ends them.
    /// </summary>
    public class ProcManager
    {
        /// <summary>
        /// Ends every other process holding the local port; this process is never ended.
        /// </summary>
        public void KillByPort(int port)
        {
            // Distinct stops a PID from being killed twice when it holds several rows on the same
            // port, such as a listening row and an established row.
            foreach (int pid in GetTcpPorts().Where(x => x.Port == port).Select(x => x.PID).Distinct())
            {
                // netstat shows PID 0 on rows that no process owns, such as TIME_WAIT.
                if (pid == 0 || pid == Environment.ProcessId)
                    continue;
                try
                {
                    // A failure, such as a process that has already exited or access being denied,
                    // is logged and the loop moves on to the next PID.
                    Process.GetProcessById(pid).Kill();
                    GlobalFunction.Logger.Info("[ProcManager][KillByPort] Port {0}: process {1} ended.", port, pid);
                }
                catch (Exception ex)
                {
                    GlobalFunction.Logger.Error("[ProcManager][KillByPort] Port {0}: process {1} Fail Ex: {2}", port, pid, ex.Message);
                }
            }
        }

        /// <summary>
        /// One record per TCP row: "TCP  127.0.0.1:2000  0.0.0.0:0  LISTENING  1234", PID last.
        /// </summary>
        private List<PRC> GetTcpPorts()
        {
            List<PRC> ports = new List<PRC>();
            ProcessStartInfo startInfo = new ProcessStartInfo("netstat.exe", "-a -n -o -p TCP")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process netstat = Process.Start(startInfo))
            {
                // The output is read to the end before WaitForExit, so a full output pipe cannot
                // block netstat forever.
                string[] lines = netstat.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                netstat.WaitForExit();
                foreach (string line in lines)
                {
                    string[] columns = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // This skips the header and title lines, whose first column is not "TCP".
                    if (columns.Length < 4 || !columns[0].Equals("TCP", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string localAddress = columns[1];
                    if (int.TryParse(localAddress.Substring(localAddress.LastIndexOf(':') + 1), out int localPort)
                        && int.TryParse(columns[columns.Length - 1], out int pid))
                    {
                        ports.Add(new PRC { PID = pid, Port = localPort, Protocol = columns[0] });
                    }
                }
            }
            return ports;
        }
    }
}
