/*
 * Drives the client's API calls against the stub server shared through the "stub" collection. The
 * tests check either the Recorder a call returns or the signed-in user in AccelTools.User after
 * Client.Keep. Each test uses fresh phone numbers from Client.NewPhone because the stub keeps
 * every account in memory for the whole collection. A Recorder's Result is parsed as JSON, and its
 * Error is compared with the stub's messages.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;
using ZXAccel.http;

namespace GarbeRio.Tests
{
    /// <summary>
    /// Sign-in, registration and the account actions of the main window and its dialogs.
    /// </summary>
    [Collection("stub")]
    public class AccountTests
    {
        private readonly StubFixture stub;

        /// <summary>
        /// xUnit builds a new instance for every test, so this setup runs before each one.
        /// </summary>
        public AccountTests(StubFixture stub)
        {
            this.stub = stub;
            stub.PointAt(stub.Port);
            Client.StartUp();
        }

        [Fact]
        public void Login_WithPhoneAndPassword_AndWrongPasswordFails()
        {
            string phone = Client.NewPhone();
            Client.Register(this.stub.Server, phone, "right");

            Recorder ok = Client.Call("login", new Dictionary<string, object> { { "username", phone }, { "password", "right" } });
            Recorder wrong = Client.Call("login", new Dictionary<string, object> { { "username", phone }, { "password", "wrong" } });

            Assert.Equal(phone, JObject.Parse(ok.Result).Value<string>("username"));
            // The stub gives this same message for an unknown username too.
            Assert.Equal("账号或密码错误", wrong.Error);
        }

        [Fact]
        public void Register_NeedsTheSentCode_AndAnInviteCodeSetsComment()
        {
            string phone = Client.NewPhone();
            Client.Call("get_sms", new Dictionary<string, object> { { "username", phone } });
            Recorder wrong = Client.Call("register", new Dictionary<string, object>
            {
                { "username", phone }, { "password", "pw" }, { "code", "000000" }
            });
            // The stub's codes run from 100000 to 999999, so 000000 never matches. The failed
            // attempt neither creates the account nor uses up the sent code.
            Assert.Equal("验证码错误", wrong.Error);

            JObject first = JObject.Parse(Client.Register(this.stub.Server, phone, "pw").Result);
            Assert.Equal(0, first.Value<int>("comment"));
            // New stub accounts expire at their creation time and left_time is clamped at 0, so an
            // account with no claim shows 0.
            Assert.Equal(0, first.Value<long>("left_time"));

            // Here the invite code is the first account's id, which the stub accepts because it
            // belongs to another account.
            JObject invited = JObject.Parse(Client.Register(this.stub.Server, Client.NewPhone(), "pw", first.Value<string>("id")).Result);
            Assert.Equal(1, invited.Value<int>("comment"));
        }

        [Fact]
        public void ClaimToday_OncePerDay()
        {
            Client.Register(this.stub.Server, Client.NewPhone(), "pw");

            // Both claims must fall on the same local date for the second one to fail. A left_time
            // above 0 also needs a positive claim_minutes in stubdata.json.
            Recorder first = Client.Call("today_retime");
            Client.Keep(Client.Call("user_info"));
            Recorder second = Client.Call("today_retime");

            Assert.Null(first.Error);
            Assert.NotEqual("", AccelTools.User.Value<string>("today_retime"));
            Assert.True(AccelTools.User.Value<long>("left_time") > 0);
            Assert.NotNull(second.Error);
        }

        [Fact]
        public void Bind_TurnsGuestIntoPhoneAccount_KeepingItsId()
        {
            AccelTools.User = null;
            // With no user and no username this is a device login, and the stub answers with that
            // device's guest account.
            Client.Keep(Client.Call("login"));
            int guestId = AccelTools.User.Value<int>("id");
            string phone = Client.NewPhone();
            Client.Call("get_sms", new Dictionary<string, object> { ["username"] = phone });

            Client.Keep(Client.Call("user_bind", new Dictionary<string, object>
            {
                ["username"] = phone,
                ["password"] = "pw",
                ["code"] = this.stub.Server.SmsCodes[phone]
            }));

            // The stub's Bind changes the guest account in place, so the id survives.
            Assert.Equal(guestId, AccelTools.User.Value<int>("id"));
            Assert.Equal(phone, AccelTools.User.Value<string>("username"));
        }

        [Fact]
        public void Invite_TakesAFriendsId_NotOnesOwn_AndOnlyOnce()
        {
            string friendId = JObject.Parse(Client.Register(this.stub.Server, Client.NewPhone(), "pw").Result).Value<string>("id");
            Client.Register(this.stub.Server, Client.NewPhone(), "pw");
            string ownId = AccelTools.User.Value<string>("id");

            // The own id fails the self check. The friend's id succeeds and sets comment to 1, so
            // the repeat fails.
            Recorder own = Client.Call("invite", new Dictionary<string, object> { { "invite_code", ownId } });
            Recorder friend = Client.Call("invite", new Dictionary<string, object> { { "invite_code", friendId } });
            Recorder again = Client.Call("invite", new Dictionary<string, object> { { "invite_code", friendId } });

            Assert.NotNull(own.Error);
            Assert.Null(friend.Error);
            Assert.NotNull(again.Error);
            Client.Keep(Client.Call("user_info"));
            Assert.Equal(1, AccelTools.User.Value<int>("comment"));
        }

        [Fact]
        public void ChangePassword_NeedsTheOldOne()
        {
            string phone = Client.NewPhone();
            Client.Register(this.stub.Server, phone, "old");

            Recorder wrong = Client.Call("change_password", new Dictionary<string, object> { { "password_new", "new" }, { "password_old", "bad" } });
            Recorder right = Client.Call("change_password", new Dictionary<string, object> { { "password_new", "new" }, { "password_old", "old" } });

            Assert.Equal("原密码错误", wrong.Error);
            Assert.Null(right.Error);
            Assert.Null(Client.Call("login", new Dictionary<string, object> { { "username", phone }, { "password", "new" } }).Error);
        }

        [Fact]
        public void UserInfo_WithStaleTokenFails()
        {
            string phone = Client.NewPhone();
            Client.Register(this.stub.Server, phone, "pw");
            string stale = AccelTools.User.Value<string>("token");
            Client.Call("login", new Dictionary<string, object> { { "username", phone }, { "password", "pw" } });

            // Each stub login issues a new token, so the token saved at registration no longer
            // matches any account.
            AccelTools.User["token"] = stale;
            Recorder info = Client.Call("user_info");

            Assert.Equal("user_info", info.Key);
            Assert.NotNull(info.Error);
        }

        [Fact]
        public void PayHistory_IsEmptyUnpaid_AndListsARecordedOrder()
        {
            Client.Register(this.stub.Server, Client.NewPhone(), "pw");

            JArray empty = JObject.Parse(Client.Call("buy_list").Result).Value<JArray>("list");
            // In the stub nothing but RecordOrder adds orders.
            this.stub.Server.RecordOrder(AccelTools.User.Value<int>("id"), "月卡", 30);
            JArray paid = JObject.Parse(Client.Call("buy_list").Result).Value<JArray>("list");

            Assert.Empty(empty);
            Assert.Equal("月卡", Assert.Single(paid).Value<string>("title"));
        }

        [Fact]
        public void Notice_GivesTheNoticeText()
        {
            Recorder notice = Client.Call("notice");

            // This passes only if the notice text in stubdata.json is not empty.
            Assert.False(string.IsNullOrEmpty(JObject.Parse(notice.Result).Value<string>("notice")));
        }
    }
}
