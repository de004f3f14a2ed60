using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXAccel.proxy;

namespace ZXAccel.http
{
    /// <summary>
    /// The signed-in user, the user's settings and the helpers every window shares. Only
    /// GetTextDisplayWidth and Delay touch WPF, so the rest also runs where WPF does not.
    /// </summary>
    public static class AccelTools
    {
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

        private const int INTERNET_OPTION_REFRESH = 37;

        private const string INTERNET_SETTINGS_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        /// <summary>
        /// AES-256 key for the client's own files. It only keeps the saved text unreadable at a
        /// glance; it is not meant to stand against someone who has this program.
        /// </summary>
        private static readonly byte[] CRYPT_KEY = SHA256.HashData(Encoding.UTF8.GetBytes("ZXAccel.GarbeRio.Config"));

        private static readonly Regex PHONE_REGEX = new Regex("^1[3-9]\\d{9}$");

        private static readonly Regex IP_REGEX = new Regex("^((25[0-5]|2[0-4]\\d|1\\d\\d|[1-9]?\\d)\\.){3}(25[0-5]|2[0-4]\\d|1\\d\\d|[1-9]?\\d)$");

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// The signed-in user as the server last sent it; null when nobody is signed in.
        /// </summary>
        public static JObject User { get; set; }

        /// <summary>
        /// Null until InitUserSetting runs; the windows skip storing a choice while it is null.
        /// </summary>
        public static UserSetting MySetting { get; set; }

        /// <summary>
        /// Loads the saved user. Null when none is saved or the saved text is not a JSON object,
        /// which the sign-in paths take as "go back to the login window".
        /// </summary>
        public static void SetUser()
        {
            try
            {
                User = JObject.Parse(DecryptResult(AccelConfig.ReadUserConfig()));
            }
            catch (Exception)
            {
                User = null;
            }
        }

        /// <summary>
        /// Falls back to the defaults (browser mode, only foreign traffic, no line) when nothing
        /// usable is saved.
        /// </summary>
        public static void InitUserSetting()
        {
            try
            {
                MySetting = JsonConvert.DeserializeObject<UserSetting>(DecryptResult(AccelConfig.ReadSettingConfig()));
            }
            catch (Exception)
            {
                MySetting = null;
            }
            if (MySetting == null)
            {
                MySetting = new UserSetting();
            }
        }

        public static string UserSelectLine()
        {
            return MySetting?.SelectLine ?? "";
        }

        public static bool IsDriver()
        {
            return MySetting?.IsDriver ?? false;
        }

        public static bool IsGlobal()
        {
            return MySetting?.IsGlobal ?? false;
        }

        /// <summary>
        /// AES-CBC with a fresh IV each time, written in front of the cipher text, so the same text
        /// never gives the same file twice.
        /// </summary>
        public static string Encrypt2String(string text)
        {
            using Aes aes = Aes.Create();
            aes.Key = CRYPT_KEY;
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        /// <summary>
        /// The reverse of Encrypt2String. An empty text gives "", so an absent file reads as
        /// empty; any other text that is not ours throws.
        /// </summary>
        public static string DecryptResult(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            byte[] data = Convert.FromBase64String(text);
            using Aes aes = Aes.Create();
            aes.Key = CRYPT_KEY;
            byte[] iv = data.Take(aes.BlockSize / 8).ToArray();
            byte[] plain = aes.DecryptCbc(data.Skip(iv.Length).ToArray(), iv);
            return Encoding.UTF8.GetString(plain);
        }

        /// <summary>
        /// Mainland mobile numbers: 11 digits, starting 13 to 19.
        /// </summary>
        public static bool IsValidChinesePhoneNumber(string phone)
        {
            return phone != null && PHONE_REGEX.IsMatch(phone);
        }

        public static bool IsIp(string text)
        {
            return text != null && IP_REGEX.IsMatch(text);
        }

        /// <summary>
        /// The first IPv4 address of the host, because the v2ray config takes an address; "" when
        /// the name does not resolve.
        /// </summary>
        public static string GetIp(string host)
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address?.ToString() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Measured in the label's own font, so the notice scrolls only when it does not fit.
        /// </summary>
        public static double GetTextDisplayWidth(Label label)
        {
            FormattedText formattedText = new FormattedText(
                Convert.ToString(label.Content) ?? "",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                label.FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(label).PixelsPerDip);
            return formattedText.WidthIncludingTrailingWhitespace;
        }

        /// <summary>
        /// Waits without blocking the dispatcher, so the window keeps repainting (the connect
        /// button shows its connecting image) while the proxy starts or stops.
        /// </summary>
        public static void Delay(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(state =>
                {
                    ((DispatcherFrame)state).Continue = false;
                    return null;
                }), frame);
                Dispatcher.PushFrame(frame);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Points the current user's WinINet proxy at the local HTTP inbound of the v2ray config,
        /// leaving local addresses direct, and tells WinINet to reload it.
        /// </summary>
        public static void UpdateSystemProxy()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(INTERNET_SETTINGS_KEY))
            {
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", "127.0.0.1:" + V2rayData.HTTP_PORT);
                key.SetValue("ProxyOverride", "localhost;127.*;10.*;172.16.*;192.168.*;<local>");
            }
            RefreshSystemProxy();
        }

        public static void CancelSystemProxy()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(INTERNET_SETTINGS_KEY))
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
            }
            RefreshSystemProxy();
        }

        private static void RefreshSystemProxy()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
