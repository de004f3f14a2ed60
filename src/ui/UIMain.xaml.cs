/*
 * Runs the main window of the accelerator client. It shows the account, the selected line and the
 * mode, and turns the proxy on or off. Connecting decrypts the stored line and fills a V2Ray JSON
 * template with the line and the user uuid. A background thread then starts V2rayHelper, plus
 * either the driver helpers (VirtualHelper, WarderHelper) or the system proxy, depending on
 * AccelTools.IsDriver. Server calls go through GGBHttp with this window as the ICallBack, and
 * Success and Failure route replies by request key ("user_info", "today_retime", "notice"),
 * applying UI changes through Dispatcher.BeginInvoke. A timer started on load keeps refetching
 * user_info, and closing the window is intercepted so the user can choose between quitting and
 * hiding to the tray.
 */
namespace GarbeRio.ui
{
    using FireWall;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Net.Mail;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using ZXAccel;
    using ZXAccel.http;
    using ZXAccel.proxy;

    public partial class UIMain : Window, ICallBack
    {
        /// <summary>
        /// Tray icon, created visible in the constructor; it is disposed before this.Close() in
        /// both quit paths so it does not outlive the window.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// True once BeginConnect has finished its delay, false after a stop. ConnClick uses it to
        /// pick connect or disconnect, CheckState_Click refuses to test without it, and
        /// RefreshUserControls only disconnects an expired account when it is set.
        /// </summary>
        public bool proxyState = false;
        /// <summary>
        /// Stays null until StartTask succeeds; QuitClick disposes it so no more user_info requests
        /// fire after logout.
        /// </summary>
        private System.Timers.Timer taskTimer;

        /// <summary>
        /// Set by Refresh_Click and cleared by both user_info callbacks, so repeated refresh clicks
        /// start only one request until a reply arrives; timer and payment requests do not check or
        /// set it.
        /// </summary>
        private bool isRefresh = false;
        /// <summary>
        /// Tells the next user_info reply, success or failure, to show a message box; whichever
        /// reply arrives first clears it, even one started by the timer.
        /// </summary>
        private bool showUserResultDialog = false;
        /// <summary>
        /// Window_Closing lets the close go ahead only when this is true; otherwise it shows the
        /// close-choice grid.
        /// </summary>
        private bool closeWindow = false;

        /// <summary>
        /// Filled by BeginConnect just before the start thread reads it.
        /// </summary>
        private string v2rayJsonConfig = "";

