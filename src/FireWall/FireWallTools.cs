using System;
using System.Diagnostics;
using ZXAccel.proxy;

namespace FireWall
{
    /// <summary>
    /// The firewall's notification setting, which decides whether Windows asks the user when it
    /// blocks a new program.
    /// </summary>
    public static class FireWallTools
    {
        /// <summary>
        /// Reads the InboundUserNotification line of the current profile (入站用户通知 on a Chinese
        /// Windows) and tells whether it is enabled.
        /// </summary>
        public static bool CheckNotificationIsOpen()
        {
            string profile = ProcessTools.Run("netsh", "advfirewall show currentprofile");
            foreach (string line in profile.Split('\n'))
            {
                if (line.Contains("InboundUserNotification") || line.Contains("入站用户通知"))
                {
                    return line.Contains("Enable", StringComparison.OrdinalIgnoreCase) || line.Contains("启用");
                }
            }
            return false;
        }

        public static void OpenFirewallSettings()
        {
            Process.Start(new ProcessStartInfo("control.exe", "firewall.cpl") { UseShellExecute = true });
        }
    }
}
