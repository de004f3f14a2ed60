using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZXAccel.http
{
    /// <summary>
    /// One request to the service's API. It runs on the calling thread and calls back there
    /// before HostAsyncRequest returns, because some windows send it from the UI thread and touch
    /// their controls in the callback.
    /// </summary>
    public class GGBHttp
    {
        /// <summary>
        /// One client for every request, so connections to the server are reused.
        /// </summary>
        private static readonly HttpClient CLIENT = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly string key;
        private readonly string brand;
        private readonly string channel;
        private readonly string version;
        private readonly Dictionary<string, object> reqParams;
        private readonly ICallBack callBack;

        public GGBHttp(string key, string brand, string channel, string version, Dictionary<string, object> reqParams, ICallBack callBack)
        {
            this.key = key;
            this.brand = brand;
            this.channel = channel;
            this.version = version;
            this.reqParams = reqParams;
            this.callBack = callBack;
        }

        /// <summary>
        /// POSTs to {api}/{key}, where api comes from the saved address answer. The callback runs
        /// outside the try, so an exception thrown by the window's own Success is not reported to
        /// it as a failure of the request.
        /// </summary>
        public void HostAsyncRequest()
        {
            string data;
            try
            {
                JObject config = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                JObject body = new JObject
                {
                    ["brand"] = this.brand,
                    ["channel"] = this.channel,
                    ["version"] = this.version,
                    ["device"] = DeviceInfo.GetComputerUUID(),
                    ["token"] = AccelTools.User?.Value<string>("token") ?? ""
                };
                if (this.reqParams != null)
                {
                    foreach (KeyValuePair<string, object> pair in this.reqParams)
                    {
                        body[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
                    }
                }
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, config.Value<string>("api").TrimEnd('/') + "/" + this.key)
                {
                    Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
                };
                data = Send(request);
            }
            catch (Exception e)
            {
                this.callBack.Failure(this.key, e.Message);
                return;
            }
            this.callBack.Success(this.key, data);
        }

        /// <summary>
        /// Sends synchronously and unwraps the {"code", "msg", "data"} answer: the data as JSON
        /// text for code 0, otherwise an exception carrying the server's msg.
        /// </summary>
        internal static string Send(HttpRequestMessage request)
        {
            using HttpResponseMessage response = CLIENT.Send(request);
            response.EnsureSuccessStatusCode();
            using StreamReader reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8);
            JObject answer = JObject.Parse(reader.ReadToEnd());
            if (answer.Value<int>("code") != 0)
            {
                throw new InvalidOperationException(answer.Value<string>("msg"));
            }
            return answer["data"]?.ToString(Formatting.None) ?? "";
        }
    }
}
