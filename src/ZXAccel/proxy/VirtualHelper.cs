using System.Diagnostics;
using System.IO;

namespace ZXAccel.proxy
{
    /// <summary>
    /// Runs vl_eth.exe, which brings up the virtual adapter and sends its traffic to the local
    /// SOCKS inbound. It is taken from the current directory, the same path UIMain registers
    /// with the firewall.
    /// </summary>
    public static class VirtualHelper
    {
        private static Process virtualProcess;

        /// <summary>
        /// extraArgs is appended to vl_eth.exe's command line as it is; null adds nothing.
        /// </summary>
        public static void Start(int socksPort, string extraArgs)
        {
            Stop();
            string arguments = "-socks 127.0.0.1:" + socksPort + (string.IsNullOrEmpty(extraArgs) ? "" : " " + extraArgs);
            virtualProcess = Process.Start(new ProcessStartInfo(Path.Combine(Directory.GetCurrentDirectory(), "vl_eth.exe"), arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        public static void Stop()
        {
            ProcessTools.Kill(virtualProcess);
            virtualProcess = null;
        }
    }
}
