// Stand-in for the accelerator service's server, which can't be had here. It speaks what the
// client's ZXAccel core sends: GET /geturl, POST /api/{key} with a JSON body, answers
// {"code", "msg", "data"}, plus the pages the client opens and the upgrade download. Accounts
// live in memory; lines, notice, claim time and the offered upgrade come from stubdata.json.
// The SMS gateway is stood in by the console (and SmsCodes); payment is not rebuilt: nothing
// is ever paid unless a test records an order itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarbeRioStub
{
    public class StubServer
    {
        private const string GUEST_NAME = "临时用户";

        private static readonly Regex PHONE_REGEX = new Regex("^1[3-9]\\d{9}$");

        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly object sync = new object();
        private readonly List<Account> accounts = new List<Account>();
        private int nextId = 10001;

        /// <summary>
        /// The last code sent to each phone number, as the SMS gateway would have delivered it.
        /// </summary>
        public ConcurrentDictionary<string, string> SmsCodes { get; } = new ConcurrentDictionary<string, string>();

        public StubServer(int port, string dataPath)
        {
            this.data = JObject.Parse(File.ReadAllText(dataPath, Encoding.UTF8));
            this.listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        /// <summary>
        /// Records a paid order, as the billing service would after a payment. Only tests call it.
        /// </summary>
        public void RecordOrder(int userId, string title, int money)
        {
            lock (this.sync)
            {
                this.accounts.First(a => a.Id == userId).Orders.Add(new JObject
                {
                    ["orders_no"] = DateTime.Now.ToString("yyyyMMddHHmmss") + userId,
                    ["success_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["money"] = money,
                    ["title"] = title
                });
            }
        }

        private void Loop()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    lock (this.sync)
                    {
                        Handle(context);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string self = request.Url.GetLeftPart(UriPartial.Authority);
            if (path == "/geturl")
            {
                Write(context, "application/json", Ok(AddressAnswer(self)).ToString(Formatting.None));
            }
            else if (path.StartsWith("/api/") && request.HttpMethod == "POST")
            {
                using StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8);
                JObject body = JObject.Parse(reader.ReadToEnd());
                Write(context, "application/json", Api(path.Substring("/api/".Length), body, self).ToString(Formatting.None));
            }
            else if (path.StartsWith("/page/"))
            {
                string name = path.Substring("/page/".Length);
                string extra = name == "pay" ? "<p>支付服务为替身：未支付</p>" : "";
                Write(context, "text/html; charset=utf-8", string.Format("<html><body><h1>{0}</h1><p>{1}</p>{2}</body></html>",
                    WebUtility.HtmlEncode(name), WebUtility.HtmlEncode(request.Url.Query), extra));
            }
            else if (path == this.data["upgrade"].Value<string>("download"))
            {
                Write(context, "application/octet-stream", "GarbeRio upgrade placeholder");
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private JObject AddressAnswer(string self)
        {
            JObject upgrade = this.data.Value<JObject>("upgrade");
            return new JObject
            {
                ["api"] = self + "/api",
                ["link"] = new JObject
                {
                    ["aboutus"] = self + "/page/aboutus",
                    ["customer"] = self + "/page/customer",
                    ["pay"] = self + "/page/pay",
                    ["order"] = self + "/page/order",
                    ["share"] = this.data.Value<string>("share_text"),
                    ["version"] = self + upgrade.Value<string>("download") + "|" + upgrade.Value<string>("version")
                },
                ["config"] = new JObject { ["user_info_interval"] = this.data.Value<int>("user_info_interval") },
                ["share"] = new JObject { ["url"] = self + "/page/share" }
            };
        }

        private JObject Api(string key, JObject body, string self)
        {
            switch (key)
            {
                case "get_sms":
                    return SendSms(body.Value<string>("username"));
                case "register":
                    return Register(body);
                case "login":
                    return Login(body);
                case "upgrade":
                    return Upgrade(body.Value<string>("version"), self);
                case "line_list":
                    return Ok(new JArray(this.data.Value<JArray>("lines").Select(line => new JObject
                    {
                        ["id"] = line["id"],
                        ["title"] = line["title"],
                        ["ip_list"] = new JArray(new JObject { ["ip"] = "127.0.0.1", ["port"] = line["port"] })
                    })));
                case "notice":
                    return Ok(new JObject { ["notice"] = this.data.Value<string>("notice") });
            }
            Account account = this.accounts.FirstOrDefault(a => a.Token.Length > 0 && a.Token == body.Value<string>("token"));
            if (account == null)
            {
                return Fail("登录已失效，请重新登录");
            }
            switch (key)
            {
                case "user_info":
                    return Ok(account.ToJson());
                case "today_retime":
                    return ClaimToday(account);
                case "invite":
                    return Invite(account, body.Value<string>("invite_code"));
                case "user_bind":
                    return Bind(account, body);
                case "change_password":
                    if (account.Password != body.Value<string>("password_old"))
                    {
                        return Fail("原密码错误");
                    }
                    account.Password = body.Value<string>("password_new");
                    return Ok(account.ToJson());
                case "buy_list":
                    return Ok(new JObject { ["list"] = new JArray(account.Orders) });
            }
            return Fail("未知接口");
        }

        private JObject SendSms(string phone)
        {
            if (phone == null || !PHONE_REGEX.IsMatch(phone))
            {
                return Fail("手机号码格式错误");
            }
            string code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            this.SmsCodes[phone] = code;
            Console.WriteLine("[SMS] {0} 验证码 {1}", phone, code);
            return Ok(new JObject());
        }

        /// <summary>
        /// The checks register and user_bind share: the code last sent to the number, the number
        /// not taken yet, and an optional invite code. Null when they pass; the code is then used
        /// up.
        /// </summary>
        private string CheckSignUp(Account self, JObject body)
        {
            string phone = body.Value<string>("username");
            string code = body.Value<string>("code");
            string inviteCode = body.Value<string>("invite_code");
            if (phone == null || code == null || !this.SmsCodes.TryGetValue(phone, out string sent) || sent != code)
            {
                return "验证码错误";
            }
            if (this.accounts.Any(a => a.Username == phone))
            {
                return "该手机号已注册";
            }
            string error = inviteCode == null ? null : CheckInvite(self, inviteCode);
            if (error == null)
            {
                this.SmsCodes.TryRemove(phone, out _);
            }
            return error;
        }

        /// <summary>
        /// An invite code is another account's id. Null when it is one.
        /// </summary>
        private string CheckInvite(Account self, string inviteCode)
        {
            if (self != null && inviteCode == self.Id.ToString())
            {
                return "不能填写自己的邀请码";
            }
            if (!this.accounts.Any(a => a.Id.ToString() == inviteCode))
            {
                return "邀请码无效";
            }
            return null;
        }

        private JObject Register(JObject body)
        {
            string phone = body.Value<string>("username");
            string inviteCode = body.Value<string>("invite_code");
            string error = CheckSignUp(null, body);
            if (error != null)
            {
                return Fail(error);
            }
            Account account = NewAccount(phone, body.Value<string>("password") ?? "");
            account.Comment = inviteCode == null ? 0 : 1;
            account.Token = NewToken();
            return Ok(account.ToJson());
        }

        /// <summary>
        /// With a username, the password must match; with none, the device's guest account is
        /// used, made at its first login. Each login gives a new token.
        /// </summary>
        private JObject Login(JObject body)
        {
            string username = body.Value<string>("username");
            Account account;
            if (!string.IsNullOrEmpty(username))
            {
                account = this.accounts.FirstOrDefault(a => a.Username == username && a.Password == body.Value<string>("password"));
                if (account == null)
                {
                    return Fail("账号或密码错误");
                }
            }
            else
            {
                string device = body.Value<string>("device") ?? "";
                account = this.accounts.FirstOrDefault(a => a.Device == device);
                if (account == null)
                {
                    account = NewAccount(GUEST_NAME, "");
                    account.Device = device;
                }
            }
            account.Token = NewToken();
            return Ok(account.ToJson());
        }

        private JObject Upgrade(string version, string self)
        {
            JObject upgrade = this.data.Value<JObject>("upgrade");
            if (version == upgrade.Value<string>("version"))
            {
                return Ok(new JObject { ["up"] = 0 });
            }
            return Ok(new JObject
            {
                ["up"] = 1,
                ["summary"] = upgrade.Value<string>("summary"),
                ["down_load_url"] = self + upgrade.Value<string>("download"),
                ["force"] = upgrade.Value<int>("force")
            });
        }

        /// <summary>
        /// Once a day: adds the claim time to the expiry (from now, if it has passed).
        /// </summary>
        private JObject ClaimToday(Account account)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (account.RetimeDate == today)
            {
                return Fail("今日时长已领取");
            }
            DateTime from = account.Expiry > DateTime.Now ? account.Expiry : DateTime.Now;
            account.Expiry = from.AddMinutes(this.data.Value<int>("claim_minutes"));
            account.RetimeDate = today;
            return Ok(account.ToJson());
        }

        private JObject Invite(Account account, string inviteCode)
        {
            if (account.Comment != 0)
            {
                return Fail("已绑定过邀请码");
            }
            string error = CheckInvite(account, inviteCode);
            if (error != null)
            {
                return Fail(error);
            }
            account.Comment = 1;
            return Ok(account.ToJson());
        }

        /// <summary>
        /// The guest becomes the phone account, keeping its id and time; the device then gets a
        /// new guest at its next device login.
        /// </summary>
        private JObject Bind(Account account, JObject body)
        {
            if (account.Username != GUEST_NAME)
            {
                return Fail("账号已绑定手机号");
            }
            string phone = body.Value<string>("username");
            string inviteCode = body.Value<string>("invite_code");
            string error = CheckSignUp(account, body);
            if (error != null)
            {
                return Fail(error);
            }
            account.Username = phone;
            account.Password = body.Value<string>("password") ?? "";
            account.Device = null;
            if (inviteCode != null)
            {
                account.Comment = 1;
            }
            return Ok(account.ToJson());
        }

        /// <summary>
        /// A new account starts expired: time comes from the daily claim or a payment.
        /// </summary>
        private Account NewAccount(string username, string password)
        {
            Account account = new Account
            {
                Id = this.nextId++,
                Username = username,
                Password = password,
                Uuid = Guid.NewGuid().ToString(),
                Expiry = DateTime.Now
            };
            this.accounts.Add(account);
            return account;
        }

        private static string NewToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        }

        private static JObject Ok(JToken data)
        {
            return new JObject { ["code"] = 0, ["msg"] = "", ["data"] = data };
        }

        private static JObject Fail(string msg)
        {
            return new JObject { ["code"] = 1, ["msg"] = msg, ["data"] = null };
        }

        private static void Write(HttpListenerContext context, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private class Account
        {
            public int Id;
            public string Username;
            public string Password;
            public string Token = "";
            public string Uuid;
            public DateTime Expiry;
            public string RetimeDate = "";
            public int Comment;
            public string Device;
            public List<JObject> Orders = new List<JObject>();

            /// <summary>
            /// The user as the client reads it. today_retime shows only today's claim, so the
            /// claim button comes back the next day.
            /// </summary>
            public JObject ToJson()
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                return new JObject
                {
                    ["id"] = this.Id,
                    ["username"] = this.Username,
                    ["password"] = this.Password,
                    ["token"] = this.Token,
                    ["uuid"] = this.Uuid,
                    ["left_time"] = Math.Max(0L, (long)(this.Expiry - DateTime.Now).TotalSeconds),
                    ["vip_time_"] = this.Expiry.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["today_retime"] = this.RetimeDate == today ? this.RetimeDate : "",
                    ["comment"] = this.Comment
                };
            }
        }
    }
}
