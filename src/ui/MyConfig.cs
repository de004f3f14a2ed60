/*
 * Holds fixed app identifiers that are sent with every request, and caches one encrypted text
 * value stored in user_vmess.txt in the application's base directory. ReadLineFromTxt returns the
 * cached value if there is one. Otherwise it joins all lines of the file, decrypts them with
 * AccelTools.DecryptResult, caches the result and returns it. A missing file or any exception
 * gives "". SaveLineToTxt encrypts with AccelTools.Encrypt2String, caches the plain text and
 * overwrites the file.
 */
using System;
using System.IO;
using System.Text;
using ZXAccel.http;

namespace GarbeRio.ui
{
    public class MyConfig
    {
        public static readonly string APP_BRAND = "17";

        public static readonly string APP_BRAND_NAME = "西柚加速器";

        public static readonly string APP_CHANNEL = "258";

        public static readonly string APP_VERSION_CODE = "8";

        public static readonly string APP_VERSION_NAME = "1.8.1";

        /// <summary>
        /// Decrypted value cache, where empty means not loaded yet. If decryption yields "", the
        /// file is read again on every call.
        /// </summary>
        private static string CONFIG_LINE_SOURCE = "";

        public static string ReadLineFromTxt()
        {
            if (!string.IsNullOrEmpty(CONFIG_LINE_SOURCE))
            {
                return CONFIG_LINE_SOURCE;
            }
            string path = AppDomain.CurrentDomain.BaseDirectory + "user_vmess.txt";
            if (!File.Exists(path))
            {
                return "";
            }
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    using StreamReader streamReader = new StreamReader(stream, Encoding.Default);
                    // Lines are appended without separators, so the single line (plus newline)
                    // that SaveLineToTxt writes reads back as exactly its encrypted text.
                    while (!streamReader.EndOfStream)
                    {
                        string value = streamReader.ReadLine();
                        stringBuilder.Append(value);
                    }
                }

                CONFIG_LINE_SOURCE = AccelTools.DecryptResult(stringBuilder.ToString());
                return CONFIG_LINE_SOURCE;
            }
            catch (Exception)
            {
            }

            return "";
        }

        public static void SaveLineToTxt(string str)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "user_vmess.txt";
            // Encryption runs outside the try, so an exception here reaches the caller and neither
            // the cache nor the file changes.
            string value = AccelTools.Encrypt2String(str);
            try
            {
                // The cache is set before the file is opened, so if the write throws, later reads
                // still return str until the process restarts.
                CONFIG_LINE_SOURCE = str;
                using FileStream stream = new FileStream(path, FileMode.Create);
                using StreamWriter streamWriter = new StreamWriter(stream, Encoding.Default);
                streamWriter.WriteLine(value);
            }
            catch (Exception)
            {
            }
        }
    }
}
