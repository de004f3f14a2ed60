/*
 * Tests sharing the stub server fixture cover the cached line list, turning a chosen line into
 * both v2ray configs, saved mode settings, encryption and the phone number rule. Before each test,
 * the constructor points the address list at the live stub alone and runs the start-up request,
 * which saves the fetched config encrypted. The tests share static state in AccelTools and files
 * beside the executable, so they depend on the assembly's setting that turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZXAccel;
using ZXAccel.http;
using ZXAccel.proxy;
using UiConfig = GarbeRio.ui.MyConfig;

namespace GarbeRio.Tests
{
    /// <summary>
    /// Picking a line and a mode, and the v2ray config that connect builds from them.
    /// </summary>
    [Collection("stub")]
    public class ConnectTests
    {
        private readonly StubFixture stub;

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs before each one.
        /// </summary>
        public ConnectTests(StubFixture stub)
        {
            this.stub = stub;
            // Leaves out the dead port the fixture adds, so requests reach the stub on the first
            // address.
            stub.PointAt(stub.Port);
            Client.StartUp();
        }

        [Fact]
        public void LineList_IsCachedEncrypted_AndParsesAsTheLineWindowShowsIt()
        {
            // Result is read as soon as Call returns, so the callback must already have run by
            // then.
            Recorder lines = Client.Call("line_list");

            UiConfig.SaveLineToTxt(lines.Result);
            // The raw file is read so the checks below can show that neither the line names nor
            // the key names are stored as plain text.
            string file = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "user_vmess.txt");
            JArray jsonArray = JArray.Parse(UiConfig.ReadLineFromTxt());

            Assert.DoesNotContain("香港", file);
            Assert.DoesNotContain("ip_list", file);
            // Trim drops any line ending written after the encrypted text.
            Assert.Equal(lines.Result, AccelTools.DecryptResult(file.Trim()));
            JObject ipInfo = jsonArray[0].Value<JObject>().Value<JArray>("ip_list")[0].Value<JObject>();
            Assert.Equal("127.0.0.1", ipInfo.Value<string>("ip"));
            Assert.Equal("10086", ipInfo.Value<string>("port"));
            Assert.Equal("香港 01", jsonArray[0].Value<string>("title"));

            // A new start, offline, where the user may only read the file: root's right to
            // override file modes would hide a request to write, so this thread gives it up
            // (bit 1 of its effective set) and keeps the right to enter any folder and read.
            typeof(UiConfig).GetField("CONFIG_LINE_SOURCE", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
            // Makes the file read-only for everyone, so the read below only passes if
            // ReadLineFromTxt needs no write access.
            File.SetUnixFileMode(AppDomain.CurrentDomain.BaseDirectory + "user_vmess.txt", UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            int[] header = { 0x20080522, 0 };
            // The version 3 data is two groups of three words. Only the first word is changed.
            uint[] capabilities = new uint[6];
            capget(header, capabilities);
            uint effective = capabilities[0];
            capabilities[0] &= ~2u;
            capset(header, capabilities);
            try
            {
                Assert.Equal(lines.Result, UiConfig.ReadLineFromTxt());
            }
            finally
            {
                // Restored in finally so later tests can write files again even if the assertion
                // fails.
                capabilities[0] = effective;
                capset(header, capabilities);
            }
        }

        /// <summary>
        /// Reads and sets the calling thread's capabilities alone, in the version 3 layout:
        /// the header holds the version and pid 0 (this thread), the first data word the
        /// effective set of capabilities 0-31.
        /// </summary>
        [DllImport("libc")]
        private static extern int capget(int[] header, uint[] data);

        [DllImport("libc")]
        private static extern int capset(int[] header, uint[] data);

        [Fact]
        public void Connect_FormatsTheChosenLineIntoBothTemplates_AndRefusesAnExpiredAccount()
        {
            // A fresh phone number gives a new account, so left_time starts at zero.
            Client.Register(this.stub.Server, Client.NewPhone(), "pw");
            AccelTools.InitUserSetting();
            // As UILine.SelectLine_Click stores the choice.
            AccelTools.MySetting.SelectLine = AccelTools.Encrypt2String(JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "line_id", "2" }, { "line_ip", "localhost" }, { "line_port", "10087" }, { "line_name", "日本 01" }
            }));

            // As UIMain.BeginConnect reads it back.
            Assert.Equal(0L, AccelTools.User?.Value<long>("left_time"));
            Dictionary<string, string> lineData = JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(AccelTools.UserSelectLine()));
            string ip = lineData["line_ip"];
            // "localhost" is a host name, so GetIp has to resolve it. The checks below expect it
            // to resolve to 127.0.0.1.
            Assert.False(AccelTools.IsIp(ip));
            ip = AccelTools.GetIp(ip);
            Assert.True(AccelTools.IsIp(ip));
            string uuid = AccelTools.User.Value<string>("uuid");
            foreach (string template in new[] { V2rayData.PROXY_GLOBAL_CONFIG, V2rayData.PROXY_PART_CONFIG })
            {
                string formatted = string.Format(template, ip, uuid, lineData["line_port"]);
                // As BeginConnect starts the core; v2ray.exe is absent here, so only the start fails.
                Assert.Throws<Win32Exception>(() => V2rayHelper.Start(formatted));
                // The config file is read after Start throws, so Start writes it before it tries
                // to launch the core.
                byte[] written = File.ReadAllBytes(FilesHelper.ResolvePath("v2ray/config.json"));
                // The file must begin directly with the opening brace, with no byte order mark in
                // front.
                Assert.Equal((byte)'{', written[0]);
                JObject config = JObject.Parse(Encoding.UTF8.GetString(written));
                Assert.True(JToken.DeepEquals(JObject.Parse(formatted), config));
                JToken server = config["outbounds"][0]["settings"]["vnext"][0];
                Assert.Equal("127.0.0.1", server.Value<string>("address"));
                Assert.Equal(10087, server.Value<int>("port"));
                Assert.Equal(uuid, server["users"][0].Value<string>("id"));
                // The first inbound is fixed at 5008. The second takes HTTP_PORT and is compared
                // as a string.
                Assert.Equal(5008, config["inbounds"][0].Value<int>("port"));
                Assert.Equal(V2rayData.HTTP_PORT, config["inbounds"][1].Value<string>("port"));
            }
            // The port 1 is only there to fill the placeholder. The global template routes
            // everything, so it has no rules, while the partial one names geoip:cn.
            Assert.Empty(JObject.Parse(string.Format(V2rayData.PROXY_GLOBAL_CONFIG, ip, uuid, 1))["routing"]["rules"]);
            Assert.Contains("geoip:cn", string.Format(V2rayData.PROXY_PART_CONFIG, ip, uuid, 1));
        }

        [Fact]
        public void ModeAndLine_OutliveARestart_ButNotWithoutSettings()
        {
            AccelTools.InitUserSetting();
            AccelTools.MySetting.IsDriver = true;
            AccelTools.MySetting.IsGlobal = true;
            AccelTools.MySetting.SelectLine = "chosen";
            AccelConfig.SaveSettingConfig();

            // A second copy that shuts down before loading settings saves nothing.
            AccelTools.MySetting = null;
            // With no settings loaded, this save must not overwrite the file written above, and
            // IsDriver falls back to false.
            AccelConfig.SaveSettingConfig();
            Assert.False(AccelTools.IsDriver());
            AccelTools.InitUserSetting();

            // Reloading brings back all three values saved before the settings were cleared.
            Assert.True(AccelTools.IsDriver());
            Assert.True(AccelTools.IsGlobal());
            Assert.Equal("chosen", AccelTools.UserSelectLine());
        }

        [Fact]
        public void Encryption_RoundTrips_AndEmptyStaysEmpty()
        {
            string text = "{\"line_name\":\"香港 01\"}";

            string sealedText = AccelTools.Encrypt2String(text);

            // The key name must not appear in the sealed text.
            Assert.DoesNotContain("line_name", sealedText);
            Assert.Equal(text, AccelTools.DecryptResult(sealedText));
            Assert.Equal("", AccelTools.DecryptResult(""));
        }

        [Theory]
        [InlineData("13812345678", true)]
        [InlineData("1381234567", false)]
        [InlineData("12812345678", false)]
        [InlineData(null, false)]
        public void PhoneNumberRule(string phone, bool valid)
        {
            // The invalid cases are one digit short, differ from the valid number only in its
            // second digit, or are null.
            Assert.Equal(valid, AccelTools.IsValidChinesePhoneNumber(phone));
        }
    }
}
