using System;
using System.Linq;
using Newtonsoft.Json;
using ZXAccel.http;

namespace ZXAccel
{
    /// <summary>
    /// The client's saved state. Every file lies under the executable's folder. The address
    /// answer and the user are stored as the encrypted text the callers hand in.
    /// </summary>
    public static class AccelConfig
    {
        public static readonly string APP_BRAND = "17";

        /// <summary>
        /// File name of the line cache under temp/.
        /// </summary>
        public static readonly string LINE_TXT_NAME = "line.txt";

        /// <summary>
        /// The server addresses GetUrl tries, one base URL a line. It is a plain setting file, so a
        /// run or a test points the client at another server without a rebuild.
        /// </summary>
        public static readonly string URL_LIST_NAME = "server_urls.txt";

        private static readonly string CONFIG_FILE = "config/accel.cfg";

        private static readonly string USER_FILE = "config/user.cfg";

        private static readonly string SETTING_FILE = "config/setting.cfg";

        /// <summary>
        /// Read at each call rather than once, so a changed list is used by the next start-up
        /// request. Blank lines are skipped and a missing file gives no addresses.
        /// </summary>
        public static string[] ReadUrlList()
        {
            string path = FilesHelper.ResolvePath(URL_LIST_NAME);
            if (!FilesHelper.IsExistFile(path))
            {
                return new string[0];
            }
            return FilesHelper.ReadFromFile(path)
                .Split('\n')
                .Select(line => line.Trim().TrimEnd('/'))
                .Where(line => line.Length > 0)
                .ToArray();
        }

        /// <summary>
        /// Gives "" when nothing is saved, which the callers take as "no address answer yet".
        /// </summary>
        public static string ReadConfig()
        {
            return ReadText(CONFIG_FILE);
        }

        public static void SaveConfig(string config)
        {
            FilesHelper.WriteToFile(FilesHelper.ResolvePath(CONFIG_FILE), config);
        }

        public static string ReadUserConfig()
        {
            return ReadText(USER_FILE);
        }

        public static void SaveUserConfig(string user)
        {
            FilesHelper.WriteToFile(FilesHelper.ResolvePath(USER_FILE), user);
        }

        /// <summary>
        /// Signing out leaves nothing to sign in with automatically at the next start.
        /// </summary>
        public static void ClearUserConfig()
        {
            FilesHelper.WriteToFile(FilesHelper.ResolvePath(USER_FILE), "");
        }

        public static string ReadSettingConfig()
        {
            return ReadText(SETTING_FILE);
        }

        /// <summary>
        /// Does nothing while no settings are loaded, so a second copy that shuts down at once
        /// leaves the running copy's saved settings alone.
        /// </summary>
        public static void SaveSettingConfig()
        {
            if (AccelTools.MySetting == null)
            {
                return;
            }
            string json = JsonConvert.SerializeObject(AccelTools.MySetting);
            FilesHelper.WriteToFile(FilesHelper.ResolvePath(SETTING_FILE), AccelTools.Encrypt2String(json));
        }

        private static string ReadText(string relative)
        {
            string path = FilesHelper.ResolvePath(relative);
            return FilesHelper.IsExistFile(path) ? FilesHelper.ReadFromFile(path).Trim() : "";
        }
    }
}
