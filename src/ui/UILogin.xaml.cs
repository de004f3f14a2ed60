/*
 * Drives a WPF window that holds a login form and a registration form, switched by toggling two
 * grids. Button handlers validate the input, show a loading overlay, disable the action buttons
 * and start a GGBHttp request on a worker task, with this window as its ICallBack. The reply comes
 * back through Success or Failure under the key that started it: "login", "register" or "get_sms".
 * For login and register, those callbacks return to the dispatcher and hide the overlay, and a
 * success saves the response and opens UIMain. A one-second DispatcherTimer runs the 60-second
 * lockout on the SMS code button.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UILogin.xaml 的交互逻辑
    /// </summary>
    public partial class UILogin : Window, ICallBack
    {
        /// <summary>
        /// Ticks once a second while the SMS code button is locked. Code_Click starts it and
        /// CodeTimer_Tick stops it when TimeCount runs out.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer CodeTimer;
        /// <summary>
        /// Seconds left on the code button's lockout. Code_Click resets it to 60 before every
        /// start, so later requests also get the full count.
        /// </summary>
        private int TimeCount = 60;
        public UILogin()
        {
            InitializeComponent();
            // Created here but not started. A DispatcherTimer raises Tick on the UI thread, so the
            // handler can change bt_code directly.
            CodeTimer = new System.Windows.Threading.DispatcherTimer();
            CodeTimer.Interval = TimeSpan.FromSeconds(1);
            CodeTimer.Tick += CodeTimer_Tick;
        }

        /// <summary>
        /// Counts down and shows the remaining seconds on the button. After Code_Click sets 60, the
        /// first tick shows "59秒", and the sixtieth tick reaches 0 and unlocks the button.
        /// </summary>
        private void CodeTimer_Tick(object? sender, EventArgs e)
        {
            TimeCount--;
            if (TimeCount <= 0)
            {
                CodeTimer.IsEnabled = false;
                bt_code.IsEnabled = true;
                // Restores the original caption so that a new code can be requested.
                bt_code.Content = "获取验证码";
                CodeTimer.Stop();
            }
            else
            {
                bt_code.Content = TimeCount + "秒";
            }
        }

        /// <summary>
        /// Shared focus handler for every input. It clears the hint text the field holds and
        /// colours that field's border orange, while the other borders of the same form go back to
        /// #35496f. border1 and border2 frame the login account and password; border3 to border6
        /// frame the register phone, code, password and invite fields, in that order.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush ActiveBrush = new SolidColorBrush(Colors.Orange);
            SolidColorBrush InActiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            if (sender == tb_account)
            {
                // Hints live in the Text property itself. The same literal is compared in
                // TextBoxLostFocus, CheckInput, CheckRegisterInput, Code_Click and Register_Click,
                // so changing a hint means changing every copy.
                if(tb_account.Text.Equals("请输入手机号码")) {
                    tb_account.Text = "";
                }
                border1.BorderBrush = ActiveBrush;
                border2.BorderBrush = InActiveBrush;
            }
            if (sender == tb_reg_account)
            {
                if (tb_reg_account.Text.Equals("请输入手机号码"))
                {
                    tb_reg_account.Text = "";
                }
                border3.BorderBrush = ActiveBrush;
                border4.BorderBrush = InActiveBrush;
                border5.BorderBrush = InActiveBrush;
                border6.BorderBrush = InActiveBrush;
            }
            if (sender == tb_code)
            {
                if (tb_code.Text.Equals("请输入验证码"))
                {
                    tb_code.Text = "";
                }
                border3.BorderBrush = InActiveBrush;
                border4.BorderBrush = ActiveBrush;
                border5.BorderBrush = InActiveBrush;
                border6.BorderBrush = InActiveBrush;
            }
            // A PasswordBox masks its content, so its hint is a separate label that is hidden here
            // rather than text that could be cleared.
            if (sender == tb_password)
            {
                passHintLab.Visibility = Visibility.Hidden;
                border1.BorderBrush = InActiveBrush;
                border2.BorderBrush = ActiveBrush;
            }
            if (sender == tb_reg_password)
            {
                passHintLab_reg.Visibility = Visibility.Hidden;
                border3.BorderBrush = InActiveBrush;
                border4.BorderBrush = InActiveBrush;
                border5.BorderBrush = ActiveBrush;
                border6.BorderBrush = InActiveBrush;
            }
            if (sender == tb_invite_code)
            {
                if (tb_invite_code.Text.Equals("输入好友邀请码（可不填）"))
                {
                    tb_invite_code.Text = "";
                }
                border3.BorderBrush = InActiveBrush;
                border4.BorderBrush = InActiveBrush;
                border5.BorderBrush = InActiveBrush;
                border6.BorderBrush = ActiveBrush;
            }
        }

        /// <summary>
        /// Puts a hint back only when the field was left empty, so typed input stays. For the
        /// password boxes, the hint label is shown again instead.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_account)
            {
                if (String.IsNullOrEmpty(tb_account.Text)) {
                    tb_account.Text = "请输入手机号码";
                }
            }
            if (sender == tb_password)
            {
                if (String.IsNullOrEmpty(tb_password.Password))
                {
                    passHintLab.Visibility = Visibility.Visible;
                }
            }
            if (sender == tb_reg_account)
            {
                if(String.IsNullOrEmpty(tb_reg_account.Text))
                {
                    tb_reg_account.Text = "请输入手机号码";
                }
            }
            if (sender == tb_code)
            {
                if(String.IsNullOrEmpty(tb_code.Text))
                {
                    tb_code.Text = "请输入验证码";
                }
            }
            if (sender == tb_reg_password)
            {
                if (String.IsNullOrEmpty(tb_reg_password.Password))
                {
                    passHintLab_reg.Visibility = Visibility.Visible;
                }
            }
            if (sender == tb_invite_code)
            {
                if(String.IsNullOrEmpty(tb_invite_code.Text))
                {
                    tb_invite_code.Text = "输入好友邀请码（可不填）";
                }
            }
        }

        /// <summary>
        /// Checks the login form in order and stops at the first problem with an error dialog. The
        /// order is: account missing or still the hint, account failing AccelTools' phone-number
        /// check, then an empty password.
        /// </summary>
        private Boolean CheckInput()
        {
            if (String.IsNullOrEmpty(tb_account.Text) || tb_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入您的账号", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            } 
            if (!AccelTools.IsValidChinesePhoneNumber(tb_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (String.IsNullOrEmpty(tb_password.Password))
            {
                MessageBox.Show(this, "请输入您的密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same pattern as CheckInput, with a verification-code check added. The invite code is not
        /// checked here because Register_Click treats it as optional.
        /// </summary>
        private Boolean CheckRegisterInput() {
            if (String.IsNullOrEmpty(tb_reg_account.Text) || tb_reg_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (!AccelTools.IsValidChinesePhoneNumber(tb_reg_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (String.IsNullOrEmpty(tb_code.Text) || tb_code.Text.Equals("请输入验证码"))
            {
                MessageBox.Show(this, "请输入验证码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (String.IsNullOrEmpty(tb_reg_password.Password))
            {
                MessageBox.Show(this, "请输入要设置的密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles both login buttons. Device login skips CheckInput and sends a null parameter
        /// dictionary, while account login validates first and sends username and password. If
        /// CheckInput fails, nothing changes on screen except its dialog. Otherwise the login-side
        /// buttons stay disabled until Success or Failure calls HideLoading.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (sender == bt_device_login)
            {
                ShowLoading("登录中");
                bt_device_login.Content = "正在登录中";
                bt_device_login.IsEnabled = false;
                bt_login.IsEnabled = false;
                bt_to_register.IsEnabled = false;
                // The request is built and started on a thread-pool task. Success and Failure
                // therefore queue their UI work through the dispatcher instead of touching
                // controls directly.
                await Task.Run(() =>
                {
                    GGBHttp http = new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                        MyConfig.APP_VERSION_CODE, null, this);
                    http.HostAsyncRequest();
                });
            }
            else if (sender == bt_login && CheckInput())
            {
                ShowLoading("登录中");
                bt_login.IsEnabled = false;
                bt_device_login.IsEnabled = false;
                bt_to_register.IsEnabled = false;
                // Control values are read here on the UI thread, before the task starts, because
                // the controls cannot be accessed from inside Task.Run.
                String userName = tb_account.Text;
                String userPwd = tb_password.Password;
                Dictionary<String, Object> dict = new Dictionary<string, object>() {
                    { "username", userName }, 
                    { "password", userPwd }
                };
                await Task.Run(() =>
                {
                    GGBHttp http = new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                        MyConfig.APP_VERSION_CODE, dict, this);
                    http.HostAsyncRequest();
                });
            }
        }

        /// <summary>
        /// Requests an SMS code for the register phone number. Only the phone checks from
        /// CheckRegisterInput apply here, since the code and password are not needed to send the
        /// request.
        /// </summary>
        private async void Code_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(tb_reg_account.Text) || tb_reg_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return ;
            }
            if (!AccelTools.IsValidChinesePhoneNumber(tb_reg_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return ;
            }
            // The button is locked and the countdown started before the request is sent. A failed
            // request therefore still leaves the button locked for the full 60 seconds, because
            // Failure for "get_sms" only shows a dialog.
            bt_code.IsEnabled = false;
            TimeCount = 60;
            CodeTimer.IsEnabled = true;
            CodeTimer.Start();
            Dictionary<string, object> dict = new Dictionary<string, object>() {
                    { "username", tb_reg_account.Text}
                };
            await Task.Run(() =>
            {
                GGBHttp sendCode = new GGBHttp("get_sms", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                    MyConfig.APP_VERSION_CODE, dict, this);
                sendCode.HostAsyncRequest();
            });
        }

        /// <summary>
        /// Switches to the login form. The register borders are greyed first so that no highlight
        /// remains when that form is shown again.
        /// </summary>
        private void ToLogin_Click(object sender, RoutedEventArgs e)
        {
            SolidColorBrush InActiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            border3.BorderBrush = InActiveBrush;
            border4.BorderBrush = InActiveBrush;
            border5.BorderBrush = InActiveBrush;
            border6.BorderBrush = InActiveBrush;

            gridLogin.Visibility = Visibility.Visible;
            gridRegister.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Mirror of ToLogin_Click: greys the two login borders, then shows the register form.
        /// </summary>
        private void ToRegister_Click(object sender, RoutedEventArgs e)
        {
            SolidColorBrush InActiveBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            border1.BorderBrush = InActiveBrush;
            border2.BorderBrush = InActiveBrush;

            gridLogin.Visibility = Visibility.Hidden;
            gridRegister.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Registers once CheckRegisterInput passes. The invite code is sent only when the field
        /// holds something other than its hint; an empty field or the hint leaves the key out.
        /// bt_register and bt_to_login stay disabled until HideLoading runs from a callback.
        /// </summary>
        private async void Register_Click(object sender, RoutedEventArgs e)
        {
            if (CheckRegisterInput())
            {
                ShowLoading("注册中");
                bt_register.Content = "正在注册中";
                bt_register.IsEnabled = false;
                bt_to_login.IsEnabled = false;
                String inviteCode = tb_invite_code.Text ;
                Dictionary<string, object> dict;
                if (String.IsNullOrEmpty(inviteCode) || inviteCode.Equals("输入好友邀请码（可不填）"))
                {
                    dict = new Dictionary<string, object>(){
                        {"username",tb_reg_account.Text},
                        {"password", tb_reg_password.Password},
                        {"code", tb_code.Text }
                    };
                } else
                {
                    dict = new Dictionary<string, object>(){
                        {"username",tb_reg_account.Text},
                        {"password", tb_reg_password.Password},
                        {"code", tb_code.Text},
                        {"invite_code", inviteCode}
                    };
                }
                
                await Task.Run(() =>
                {
                    GGBHttp http = new GGBHttp("register", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                        MyConfig.APP_VERSION_CODE, dict, this);
                    http.HostAsyncRequest();
                });
            }

        }


        /// <summary>
        /// Shared end step for login and register. The raw response is encrypted with
        /// AccelTools.Encrypt2String and saved through AccelConfig, then AccelTools.SetUser is
        /// called and User is checked. A null User keeps this window open with an error dialog.
        /// Otherwise UIMain becomes the application's main window before this one closes.
        /// </summary>
        private void DoneLogin(String result) {
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
            AccelTools.SetUser();
            if (AccelTools.User != null)
            {
                UIMain mainWindow = new UIMain();
                Application.Current.MainWindow = mainWindow;
                mainWindow.Show();
                this.Close();
            } else
            {
                MessageBox.Show(this, "用户信息解析错误，无法进入主界面", "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        #region 实现ICallback接口的两个方法
        /// <summary>
        /// Called with the key of the finished request. Only login and register lead to a visible
        /// change; a successful get_sms changes nothing, since its countdown is already running.
        /// BeginInvoke queues the work on this window's dispatcher, so controls are only touched
        /// from the UI thread.
        /// </summary>
        public void Success(String key, String result)
        {
            if (key.Equals("login") || key.Equals("register"))
            {
                this.Dispatcher.BeginInvoke(() => {
                    HideLoading();
                    DoneLogin(result);
                }, null);
            }
        }
        /// <summary>
        /// Each key gets its own dialog title. get_sms skips HideLoading because Code_Click never
        /// shows the overlay or disables the action buttons. Other keys are ignored.
        /// </summary>
        public void Failure(String key, String error)
        {
            if (key.Equals("login"))
            {
                this.Dispatcher.BeginInvoke(() => { 
                    HideLoading();
                    MessageBox.Show(this, error, "登录失败!", MessageBoxButton.OK, MessageBoxImage.Error);
                }, null);
            } else if (key.Equals("register"))
            {
                this.Dispatcher.BeginInvoke(() => {
                    HideLoading();
                    MessageBox.Show(this, error, "注册失败!", MessageBoxButton.OK, MessageBoxImage.Error);
                }, null);
            }
            else if (key.Equals("get_sms"))
            {
                this.Dispatcher.BeginInvoke(() => {
                    MessageBox.Show(this, error, "获取失败!", MessageBoxButton.OK, MessageBoxImage.Error);
                }, null);
            }
        }
        #endregion


        /// <summary>
        /// Resets the caption and enabled state of every action button at once, not only those the
        /// finished request changed, so it serves any key. bt_code is left alone because the timer
        /// owns its lockout.
        /// </summary>
        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;

            bt_register.Content = "立即注册";
            bt_login.Content = "立即登录";
            bt_device_login.Content = "设备登录";
            bt_to_register.IsEnabled = true;
            bt_device_login.IsEnabled = true;
            bt_to_login.IsEnabled = true;
            bt_login.IsEnabled = true;
            bt_register.IsEnabled = true;
        }

        /// <summary>
        /// Shows the overlay with the given caption. The spinner inside it is already animating
        /// from Window_Loaded.
        /// </summary>
        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        /// <summary>
        /// Deferred through the dispatcher until the window has loaded. When AccelTools.User holds
        /// a non-empty password, the login form is filled in and its hint is hidden. It also starts
        /// the spinner: img_loading turns from 0 to 360 degrees every 2 seconds, forever, around
        /// the point (20,20) in its own coordinates. After that, ShowLoading only has to make the
        /// overlay visible.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                if (AccelTools.User != null && AccelTools.User.Value<string>("password").Length > 0)
                {
                    tb_account.Text = AccelTools.User.Value<string>("username");
                    tb_password.Password = AccelTools.User.Value<string>("password");
                    passHintLab.Visibility = Visibility.Hidden;
                }

                RotateTransform rotateTransform = new RotateTransform() { CenterX = 20, CenterY = 20 };
                img_loading.RenderTransform = rotateTransform;
                System.Windows.Media.Animation.DoubleAnimation doubleAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)));
                doubleAnimation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);
            }, null);
             
        }
    }
}
