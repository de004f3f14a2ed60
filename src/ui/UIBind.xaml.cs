/*
 * A window that binds a phone number and password to the user's account. It checks input and
 * requests an SMS code, then sends the bind request. Both requests go through GGBHttp on a worker
 * thread with this window as the ICallBack. Success and Failure dispatch on the request key
 * ("get_sms" or "user_bind") and post UI changes through the Dispatcher. Text boxes hold their
 * hint text as placeholder content, so every check treats the hint as empty. A one-second timer
 * counts TimeCount down to re-enable the code button. After a successful bind, DoneBind saves the
 * result, refreshes the caller and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    public partial class UIBind : Window, ICallBack, IComponentConnector
    {
        /// <summary>
        /// Main window, whose user controls are refreshed after a successful bind.
        /// </summary>
        private UIMain caller;

        /// <summary>
        /// Ticks once a second while the code button is locked after a request.
        /// </summary>
        private DispatcherTimer CodeTimer;

        /// <summary>
        /// Seconds left before the code button is usable again. Code_Click resets it to 60.
        /// </summary>
        private int TimeCount = 60;

        public UIBind(UIMain caller)
        {
            InitializeComponent();
            this.caller = caller;
            CodeTimer = new DispatcherTimer();
            CodeTimer.Interval = TimeSpan.FromSeconds(1);
            CodeTimer.Tick += CodeTimer_Tick;
        }

        private void CodeTimer_Tick(object sender, EventArgs e)
        {
            TimeCount--;
            // Starting from 60, the first tick shows 59秒 and the 60th tick reaches 0, which stops
            // the timer and restores the button label.
            if (TimeCount <= 0)
            {
                CodeTimer.IsEnabled = false;
                bt_code.IsEnabled = true;
                bt_code.Content = "获取验证码";
                CodeTimer.Stop();
            }
            else
            {
                bt_code.Content = TimeCount + "秒";
            }
        }

        /// <summary>
        /// Also re-enables the bind button and restores its label, undoing what Bind_Click set.
        /// </summary>
        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
            bt_bind.Content = "立即绑定";
            bt_bind.IsEnabled = true;
        }

        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        /// <summary>
        /// Colors the focused field's border orange and resets the other three to #35496f. border3
        /// to border6 belong to phone, code, password and invite code, in that order.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush orangeBrush = new SolidColorBrush(Colors.Orange);
            SolidColorBrush normalBrush =
                new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            if (sender == tb_reg_account)
            {
                // Clears the box only while it still shows the hint, so text the user typed is
                // kept.
                if (tb_reg_account.Text.Equals("请输入手机号码"))
                {
                    tb_reg_account.Text = "";
                }

                border3.BorderBrush = orangeBrush;
                border4.BorderBrush = normalBrush;
                border5.BorderBrush = normalBrush;
                border6.BorderBrush = normalBrush;
            }

            if (sender == tb_code)
            {
                if (tb_code.Text.Equals("请输入验证码"))
                {
                    tb_code.Text = "";
                }

                border3.BorderBrush = normalBrush;
                border4.BorderBrush = orangeBrush;
                border5.BorderBrush = normalBrush;
                border6.BorderBrush = normalBrush;
            }

            if (sender == tb_reg_password)
            {
                // The password box has no hint text of its own. A separate label lies over it and
                // is hidden on focus.
                passHintLab_bind.Visibility = Visibility.Hidden;
                border3.BorderBrush = normalBrush;
                border4.BorderBrush = normalBrush;
                border5.BorderBrush = orangeBrush;
                border6.BorderBrush = normalBrush;
            }

            if (sender == tb_invite_code)
            {
                if (tb_invite_code.Text.Equals("输入好友邀请码（可不填）"))
                {
                    tb_invite_code.Text = "";
                }

                border3.BorderBrush = normalBrush;
                border4.BorderBrush = normalBrush;
                border5.BorderBrush = normalBrush;
                border6.BorderBrush = orangeBrush;
            }
        }

        /// <summary>
        /// Puts the hint back only when a field is left truly empty. Whitespace stays and is not
        /// treated as empty.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_reg_account && string.IsNullOrEmpty(tb_reg_account.Text))
            {
                tb_reg_account.Text = "请输入手机号码";
            }

            if (sender == tb_code && string.IsNullOrEmpty(tb_code.Text))
            {
                tb_code.Text = "请输入验证码";
            }

            if (sender == tb_reg_password && string.IsNullOrEmpty(tb_reg_password.Password))
            {
                passHintLab_bind.Visibility = Visibility.Visible;
            }

            if (sender == tb_invite_code && string.IsNullOrEmpty(tb_invite_code.Text))
            {
                tb_invite_code.Text = "输入好友邀请码（可不填）";
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, showing one message box. The invite
        /// code is optional and unchecked, and the password only has to be non-empty.
        /// </summary>
        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(tb_reg_account.Text) || tb_reg_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (!AccelTools.IsValidChinesePhoneNumber(tb_reg_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (string.IsNullOrEmpty(tb_code.Text) || tb_code.Text.Equals("请输入验证码"))
            {
                MessageBox.Show(this, "请输入验证码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            if (string.IsNullOrEmpty(tb_reg_password.Password))
            {
                MessageBox.Show(this, "请输入要设置的密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs only a valid phone number, since the code and password are not sent with the SMS
        /// request.
        /// </summary>
        private async void Code_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(tb_reg_account.Text) || tb_reg_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            if (!AccelTools.IsValidChinesePhoneNumber(tb_reg_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The button is locked and the countdown started before the request. A second click
            // cannot send another request until the countdown ends or Failure restores the button.
            bt_code.IsEnabled = false;
            TimeCount = 60;
            CodeTimer.IsEnabled = true;
            CodeTimer.Start();
            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                ["username"] = tb_reg_account.Text
            };
            // The request runs on a thread-pool thread. Its outcome arrives through Success or
            // Failure with key get_sms, not through this await.
            await Task.Run(delegate
            {
                new GGBHttp("get_sms", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
            });
        }

        private async void Bind_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                // The overlay is hidden again in Success or in the user_bind branch of Failure.
                ShowLoading("绑定账号中");
                bt_bind.IsEnabled = false;
                // Control values are read here on the UI thread because the worker thread below
                // must not touch controls.
                string phone = tb_reg_account.Text;
                string pwd = tb_reg_password.Password;
                string code = tb_code.Text;
                string inviteCode = tb_invite_code.Text;
                Dictionary<string, object> dict;
                // When the field is empty or still shows the hint, the invite_code key is left out
                // of the request entirely.
                if (string.IsNullOrEmpty(inviteCode) || inviteCode.Equals("输入好友邀请码（可不填）"))
                {
                    dict = new Dictionary<string, object>
                    {
                        ["username"] = phone,
                        ["password"] = pwd,
                        ["code"] = code
                    };
                }
                else
                {
                    dict = new Dictionary<string, object>
                    {
                        ["username"] = phone,
                        ["password"] = pwd,
                        ["code"] = code,
                        ["invite_code"] = inviteCode
                    };
                }

                await Task.Run(delegate
                {
                    // The outcome comes back through Success or Failure with key user_bind.
                    new GGBHttp("user_bind", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
                });
            }
        }

        private void DoneBind(string result)
        {
            // The raw server result is encrypted before it is saved, and then AccelTools.SetUser
            // is called.
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
            AccelTools.SetUser();
            // Both branches refresh the caller and close the window, so the outcome does not
            // depend on how the message box is dismissed.
            if (MessageBox.Show(this, "账号绑定成功，点击确定返回到主界面", "系统提升", MessageBoxButton.OK, MessageBoxImage.Asterisk) ==
                MessageBoxResult.OK)
            {
                caller.RefreshUserControls();
                Close();
            }
            else
            {
                caller.RefreshUserControls();
                Close();
            }
        }

        /// <summary>
        /// Callbacks can arrive off the UI thread, so control access is posted through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        public void Success(string key, string result)
        {
            // Keys other than user_bind and get_sms are ignored.
            if (key.Equals("user_bind"))
            {
                base.Dispatcher.BeginInvoke(new Action(delegate
                {
                    HideLoading();
                    DoneBind(result);
                }));
            }
            else if (key.Equals("get_sms"))
            {
                base.Dispatcher.BeginInvoke(new Action(delegate
                {
                    MessageBox.Show(this, "验证码已发送，请注意查收", "系统提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }));
            }
        }

        public void Failure(string key, string error)
        {
            // Stops the countdown and restores the code button so the user can request again at
            // once.
            if (key.Equals("get_sms"))
            {
                base.Dispatcher.BeginInvoke(new Action(delegate
                {
                    bt_code.IsEnabled = true;
                    bt_code.Content = "获取验证码";
                    CodeTimer.IsEnabled = false;
                    CodeTimer.Stop();
                    MessageBox.Show(this, error, "获取失败!", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
            else if (key.Equals("user_bind"))
            {
                // The bind's own error is shown, so a wrong code is not reported as a bind.
                base.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Only this path and Success hide the loading overlay that Bind_Click showed.
                    HideLoading();
                    MessageBox.Show(this, error, "绑定失败!", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The spinner image turns about the point (20, 20), one full turn every two seconds.
            // It starts once at load and is never stopped.
            RotateTransform rotateTransform = new RotateTransform();
            rotateTransform.CenterX = 20.0;
            rotateTransform.CenterY = 20.0;
            img_loading.RenderTransform = rotateTransform;
            DoubleAnimation doubleAnimation = new DoubleAnimation(0.0, 360.0, new Duration(TimeSpan.FromSeconds(2.0)));
            doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);
        }
    }
}
