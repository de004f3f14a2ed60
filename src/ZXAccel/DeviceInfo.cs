using System;

namespace ZXAccel
{
    /// <summary>
    /// Identifies this computer to the server, which keys the device guest account on it.
    /// </summary>
    public static class DeviceInfo
    {
        private static readonly string DEVICE_FILE = "config/device.id";

        /// <summary>
        /// A GUID made at first use and kept in a file, so the id stays the same across runs
        /// without reading hardware serials.
        /// </summary>
        public static string GetComputerUUID()
        {
            string path = FilesHelper.ResolvePath(DEVICE_FILE);
            if (FilesHelper.IsExistFile(path))
            {
                string saved = FilesHelper.ReadFromFile(path).Trim();
                if (saved.Length > 0)
                {
                    return saved;
                }
            }
            string uuid = Guid.NewGuid().ToString();
            FilesHelper.WriteToFile(path, uuid);
            return uuid;
        }
    }
}
