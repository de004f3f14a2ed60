/*
 * Lets the user bind a friend's invite code, then reloads the user's data and closes. Submit_Click
 * sends the code as an "invite" request with this window as the callback, and Success and Failure
 * branch on the request key. A successful invite starts a "user_info" request, whose result is
 * encrypted and saved before the caller window is refreshed. The submit button stays disabled from
 * the time the request is sent until an invite failure re-enables it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIInviteCode.xaml 的交互逻辑
    /// </summary>
    public partial class UIInviteCode : Window, ICallBack
    {
        /// <summary>
        /// Only the second constructor sets this, and both user_info callback branches call
        /// RefreshUserControls on it.
        /// </summary>
        private UIMain caller;
        public UIInviteCode()
        {
            this.InitializeComponent();
        }
        public UIInviteCode(UIMain caller)
        {
            this.InitializeComponent();
            this.caller = caller;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued through the dispatcher so the spinner animation starts after the loaded
            // handler has returned.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                RotateTransform rotate = new RotateTransform();
                // The image rotates around its local point (20,20) rather than its top-left
                // corner.
                rotate.CenterX = 20;
                rotate.CenterY = 20;
                this.img_loading.RenderTransform = rotate;
                // A full turn every two seconds, repeated forever, is 180 degrees per second.
                DoubleAnimation animation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
            }));
        }

        /// <summary>
        /// The placeholder is cleared only if it is still the exact text, so typed input survives
        /// refocusing.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush colorBrush = new SolidColorBrush(Colors.Blue);
            if (this.tb_invite_code.Text.Equals("请输入好友邀请码"))
            {
                this.tb_invite_code.Text = "";
            }
            this.border1.BorderBrush = colorBrush;
        }

        /// <summary>
        /// Restores the placeholder only when the box is empty, and greys the border highlight set
        /// on focus.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.tb_invite_code.Text))
            {
                this.tb_invite_code.Text = "请输入好友邀请码";
            }
            SolidColorBrush colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0"));
            this.border1.BorderBrush = colorBrush;
        }
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // The placeholder text counts as empty input. The same string is used in TextBoxFocus
            // and TextBoxLostFocus, so all three must match.
            if (string.IsNullOrEmpty(this.tb_invite_code.Text) || this.tb_invite_code.Text.Equals("请输入好友邀请码"))
            {
                System.Windows.MessageBox.Show(this, "请输入好友邀请码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Disabling the button blocks a second submit while a request is pending.
            this.bt_submit.IsEnabled = false;
            ShowLoading("检测邀请码");

            var dict = new Dictionary<string, object>()
            {
                { "invite_code", this.tb_invite_code.Text }
            };
            // Builds the request and starts HostAsyncRequest on a thread-pool thread, so the
            // invite callbacks marshal to the UI thread with BeginInvoke.
            await Task.Run(() =>
            {
                new GGBHttp("invite", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
            });
        }
        /// <summary>
        /// Called from the invite success handler, so the loading overlay comes back with a new
        /// label.
        /// </summary>
        private void GetUserInfo()
        {
            ShowLoading("更新用户信息");
            new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
        }
        private void HideLoading()
        {
            this.gridLoading.Visibility = Visibility.Hidden;
        }
        private void ShowLoading(string toast)
        {
            this.gridLoading.Visibility = Visibility.Visible;
            this.lab_loading.Content = toast;
        }
        public void Failure(string key, string error)
        {
            if (key.Equals("invite"))
            {
                // Hides the overlay, re-enables submit and shows the server's error text so the
                // user can retry.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    HideLoading();
                    this.bt_submit.IsEnabled = true;
                    System.Windows.MessageBox.Show(this, error, "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            else if (key.Equals("user_info"))
            {
                // Even if the refresh fails, the window refreshes the caller and closes because
                // the invite is already bound.
                HideLoading();
                this.caller.RefreshUserControls();
                this.Close();
            }
        }

        public void Success(string key, string result)
        {
            if (key.Equals("invite"))
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    HideLoading();
                    MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(this, "邀请码绑定成功", "系统提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // Both branches call GetUserInfo, so user info is refreshed whatever button
                    // closes the box.
                    if (messageBoxResult == MessageBoxResult.OK)
                    {
                        GetUserInfo();
                    }
                    else
                    {
                        GetUserInfo();
                    }
                }));
            }
            else if (key.Equals("user_info"))
            {
                HideLoading();
                // The raw response is encrypted before it is stored, and SetUser runs only after
                // that save.
                AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
                AccelTools.SetUser();
                this.caller.RefreshUserControls();
                this.Close();
            }
        }
    }
}
