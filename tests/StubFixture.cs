using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using GarbeRioStub;
using Xunit;
using ZXAccel;
using ZXAccel.http;
using UiConfig = GarbeRio.ui.MyConfig;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarbeRio.Tests
{
    /// <summary>
    /// Starts the stub server on a free loopback port and points the client's address setting
    /// at it, behind an address where nothing listens, as a run on this machine would.
    /// </summary>
    public class StubFixture : IDisposable
    {
        public StubServer Server { get; }

        public int DeadPort { get; } = FreePort();

        public int Port { get; } = FreePort();

        public StubFixture()
        {
            this.Server = new StubServer(this.Port, Path.Combine(AppContext.BaseDirectory, "stubdata.json"));
            this.Server.Start();
            PointAt(this.DeadPort, this.Port);
        }

        public void PointAt(params int[] ports)
        {
            List<string> lines = new List<string>();
            foreach (int port in ports)
            {
                lines.Add("http://127.0.0.1:" + port);
            }
            File.WriteAllLines(FilesHelper.ResolvePath(AccelConfig.URL_LIST_NAME), lines);
        }

        public void Dispose()
        {
            this.Server.Stop();
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }

    /// <summary>
    /// Stands where a window stands as the request's callback, and keeps what it was told.
    /// </summary>
    public class Recorder : ICallBack
    {
        public string Key;
        public string Result;
        public string Error;

        public void Success(string key, string result)
        {
            this.Key = key;
            this.Result = result;
        }

        public void Failure(string key, string error)
        {
            this.Key = key;
            this.Error = error;
        }
    }

    /// <summary>
    /// The request calls the windows make, with their brand, channel and version.
    /// </summary>
    public static class Client
    {
        public static Recorder Call(string key, Dictionary<string, object> reqParams = null)
        {
            Recorder recorder = new Recorder();
            new GGBHttp(key, UiConfig.APP_BRAND, UiConfig.APP_CHANNEL, UiConfig.APP_VERSION_CODE, reqParams, recorder).HostAsyncRequest();
            return recorder;
        }

        /// <summary>
        /// What every DoneLogin and user_info success does with the answer.
        /// </summary>
        public static void Keep(Recorder recorder)
        {
            Assert.Null(recorder.Error);
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(recorder.Result));
            AccelTools.SetUser();
        }

        public static Recorder StartUp()
        {
            Recorder recorder = new Recorder();
            new GetUrl(UiConfig.APP_BRAND, UiConfig.APP_CHANNEL, UiConfig.APP_VERSION_CODE, recorder).HostAsyncRequest(0);
            if (recorder.Result != null)
            {
                AccelConfig.SaveConfig(AccelTools.Encrypt2String(recorder.Result));
            }
            return recorder;
        }

        /// <summary>
        /// Registers a new phone account the way the register panel does and signs it in.
        /// </summary>
        public static Recorder Register(StubServer server, string phone, string password, string inviteCode = null)
        {
            Call("get_sms", new Dictionary<string, object> { { "username", phone } });
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                { "username", phone },
                { "password", password },
                { "code", server.SmsCodes[phone] }
            };
            if (inviteCode != null)
            {
                dict.Add("invite_code", inviteCode);
            }
            Recorder recorder = Call("register", dict);
            Keep(recorder);
            return recorder;
        }

        private static int phoneSeed = 10000000;

        public static string NewPhone()
        {
            return "139" + (phoneSeed++).ToString();
        }
    }
}
