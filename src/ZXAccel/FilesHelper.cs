using System;
using System.IO;
using System.Text;

namespace ZXAccel
{
    /// <summary>
    /// File access for the client's own data. Every path is kept under the executable's folder,
    /// so the data stays with the installed copy whatever the current directory is.
    /// </summary>
    public static class FilesHelper
    {
        public static string ResolvePath(string relative)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relative);
        }

        public static bool IsExistFile(string path)
        {
            return File.Exists(path);
        }

        public static string ReadFromFile(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Creates the folder first, because the data folders do not exist on a fresh install.
        /// Writes no byte-order mark, because the v2ray core's JSON reader refuses one.
        /// </summary>
        public static void WriteToFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }
    }
}
