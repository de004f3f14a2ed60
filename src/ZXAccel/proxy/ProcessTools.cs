using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace ZXAccel.proxy
{
    /// <summary>
    /// The process handling that the helpers for v2ray, the adapter, the guard and the firewall
    /// share: all run hidden.
    /// </summary>
    internal static class ProcessTools
    {
        /// <summary>
        /// Runs a Windows tool to the end and gives what it printed, for callers that read its
        /// answer. Console tools print in the OEM code page (GBK on a Chinese Windows), so the
        /// output is decoded with it rather than as UTF-8.
        /// </summary>
        public static string Run(string fileName, string arguments)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using Process process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Ends a process this client started, if it is still running.
        /// </summary>
        public static void Kill(Process process)
        {
            try
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill(true);
                }
            }
            catch (Exception)
            {
            }
            process?.Dispose();
        }
    }
}
