/*
 * Tests drive start-up against a stub server: address lookup with fallback, the saved lookup
 * answer, upgrade offers, automatic sign-in and loading the saved user. Each test begins with the
 * stub listing a dead port before the live one. The "stub" collection shares one fixture, and
 * xUnit runs tests in a collection one at a time, so the static client and user state carried
 * between calls are not raced.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.Tests
{
    /// <summary>
    /// The splash: addresses, upgrade check, then automatic sign-in with the saved user.
    /// </summary>
    [Collection("stub")]
    public class StartUpTests
    {
        private readonly StubFixture stub;

        public StartUpTests(StubFixture stub)
        {
            this.stub = stub;
            // The dead port is listed first, so start-up only reaches the live port by falling
            // back past it.
            stub.PointAt(stub.DeadPort, stub.Port);
        }

        [Fact]
        public void GetUrl_FallsBackPastDeadAddress_AndTheSavedAnswerServesUpgrade()
        {
            Recorder geturl = Client.StartUp();

            Assert.Equal("geturl", geturl.Key);
            // The saved config is stored encrypted; decrypting and parsing it shows that the
            // address kept is the live port's, not the dead one.
            JObject saved = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
            Assert.Equal("http://127.0.0.1:" + this.stub.Port + "/api", saved.Value<string>("api"));

            JObject current = JObject.Parse(Client.Call("upgrade").Result);
            Assert.Equal(0, current.Value<int>("up"));
            Recorder older = new Recorder();
            // The same request with "7" in place of the current value must get an offer with up 1,
            // whereas the current value got up 0.
            new GGBHttp("upgrade", GarbeRio.ui.MyConfig.APP_BRAND, GarbeRio.ui.MyConfig.APP_CHANNEL, "7", null, older).HostAsyncRequest();
            JObject offered = JObject.Parse(older.Result);
            Assert.Equal(1, offered.Value<int>("up"));
            Assert.EndsWith(".exe", offered.Value<string>("down_load_url"));
        }

        [Fact]
        public void GetUrl_WithNoAddressThatAnswers_FailsGeturl()
        {
            // Only the dead port is left, so no address answers.
            this.stub.PointAt(this.stub.DeadPort);
            Recorder geturl = new Recorder();

            new GetUrl("17", "258", "8", geturl).HostAsyncRequest(0);

            Assert.Equal("geturl", geturl.Key);
            Assert.NotNull(geturl.Error);
            Assert.Null(geturl.Result);
        }

        [Fact]
        public void AutoLogin_SignsInPhoneAccountWithSavedPassword_AndDeviceGuest()
        {
            Client.StartUp();
            string phone = Client.NewPhone();
            int id = JObject.Parse(Client.Register(this.stub.Server, phone, "pw1").Result).Value<int>("id");

            // As UISplash: the saved user, token blanked, signs in with the saved password.
            AccelTools.SetUser();
            AccelTools.User["token"] = "";
            Client.Keep(Client.Call("login", new Dictionary<string, object>
            {
                ["username"] = AccelTools.User.Value<string>("username"),
                ["password"] = AccelTools.User.Value<string>("password")
            }));
            Assert.Equal(id, AccelTools.User.Value<int>("id"));
            Assert.NotEqual("", AccelTools.User.Value<string>("token"));

            // With no user, login creates a device guest; the second login must return the same
            // guest id.
            AccelTools.User = null;
            Client.Keep(Client.Call("login"));
            int guest = AccelTools.User.Value<int>("id");
            Assert.Equal("临时用户", AccelTools.User.Value<string>("username"));
            Assert.Equal("", AccelTools.User.Value<string>("password"));
            Client.Keep(Client.Call("login"));
            Assert.Equal(guest, AccelTools.User.Value<int>("id"));
        }

        [Fact]
        public void SetUser_IsNullWithoutSavedUserOrForNonObject()
        {
            AccelConfig.ClearUserConfig();
            AccelTools.SetUser();
            Assert.Null(AccelTools.User);

            // A saved value that decrypts to a JSON array, not an object, must also leave User
            // null.
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String("[1]"));
            AccelTools.SetUser();
            Assert.Null(AccelTools.User);
        }
    }
}
