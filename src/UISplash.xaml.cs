/*
 * Runs the start-up chain: the window starts a spinning indicator, clears the saved token, then
 * sends requests whose outcomes come back through the ICallBack methods Success and Failure, told
 * apart by the keys "geturl", "upgrade" and "login". A "geturl" result is saved and leads to the
 * update check. When no upgrade is due, or the check fails, AutoLogin runs, and its result ends in
 * the main window or the login window. Work that creates or closes windows is queued with
 * Dispatcher.BeginInvoke so that it runs on the window's own thread.
 */
using GarbeRio.ui;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio
{
    /// <summary>
    /// UISplash.xaml 的交互逻辑
    /// </summary>
    public partial class UISplash : Window, ICallBack
    {
        public UISplash()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The rotation pivots at (14,14) in the image's own coordinates, so the indicator
            // turns about that point and not about its top-left corner.
            var rotateTransform = new RotateTransform
            {
                CenterX = 14,
                CenterY = 14
            };
            img_loading.RenderTransform = rotateTransform;

            // Makes one full turn every two seconds and repeats until the window goes away.
            var da = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, da);

            // Only the token is blanked after loading. The saved username and password stay,
            // because AutoLogin reads them later.
            AccelTools.SetUser();
            AccelTools.InitUserSetting();
            if (AccelTools.User != null)
            {
                AccelTools.User["token"] = "";
            }

            // Sends the request from a thread-pool thread. Its result comes back through Success
            // or Failure with the key "geturl".
            await Task.Run(() =>
            {
                new GetUrl(ui.MyConfig.APP_BRAND,
                           ui.MyConfig.APP_CHANNEL,
                           ui.MyConfig.APP_VERSION_CODE,
                           this).HostAsyncRequest(0);
            });
        }

        /// <summary>
        /// 自动登录
        /// </summary>
        private void AutoLogin()
        {
            // With no saved user there is nothing to log in with, so the login window opens.
            if (AccelTools.User == null)
            {
                ShowLogin();
                return;
            }

            var user = AccelTools.User.Value<string>("username");

            // A phone-number username logs in with its stored password. The literal guest name
            // logs in with no parameters. Any other name goes to the login window.
            if (AccelTools.IsValidChinesePhoneNumber(user))
            {
                var pass = AccelTools.User.Value<string>("password");
                var reqParams = new Dictionary<string, object>
                {
                    ["username"] = user,
                    ["password"] = pass
                };
                new GGBHttp("login", ui.MyConfig.APP_BRAND,
                ui.MyConfig.APP_CHANNEL,
                ui.MyConfig.APP_VERSION_CODE, reqParams, this).HostAsyncRequest();
            }
            else
            {
                if (user.Equals("临时用户"))
                {
                    new GGBHttp("login", ui.MyConfig.APP_BRAND,
                    ui.MyConfig.APP_CHANNEL,
                    ui.MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
                }
                else
                {
                    ShowLogin();
                }

            }

        }

        /// <summary>
        /// 检测更新
        /// </summary>
        private void CheckUpdate()
        {
            new GGBHttp("upgrade", ui.MyConfig.APP_BRAND,
                                   ui.MyConfig.APP_CHANNEL,
                                   ui.MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
        }

        /// <summary>
        /// 跳转登录界面
        /// </summary>
        public void ShowLogin()
        {
            // Queued on the dispatcher because the callbacks call it. The new window is shown
            // before this one closes, so a window stays open throughout.
            Dispatcher.BeginInvoke(() =>
            {
                new UILogin().Show();
                this.Close();
            }, null);
        }

        /// <summary>
        /// 登录完成
        /// </summary>
        /// <param name="result"></param>
        private void DoneLogin(string result)
        {
            // The raw login result is stored encrypted, and SetUser then reads it back. If that
            // gives no user, the flow falls back to the login window.
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));

            AccelTools.SetUser();

            if (AccelTools.User != null)
            {
                UIMain mainWindow = new UIMain();
                // Made the application's main window because the splash, which held that role, is
                // about to close.
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                this.Close();
            }
            else
            {
                ShowLogin();
            }
        }

        public void Success(string key, string result)
        {
            if (key.Equals("geturl"))
            {
                // The address data is saved encrypted before the update check. Failure later
                // reuses this saved copy when the request fails.
                AccelConfig.SaveConfig(AccelTools.Encrypt2String(result));
                CheckUpdate();
                return;
            }

            if (key.Equals("upgrade"))
            {
                try
                {
                    JObject jObject = JObject.Parse(result);

                    // An "up" value above zero means an upgrade is due. This branch shows the
                    // dialog modally over the mask and does not call AutoLogin.
                    if (jObject.Value<int>("up") > 0)
                    {
                        UpgradeInfo upgradeInfo = new UpgradeInfo();
                        upgradeInfo.UpDesc = jObject.Value<string>("summary");
                        upgradeInfo.UpUrl = jObject.Value<string>("down_load_url");
                        upgradeInfo.UpType = jObject.Value<int>("force");
                        Dispatcher.BeginInvoke(() =>
                        {
                            var uiUpgrade = new GarbeRio.ui.UIUpgrade(upgradeInfo);
                            uiUpgrade.Owner = this;
                            gridMask.Visibility = Visibility.Visible;
                            uiUpgrade.ShowDialog();
                        }, null);
                        return;
                    }
                    else
                    {
                        AutoLogin();
                        return;
                    }
                }
                catch (Exception)
                {
                    // Any exception while parsing or reading the fields is handled like "no
                    // upgrade", so start-up goes on to the login.
                    AutoLogin();
                    return;
                }
            }
            else if (key.Equals("login"))
            {
                // DoneLogin creates and closes windows, so it runs on the dispatcher.
                Dispatcher.BeginInvoke(() =>
                {
                    DoneLogin(result);
                }, null);
                return;
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("geturl"))
            {
                // A config saved by an earlier run lets start-up go on. Without one, the warning
                // is shown and Environment.Exit ends the process once it is confirmed.
                if (!string.IsNullOrEmpty(AccelConfig.ReadConfig()))
                {
                    CheckUpdate();
                }
                else
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (MessageBox.Show(this, "获取服务器地址错误.\n请检查您的网络设置", "接口获取失败!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK) == MessageBoxResult.OK)
                        {
                            Environment.Exit(0);
                        }
                    }, null);
                }

                return;
            }

            if (key.Equals("upgrade"))
            {
                // A failed update check does not block start-up.
                AutoLogin();
                return;
            }

            if (key.Equals("login"))
            {
                ShowLogin();
                return;
            }
        }
    }
}
