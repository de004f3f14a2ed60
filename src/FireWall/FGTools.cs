using System;
using System.IO;
using ZXAccel.proxy;

namespace FireWall
{
    /// <summary>
    /// Windows Firewall allow rules for the programs driver mode starts, through netsh.
    /// </summary>
    public static class FGTools
    {
        /// <summary>
        /// Looks for the program's path among all rules, since netsh's field names are
        /// translated on a Chinese Windows while the path is not.
        /// </summary>
        public static bool ExceptionExists(string path)
        {
            string rules = ProcessTools.Run("netsh", "advfirewall firewall show rule name=all verbose");
            return rules.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void AddException(string path)
        {
            ProcessTools.Run("netsh", string.Format("advfirewall firewall add rule name=\"{0}\" dir=in action=allow program=\"{1}\" enable=yes",
                Path.GetFileNameWithoutExtension(path), path));
        }
    }
}
