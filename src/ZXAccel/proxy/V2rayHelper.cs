using System.Diagnostics;

namespace ZXAccel.proxy
{
    /// <summary>
    /// Runs the v2ray core (v2ray.exe beside the executable, not shipped here) on a generated
    /// config.
    /// </summary>
    public static class V2rayHelper
    {
        private static readonly string CONFIG_FILE = "v2ray/config.json";

        private static Process v2rayProcess;

        /// <summary>
        /// Stops a core left from an earlier connect first, since both would want the same local
        /// ports.
        /// </summary>
        public static void Start(string config)
        {
            Stop();
            string configPath = FilesHelper.ResolvePath(CONFIG_FILE);
            FilesHelper.WriteToFile(configPath, config);
            v2rayProcess = Process.Start(new ProcessStartInfo(FilesHelper.ResolvePath("v2ray.exe"), "-config \"" + configPath + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        public static void Stop()
        {
            ProcessTools.Kill(v2rayProcess);
            v2rayProcess = null;
        }
    }
}
