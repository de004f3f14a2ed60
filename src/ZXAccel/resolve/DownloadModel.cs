using System;
using System.Net;

namespace ZXAccel.resolve
{
    /// <summary>
    /// State handed through an asynchronous download: where the file goes, whom to tell of the
    /// progress (total bytes, percent), and the request whose response is read.
    /// </summary>
    public class DownloadModel
    {
        public string FileName { get; set; }

        public Action<int, int> DownAction { get; set; }

        public HttpWebRequest Req { get; set; }
    }
}
