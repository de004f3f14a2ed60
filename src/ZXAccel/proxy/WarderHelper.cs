namespace ZXAccel.proxy
{
    /// <summary>
    /// The driver-mode guard is a Windows service installed with the virtual adapter (not
    /// shipped here); this starts and stops it with sc.exe.
    /// </summary>
    public static class WarderHelper
    {
        private static readonly string SERVICE_NAME = "vl_warder";

        public static void Start()
        {
            ProcessTools.Run("sc.exe", "start " + SERVICE_NAME);
        }

        public static void Stop()
        {
            ProcessTools.Run("sc.exe", "stop " + SERVICE_NAME);
        }
    }
}
