using System;
using System.Net.Http;

namespace ZXAccel.http
{
    /// <summary>
    /// Asks the server for its addresses (API base, pages, intervals). The addresses to ask come
    /// from the setting file, tried in turn until one answers.
    /// </summary>
    public class GetUrl
    {
        private readonly string brand;
        private readonly string channel;
        private readonly string version;
        private readonly ICallBack callBack;

        public GetUrl(string brand, string channel, string version, ICallBack callBack)
        {
            this.brand = brand;
            this.channel = channel;
            this.version = version;
            this.callBack = callBack;
        }

        /// <summary>
        /// Tries the address at index; any failure moves on to the next one, and only when the
        /// list is exhausted does the caller hear of it.
        /// </summary>
        public void HostAsyncRequest(int index)
        {
            string[] urls = AccelConfig.ReadUrlList();
            if (index >= urls.Length)
            {
                this.callBack.Failure("geturl", "获取服务器地址失败");
                return;
            }
            string data;
            try
            {
                string url = string.Format("{0}/geturl?brand={1}&channel={2}&version={3}", urls[index],
                    Uri.EscapeDataString(this.brand), Uri.EscapeDataString(this.channel), Uri.EscapeDataString(this.version));
                data = GGBHttp.Send(new HttpRequestMessage(HttpMethod.Get, url));
            }
            catch (Exception)
            {
                HostAsyncRequest(index + 1);
                return;
            }
            this.callBack.Success("geturl", data);
        }
    }
}