        public UIMain()
        {
            InitializeComponent();
            // The tray icon reuses the icon of the running executable.
            notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Text = "双击打开示例加速器",
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath),
                Visible = true
            };
            // A left double-click on the tray icon calls the private Show(object, EventArgs)
            // below, not Window.Show, so the minimized window is restored and put back in the
            // taskbar.
            notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(
                    delegate (Object o, System.Windows.Forms.MouseEventArgs e)
                    {
                        if (e.Button == System.Windows.Forms.MouseButtons.Left)
                        {
                            this.Show(o, e);
                        }
                    });
        }

        /// <summary>
        /// Reverses Window_StateChanged: taskbar entry back on, normal size, then focus.
        /// </summary>
        private void Show(object sender, EventArgs e)
        {
            this.ShowInTaskbar = true;
            this.WindowState = WindowState.Normal;
            this.Activate();
        }
        /// <summary>
        /// Shuts down the whole application rather than closing only this window, so
        /// Window_Closing's closeWindow check does not matter here.
        /// </summary>
        private void Close(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Fires the notice request on the thread pool; the text comes back through Success with
        /// key "notice".
        /// </summary>
        private async void GetNotice()
        {
            await Task.Run(() =>
            {
                new GGBHttp("notice", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }
        /// <summary>
        /// Fills the account, line and mode labels from local state first, then asks the server for
        /// the notice.
        /// </summary>
        private void InitMyControls()
        {
            RefreshUserControls();
            RefreshSelectLine();
            RefreshMode();
            GetNotice();
        }

        /// <summary>
        /// Scrolls the notice only when its measured width exceeds 330 (390 minus 60). Width is
        /// measured on lab_notice while the animation drives the element passed in. Example: a
        /// 500-wide notice scrolls from offset 0 to 500 over 8 s, then back over 8 s, forever.
        /// </summary>
        private void StartScroll(FrameworkElement element)
        {
            double scrollWidth = AccelTools.GetTextDisplayWidth(lab_notice);
            if (scrollWidth > 390.0 - 60.0)
            {
                Storyboard storyboard = new Storyboard();
                storyboard.Completed += new EventHandler(delegate (object sender, EventArgs args)
                {
                });
                DoubleAnimation doubleAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = scrollWidth,
                    Duration = new Duration(new TimeSpan(0, 0, 0, 8, 0)),
                    SpeedRatio = 1.0
                };
                Storyboard.SetTarget(doubleAnimation, element);
                // Animates the attached ScrollViewerBehavior.HorizontalOffsetProperty, because a
                // WPF ScrollViewer's own HorizontalOffset is read-only and cannot be the target of
                // an animation.
                Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath(ScrollViewerBehavior.HorizontalOffsetProperty));
                storyboard.FillBehavior = FillBehavior.HoldEnd;
                doubleAnimation.AutoReverse = true;
                doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
                storyboard.Children.Add(doubleAnimation);
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Opens the payment overlay on its first page, the instructions plus the paid and failed
        /// buttons; the second page stays hidden until the user reports payment.
        /// </summary>
        private void ShowPayDialog()
        {
            gridPay.Visibility = Visibility.Visible;
            grid_pay1.Visibility = Visibility.Visible;
            grid_pay2.Visibility = Visibility.Hidden;
            tips.Content = "在您支付完成前，请不要关闭此窗口\n\n支付完成后，请根据您支付的实际情\n况点击下方按钮\n\n如遇到未到账的情况 请重新登录";
        }

        /// <summary>
        /// "Paid" moves to the second page and refetches user_info, and the user_info callback
        /// hides the overlay when the reply arrives. "Failed" hides the overlay and opens customer
        /// service; errors from that are swallowed.
        /// </summary>
        private void PayBackClick(object sender, RoutedEventArgs e)
        {
            if (sender == bt_pay_ok)
            {
                grid_pay1.Visibility = Visibility.Hidden;
                grid_pay2.Visibility = Visibility.Visible;
                GetUserInfo();
            }
            if (sender == bt_pay_fail)
            {
                try
                {
                    gridPay.Visibility = Visibility.Hidden;
                    Customer_Click(sender, e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Hides both tab grids before showing the chosen one, so exactly one of them stays
        /// visible.
        /// </summary>
        private void TabSelected(Grid targetGrid)
        {
            grid_tab1.Visibility = Visibility.Hidden;
            grid_tab2.Visibility = Visibility.Hidden;
            targetGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Claims today's bonus time. Both today_retime callbacks hide the spinner and this button,
        /// then refetch user_info so the new expiry shows.
        /// </summary>
        private async void ReceiveClick(object sender, RoutedEventArgs e)
        {
            ShowLoading("领取时长");
            await Task.Run(() =>
            {
                new GGBHttp("today_retime", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }
        /// <summary>
        /// Logout. The timer is disposed first, so no refetch runs after the user is cleared.
        /// closeWindow is set so Window_Closing does not cancel. The login window becomes
        /// Application.MainWindow before this one closes.
        /// </summary>
        private void QuitClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(this, "退出登录会清空此账号的所有登录信息\n是否现在退出?", "系统提示!", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK);
            if (result == MessageBoxResult.OK)
            {
                if (this.taskTimer != null)
                {
                    this.taskTimer.Dispose();
                }
                AccelConfig.ClearUserConfig();
                AccelTools.User = null;
                closeWindow = true;
                UILogin loginWindow = new UILogin();
                System.Windows.Application.Current.MainWindow = loginWindow;
                loginWindow.Show();
                notifyIcon.Dispose();
                this.Close(); // 关闭原窗口
            }
        }
        /// <summary>
        /// Handles the close-choice grid. "Quit" disconnects, drops the tray icon and closes for
        /// real. "Hide" minimizes, and Window_StateChanged then moves the window to the tray.
        /// </summary>
        private void CloseWindowClick(object sender, RoutedEventArgs e)
        {
            gridClose.Visibility = Visibility.Hidden;
            if (sender == this.bt_close_quit)
            {
                closeWindow = true;
                this.Disconnect();
                notifyIcon.Dispose();
                this.Close();
            }
            if (sender == this.bt_close_hide)
            {
                closeWindow = false;
                this.WindowState = WindowState.Minimized;
            }
        }
        /// <summary>
        /// Reads and decrypts the stored config and opens link.aboutus with the shell's default
        /// handler. A missing config, a bad parse or a null link all end silently in the catch.
        /// </summary>
        private void GuanWang_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                JObject linkObj = json.Value<JObject>("link");
                if (linkObj != null)
                {
                    string aboutUs = linkObj.Value<string>("aboutus");
                    Process.Start(new ProcessStartInfo(aboutUs) { UseShellExecute = true });
                }
            }
            catch { }
        }
        /// <summary>
        /// Opens the payment history as a modal child of this window.
        /// </summary>
        private void PayHistory_Click(object sender, RoutedEventArgs e)
        {
            UIPayHistory payHistory = new UIPayHistory()
            {
                Owner = this
            };
            payHistory.ShowDialog();
        }
        /// <summary>
        /// The spinner and the reply dialog are set on every click, but a new request starts only
        /// when none from this button is pending; the pending reply then clears both.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            ShowLoading("正在刷新");
            showUserResultDialog = true;
            if (!isRefresh)
            {
                isRefresh = true;
                GetUserInfo();
            }
        }
        /// <summary>
        /// The connection test needs a live proxy, so it is blocked while proxyState is false.
        /// </summary>
        private void CheckState_Click(object sender, RoutedEventArgs e)
        {
            if (!proxyState)
            {
                System.Windows.MessageBox.Show(this, "请连接线路后再开始测试", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            UICheckState checkStateWindow = new UICheckState()
            {
                Owner = this
            };
            checkStateWindow.ShowDialog();
        }
        /// <summary>
        /// A username that passes the phone-number check marks a registered account. Temporary
        /// users are sent to UIInviteLogin, which gets this window as an argument, while registered
        /// users get the share dialog.
        /// </summary>
        private void Share_Click(object sender, RoutedEventArgs e)
        {
            if (!AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username")))
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(this, "请登录账号后再分享给您的好友", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (result == MessageBoxResult.OK)
                {
                    var inviteLoginDialog = new UIInviteLogin(this)
                    {
                        Owner = this
                    };
                    inviteLoginDialog.ShowDialog();
                }
            }
            else
            {
                var inviteDialog = new UIShare()
                {
                    Owner = this
                };
                inviteDialog.ShowDialog();
            }
        }
        /// <summary>
        /// link.version is expected as "url|code". Example: "X|105" with APP_VERSION_CODE "100"
        /// gives 105 &gt; 100, so an upgrade dialog opens with URL X and UpType 2. A missing link,
        /// an empty version, no '|' or a code that is not newer all show the up-to-date message. A
        /// non-numeric code throws and ends silently in the catch.
        /// </summary>
        private void CheckVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                JObject linkObj = json.Value<JObject>("link");
                if (linkObj != null)
                {
                    string version = linkObj.Value<string>("version");
                    if (!string.IsNullOrEmpty(version))
                    {
                        string[] urlAndVersion = version.Split("|");
                        if (urlAndVersion.Length > 1)
                        {
                            int latestVersionCode = int.Parse(urlAndVersion[1]);
                            int currentVersionCode = int.Parse(MyConfig.APP_VERSION_CODE);
                            if (latestVersionCode > currentVersionCode)
                            {
                                var updateDialog = new UIUpgrade(
                                    new UpgradeInfo
                                    {
                                        UpDesc = "检测到新版本，是否升级？",
                                        UpUrl = urlAndVersion[0],
                                        UpType = 2
                                    })
                                {
                                    Owner = this
                                };
                                // The mask grid is shown behind the modal upgrade dialog before it
                                // opens.
                                gridMask.Visibility = Visibility.Visible;
                                updateDialog.ShowDialog();
                            }
                            else
                            {
                                System.Windows.MessageBox.Show(this, "当前已是最新版本", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(this, "当前已是最新版本", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(this, "当前已是最新版本", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show(this, "当前已是最新版本", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// A "comment" value of 1 means an invite code is already bound, and that check comes
        /// before the registered-account check. Temporary users are sent to log in, and registered
        /// ones get UIInviteCode.
        /// </summary>
        private void FriendCode_Click(object sender, RoutedEventArgs e)
        {
            if (AccelTools.User.Value<int>("comment") == 1)
            {
                System.Windows.MessageBox.Show(this, "您的账号已添加过好友邀请码了", "系统提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return;
            }
            if (!AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username")))
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(this, "请登录账号后再绑定好友邀请码", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                if (result == MessageBoxResult.OK)
                {
                    var inviteLoginDialog = new UIInviteLogin(this)
                    {
                        Owner = this
                    };
                    inviteLoginDialog.ShowDialog();
                }
            }
            else
            {
                var inviteCodeDialog = new UIInviteCode(this)
                {
                    Owner = this
                };
                inviteCodeDialog.ShowDialog();
            }
        }
        /// <summary>
        /// Opens the mode picker modally and hands it this window.
        /// </summary>
        private void ToMode_Click(object sender, RoutedEventArgs e)
        {
            var toModeDialog = new UIMode(this)
            {
                Owner = this
            };
            toModeDialog.ShowDialog();
        }

        /// <summary>
        /// Opens link.customer with a query built from the brand name, the machine UUID, the
        /// channel and the user id. The query is Base64 of the Encoding.Default bytes, so the exact
        /// bytes depend on the runtime's default encoding: UTF-8 on .NET Core, the ANSI code page
        /// on .NET Framework. A null user or a bad config ends in the catch.
        /// </summary>
        private void Customer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                JObject linkObj = json.Value<JObject>("link");
                if (linkObj != null)
                {
                    string customer = linkObj.Value<string>("customer");
                    string uid = AccelTools.User.Value<string>("id");

                    string parameterData = string.Format("品牌={0}&UUID={1}&渠道={2}&用户ID={3}", MyConfig.APP_BRAND_NAME, DeviceInfo.GetComputerUUID(), MyConfig.APP_CHANNEL, uid);
                    byte[] bytes = Encoding.Default.GetBytes(parameterData);
                    string base64Data = Convert.ToBase64String(bytes);
                    Process.Start(new ProcessStartInfo(customer + "?" + base64Data) { UseShellExecute = true });
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles between the mask and the stored password. The label's current text decides the
        /// direction: if it equals "********", the real password is shown with the open-eye icon;
        /// otherwise the mask and the closed-eye icon come back.
        /// </summary>
        private void ShowPass_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Equals(labMyPass.Content, "********"))
                {
                    string password = AccelTools.User.Value<string>("password");
                    labMyPass.Content = password;

                    ImageBrush eyeImage = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_show.png"))
                    };
                    btEye.Background = eyeImage;
                }
                else
                {
                    labMyPass.Content = "********";

                    ImageBrush eyeImage = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_hide.png"))
                    };
                    btEye.Background = eyeImage;
                }
            }
            catch { }
        }

        /// <summary>
        /// The user id doubles as the invite code, the same value labMyCode shows. Clipboard
        /// failures are swallowed.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(AccelTools.User.Value<string>("id"));
                System.Windows.MessageBox.Show(this, "邀请码已复制成功", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            }
            catch { }
        }
        /// <summary>
        /// Opens the account-binding dialog modally with this window as its argument.
        /// </summary>
        private void BindClick(object sender, RoutedEventArgs e)
        {
            UIBind bindWindow = new UIBind(this)
            {
                Owner = this
            };
            bindWindow.ShowDialog();
        }
        /// <summary>
        /// Opens the password dialog modally with this window as its argument.
        /// </summary>
        private void Password_Click(object sender, RoutedEventArgs e)
        {
            UIPassword passwordWindow = new UIPassword(this)
            {
                Owner = this
            };
            passwordWindow.ShowDialog();
        }
        /// <summary>
        /// The line label click opens the same line picker that BeginConnect falls back to.
        /// </summary>
        private void LineClick(object sender, RoutedEventArgs e)
        {
            ShowGridLine();
        }
        /// <summary>
        /// A new GUID tags this purchase as rid. The token is made URL-safe by mapping '=' to '@',
        /// '+' to '-' and '/' to '_'; for example "ab+/c=" becomes "ab-_c@". The pay URL opens in
        /// the browser and the payment overlay then waits for the user's report.
        /// </summary>
        private void TabBuy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                String rid = Guid.NewGuid().ToString();
                Dictionary<string, object> clickEvent = new Dictionary<string, object>();
                clickEvent.Add("action", "点击套餐");
                clickEvent.Add("rid", rid);
                JObject json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                JObject linkObj = json.Value<JObject>("link");
                if (linkObj != null)
                {
                    string pay = linkObj.Value<string>("pay");
                    string token = AccelTools.User.Value<string>("token");
                    token = token.Replace("=", "@").Replace("+", "-").Replace("/", "_");

                    string query = string.Format("?t={0}&b={1}&type=1&channel={2}&rid={3}", token, MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, rid);
                    Process.Start(new ProcessStartInfo(pay + query) { UseShellExecute = true });
                    ShowPayDialog();
                }
            }
            catch { }
        }
        /// <summary>
        /// Switches to the speed tab: selected icon and teal text (9,180,171) for tab 1, plain icon
        /// and grey text (216,216,216) for tab 3.
        /// </summary>
        private void TabSpeed_Click(object sender, RoutedEventArgs e)
        {
            TabSelected(grid_tab1);

            ImageBrush tab3Image = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab3_nor.png"))
            };

            ImageBrush tab1Image = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab1_sel.png"))
            };

            Color check_on_color = Color.FromRgb(9, 180, 171);
            Color check_off_color = Color.FromRgb(216, 216, 216);
            bt_tab3.Background = tab3Image;
            lab_tab3.Foreground = new SolidColorBrush(check_off_color);

            bt_tab1.Background = tab1Image;
            lab_tab1.Foreground = new SolidColorBrush(check_on_color);
        }

        /// <summary>
        /// Mirror of TabSpeed_Click for the account tab.
        /// </summary>
        private void TabMy_Click(object sender, RoutedEventArgs e)
        {
            TabSelected(grid_tab2);

            ImageBrush tab1Image = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab1_nor.png"))
            };

            ImageBrush tab3Image = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab3_sel.png"))
            };

            Color check_on_color = Color.FromRgb(9, 180, 171);
            Color check_off_color = Color.FromRgb(216, 216, 216);
            bt_tab1.Background = tab1Image;
            lab_tab1.Foreground = new SolidColorBrush(check_off_color);

            bt_tab3.Background = tab3Image;
            lab_tab3.Foreground = new SolidColorBrush(check_on_color);
        }

        /// <summary>
        /// Disables the button while it works; the finally always re-enables it, including after
        /// BeginConnect returns early. When connected, teardown runs on a new thread while the UI
        /// waits a fixed 2000 ms in driver mode or 1000 ms otherwise, then shows the idle image.
        /// Any exception resets the button image.
        /// </summary>
        private void ConnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.bt_conn.IsEnabled = false;
                if (this.proxyState)
                {
                    // Teardown mirrors the start order in BeginConnect: in driver mode
                    // VirtualHelper and WarderHelper stop, otherwise the system proxy is removed,
                    // and V2Ray is stopped last in both modes.
                    new Thread(delegate ()
                    {
                        if (AccelTools.IsDriver())
                        {
                            VirtualHelper.Stop();
                            WarderHelper.Stop();
                        }
                        else
                        {
                            AccelTools.CancelSystemProxy();
                        }
                        V2rayHelper.Stop();
                    }).Start();
                    ImageBrush connectImage = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_connecting.png"))
                    };
                    this.bt_conn.Background = connectImage;
                    AccelTools.Delay(AccelTools.IsDriver() ? 2000 : 1000);

                    ImageBrush buttonImage = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"))
                    };
                    this.bt_conn.Background = buttonImage;
                    this.bt_conn.IsEnabled = true;
                    this.proxyState = false;
                }
                else
                {
                    this.BeginConnect();
                }
            }
            catch
            {
                ImageBrush buttonImage = new ImageBrush()
                {
                    ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"))
                };
                this.bt_conn.Background = buttonImage;
            }
            finally
            {
                this.bt_conn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Puts the connect button back to its idle image without touching proxyState.
        /// </summary>
        private void ResetConnNormalState()
        {
            ImageBrush buttonImage = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"))
            };
            this.bt_conn.Background = buttonImage;
        }

        /// <summary>
        /// A stored left_time of 0 blocks connecting. With a null AccelTools.User, left is null,
        /// which does not equal 0L, so this check passes.
        /// </summary>
        private void BeginConnect()
        {
            long? left = AccelTools.User?.Value<long>("left_time");
            if (left == 0L)
            {
                this.bt_conn.IsEnabled = true;
                ResetConnNormalState();
                System.Windows.MessageBox.Show(this, "您的账号已过期，请充值后使用。", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // With no line chosen, the picker opens and this attempt ends; the user must press
            // connect again.
            if (string.IsNullOrEmpty(AccelTools.UserSelectLine()))
            {
                this.bt_conn.IsEnabled = true;
                ResetConnNormalState();
                ShowGridLine();
                return;
            }
            ImageBrush connectImage = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_connecting.png"))
            };
            this.bt_conn.Background = connectImage;
            string selectLineEncryptData = AccelTools.UserSelectLine();
            // The selected line is stored encrypted and decrypts to a JSON object of strings. A
            // missing "line_ip" or "line_port" key makes the indexer throw, which lands in
            // ConnClick's catch.
            Dictionary<string, string> lineData = JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(selectLineEncryptData));
            string selectLineIp = lineData?["line_ip"];
            string userUuid = AccelTools.User?.Value<string>("uuid");
            // A host name is resolved to an IP; an empty result stops the connect with a message
            // asking for another line.
            if (!AccelTools.IsIp(selectLineIp))
            {
                selectLineIp = AccelTools.GetIp(selectLineIp);
                if (string.IsNullOrEmpty(selectLineIp))
                {
                    System.Windows.MessageBox.Show(this, "未解析到线路，请尝试切换其他线路", "系统提升", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return;
                }
            }
            string selectLinePort = lineData?["line_port"];
            // Both templates take {0} as the server IP, {1} as the user uuid and {2} as the port;
            // only the global flag decides which one is used.
            if (AccelTools.IsGlobal())
            {
                v2rayJsonConfig = string.Format(V2rayData.PROXY_GLOBAL_CONFIG, selectLineIp, userUuid, selectLinePort);
            }
            else
            {
                v2rayJsonConfig = string.Format(V2rayData.PROXY_PART_CONFIG, selectLineIp, userUuid, selectLinePort);
            }
            if (AccelTools.IsDriver())
            {
                // Windows versions that report 6.x (Vista through 8.1) get a warning in driver
                // mode, but the connect still continues.
                if (Environment.OSVersion.Version.ToString().StartsWith("6."))
                {
                    System.Windows.MessageBox.Show(this, "检测电脑的操作系统版本较低，若应用模式下无法使用\n您可以联系客服进行反馈咨询", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
                // The path is built from the current working directory, not the executable's
                // folder.
                string vlEthPath = System.IO.Directory.GetCurrentDirectory() + "\\vl_eth.exe";
                try
                {
                    // Registers vl_eth.exe as a firewall exception only when it is not already
                    // present.
                    if (!FGTools.ExceptionExists(vlEthPath))
                    {
                        FGTools.AddException(vlEthPath);
                    }
                    // If the exception still is not registered and Windows would not ask the user
                    // either (notifications off), the user is sent to the firewall settings and
                    // the connect is abandoned. Any firewall error is swallowed so that it does
                    // not block connecting.
                    if (!FGTools.ExceptionExists(vlEthPath) && !FireWallTools.CheckNotificationIsOpen())
                    {
                        MessageBoxResult result = System.Windows.MessageBox.Show(this, "检测到您系统的防火墙通知未开启，请按以下步骤操作\n1.请点击【确定】开启防火墙通知\n2.进入防火墙界面后点击左侧【更改通知设置】\n3.勾选【防火墙阻止新应用时通知我】即可", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        if (result == MessageBoxResult.OK)
                        {
                            FireWallTools.OpenFirewallSettings();
                            // After opening the firewall settings the method returns, so nothing
                            // is started and proxyState stays false.
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // V2Ray starts first with the prepared config. In driver mode VirtualHelper then
            // starts with 5008 and null, followed by WarderHelper; otherwise the system proxy is
            // switched on.
            new Thread(delegate ()
            {
                V2rayHelper.Start(v2rayJsonConfig);
                if (AccelTools.IsDriver())
                {
                    VirtualHelper.Start(5008, null);
                    WarderHelper.Start();
                }
                else
                {
                    AccelTools.UpdateSystemProxy();
                }
            }).Start();
            // The UI does not join the start thread. It waits a fixed 3000 ms in driver mode or
            // 1000 ms otherwise, then shows the connected image and sets proxyState.
            AccelTools.Delay(AccelTools.IsDriver() ? 3000 : 1000);
            this.bt_conn.IsEnabled = true;
            ImageBrush buttonImage = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_02.png"))
            };
            this.bt_conn.Background = buttonImage;
            this.proxyState = true;
        }

        /// <summary>
        /// Cancels every close unless closeWindow is set; the close-choice grid then lets the user
        /// quit or hide.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (closeWindow)
            {
                e.Cancel = false;
                return;
            }
            gridClose.Visibility = Visibility.Visible;
            e.Cancel = true;
        }

        /// <summary>
        /// Always clears the system proxy, and also stops the driver helpers and V2Ray on a
        /// background thread when connected. It returns without waiting for that thread and marks
        /// the UI idle.
        /// </summary>
        private void Disconnect()
        {
            AccelTools.CancelSystemProxy();
            if (this.proxyState)
            {
                new Thread(delegate ()
                {
                    VirtualHelper.Stop();
                    WarderHelper.Stop();
                    V2rayHelper.Stop();
                }).Start();
            }
            ImageBrush buttonImage = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"))
            };
            this.bt_conn.Background = buttonImage;
            this.bt_conn.IsEnabled = true;
            this.proxyState = false;
        }

        /// <summary>
        /// Order matters here: the labels are filled before the timer starts.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            labVersion.Content = MyConfig.APP_VERSION_NAME;
            InitMyControls();
            StartTask();

            // One RotateTransform is shared by both loading images, so a single animation spins
            // both about (20,20) in their own coordinates, one full turn every 2 s, forever.
            RotateTransform rt = new RotateTransform // 创建旋转对象
            {
                CenterX = 20,
                CenterY = 20
            };
            img_pay_loading.RenderTransform = rt; // 设置旋转
            img_loading.RenderTransform = rt; // 设置旋转
            DoubleAnimation da = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rt.BeginAnimation(RotateTransform.AngleProperty, da); // 开始动画
        }

        /// <summary>
        /// The timer runs only when a stored config exists. The interval defaults to 180000 ms (3
        /// minutes), while config.user_info_interval is read in seconds, so 60 becomes 60000 ms.
        /// Errors, including a rejected interval, leave taskTimer null.
        /// </summary>
        private void StartTask()
        {
            try
            {
                String content = AccelConfig.ReadConfig();
                if (content != null && content.Length > 0)
                {
                    JObject json = JObject.Parse(AccelTools.DecryptResult(content));
                    JObject configObj = json.Value<JObject>("config");
                    int intervalMillis = 180000;

                    if (configObj != null)
                    {
                        intervalMillis = configObj.Value<int>("user_info_interval") * 1000;
                    }
                    this.taskTimer = new System.Timers.Timer()
                    {
                        Enabled = true,
                        Interval = intervalMillis
                    };
                    this.taskTimer.Elapsed += new ElapsedEventHandler(TaskTimer_Elapsed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread on each tick, since the timer repeats by default.
        /// GetUserInfo touches no controls, and its replies come back through the Dispatcher.
        /// </summary>
        private void TaskTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetUserInfo();
        }

        /// <summary>
        /// The reply arrives through Success or Failure with key "user_info".
        /// </summary>
        private async void GetUserInfo()
        {
            await Task.Run(() =>
            {
                new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }

        /// <summary>
        /// Opens the line picker modally and hands it this window.
        /// </summary>
        private void ShowGridLine()
        {
            UILine lineWindow = new UILine(this)
            {
                Owner = this
            };
            lineWindow.ShowDialog();
        }
        /// <summary>
        /// Decrypts the stored selection and shows its line_name. An empty selection or a decrypt
        /// or parse error leaves the label unchanged.
        /// </summary>
        public void RefreshSelectLine()
        {
            string selectCode = AccelTools.UserSelectLine();
            if (!string.IsNullOrEmpty(selectCode))
            {
                try
                {
                    Dictionary<string, string> lineData = JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(selectCode));
                    this.lab_line.Content = lineData?["line_name"];
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// The driver flag picks the icon and first label part, and the global flag picks the
        /// second. Example: driver plus global gives "应用模式--全部加速" with the tag2 image.
        /// </summary>
        public void RefreshMode()
        {
            BitmapImage bitmapImageMode1 = new BitmapImage(new Uri("pack://application:,,,/images/ic_mode_tag1.png"));
            BitmapImage bitmapImageMode2 = new BitmapImage(new Uri("pack://application:,,,/images/ic_mode_tag2.png"));
            String modeExtraString;
            if (AccelTools.IsGlobal())
            {
                modeExtraString = "全部加速";
            }
            else
            {
                modeExtraString = "仅加速国外";
            }
            string modeString;
            if (AccelTools.IsDriver())
            {
                this.img_mode.Source = bitmapImageMode2;
                modeString = "应用模式";
            }
            else
            {
                this.img_mode.Source = bitmapImageMode1;
                modeString = "浏览器模式";
            }
            this.lab_mode.Content = string.Format("{0}--{1}", modeString, modeExtraString);
        }
        /// <summary>
        /// Does nothing while no user is loaded. A non-empty today_retime hides the claim button; a
        /// missing key yields null, which is also not "", so the button is hidden then too.
        /// </summary>
        public void RefreshUserControls()
        {
            if (AccelTools.User != null)
            {
                string rTime = AccelTools.User.Value<string>("today_retime");
                if (rTime != "")
                {
                    this.bt_receive.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.bt_receive.Visibility = Visibility.Visible;
                    this.bt_receive.IsEnabled = true;
                }
                string username = AccelTools.User.Value<string>("username");
                // A phone-number username marks a registered account: the password row appears
                // masked, and a non-zero "comment" adds the bound-invite suffix. Anyone else is
                // shown as a temporary user with the bind panel.
                if (AccelTools.IsValidChinesePhoneNumber(username))
                {
                    this.gridBind.Visibility = Visibility.Collapsed;
                    this.gridPassword.Visibility = Visibility.Visible;
                    this.sp_password.Visibility = Visibility.Visible;
                    this.labMyPass.Content = "********";
                    int inviteState = AccelTools.User.Value<int>("comment");
                    this.lab_account.Content = username + (inviteState == 0 ? "" : "（已绑定邀请码）");

                    ImageBrush eyeImage = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_hide.png"))
                    };
                    btEye.Background = eyeImage;
                }
                else
                {
                    this.lab_account.Content = "临时用户";
                    this.sp_password.Visibility = Visibility.Collapsed;
                    this.gridBind.Visibility = Visibility.Visible;
                    this.gridPassword.Visibility = Visibility.Collapsed;
                }
                this.labMyCode.Content = "我的邀请码: " + AccelTools.User.Value<string>("id");
                // A left_time of 0 shows the expired label and also cuts an active connection;
                // otherwise the vip_time_ string is shown as the expiry.
                long left = AccelTools.User?.Value<long>("left_time") ?? 0;
                if (left == 0L)
                {
                    if (this.proxyState)
                    {
                        this.Disconnect();
                    }
                    lab_tab_time.Content = "会员已到期";
                }
                else
                {
                    string expireTime = AccelTools.User.Value<string>("vip_time_");
                    lab_tab_time.Content = string.Format("到期时间: {0}", expireTime);
                }
            }
        }
        /// <summary>
        /// GGBHttp is invoked from Task.Run, so control changes here are posted to the Dispatcher.
        /// A failed claim still hides the button and refetches user_info before showing the
        /// server's error text.
        /// </summary>
        public void Failure(string key, string error)
        {
            if (key.Equals("today_retime"))
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    HideLoading();
                    this.bt_receive.Visibility = Visibility.Hidden;
                    GetUserInfo();
                    System.Windows.MessageBox.Show(this, error, "系统提示!", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            else if (key.Equals("user_info"))
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    HideLoading();
                    gridPay.Visibility = Visibility.Hidden;
                    this.isRefresh = false;
                    if (this.showUserResultDialog)
                    {
                        System.Windows.MessageBox.Show(this, "用户信息获取失败，请关闭软件重新登录", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Error);
                        this.showUserResultDialog = false;
                    }
                }));
            }
        }
        /// <summary>
        /// For user_info, the result is saved encrypted and AccelTools.User is reloaded before the
        /// UI work is posted, so RefreshUserControls reads the new data. For notice, parsing
        /// happens off the UI thread; an empty notice keeps the existing text, but scrolling is
        /// started either way.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key.Equals("today_retime"))
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    HideLoading();
                    this.bt_receive.IsEnabled = false;
                    this.bt_receive.Visibility = Visibility.Hidden;
                    GetUserInfo();
                    System.Windows.MessageBox.Show(this, "领取成功，您的使用时长已刷新", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }));
            }
            else if (key.Equals("user_info"))
            {
                AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
                AccelTools.SetUser();
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    RefreshUserControls();
                    HideLoading();
                    gridPay.Visibility = Visibility.Hidden;
                    this.isRefresh = false;
                    if (this.showUserResultDialog)
                    {
                        System.Windows.MessageBox.Show(this, "用户信息已刷新 如遇到支付后时间\n还未更新 请稍等几分钟后再刷新\n还未到账的请在工作时间联系客服。", "温馨提示!", MessageBoxButton.OK, MessageBoxImage.Information);
                        this.showUserResultDialog = false;
                    }
                }));
            }
            else if (key.Equals("notice"))
            {
                string tips = string.Empty;
                JObject json = JObject.Parse(result);
                if (json != null)
                {
                    tips = json.Value<string>("notice");
                }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (!string.IsNullOrEmpty(tips))
                    {
                        lab_notice.Content = tips;
                    }
                    this.StartScroll(this.sv);
                }));
            }
        }
        /// <summary>
        /// Hides the overlay that ShowLoading opened.
        /// </summary>
        private void HideLoading()
        {
            this.gridLoading.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the shared loading overlay with a caption; only the callbacks or HideLoading close
        /// it again.
        /// </summary>
        private void ShowLoading(string toast)
        {
            this.gridLoading.Visibility = Visibility.Visible;
            this.lab_loading.Content = toast;
        }

        /// <summary>
        /// Minimizing drops the taskbar entry and leaves only the tray icon; Show(object,
        /// EventArgs) undoes this.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                this.notifyIcon.Visible = true;
            }
        }
    }
}
