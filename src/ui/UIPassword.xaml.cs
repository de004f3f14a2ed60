/*
 * Change-password dialog that validates three password boxes and then runs a two-step request
 * chain through GGBHttp, with this window as the ICallBack. Submit_Click shows the loading overlay
 * and starts "change_password" on a worker task. Success on that key starts "user_info". Its
 * result is saved encrypted to the user config and reloaded through AccelTools.SetUser, and then
 * DoneSubmit stores the new password, refreshes the main window and closes. A failed password
 * change shows the error and keeps the dialog open, while a failed user_info fetch still ends in
 * DoneSubmit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIPassword.xaml 的交互逻辑
    /// </summary>
    public partial class UIPassword : Window, ICallBack
    {
        /// <summary>
        /// Main window whose user controls are refreshed once the password change completes.
        /// </summary>
        private UIMain caller;

        public UIPassword(UIMain caller)
        {
            InitializeComponent();
            this.caller = caller;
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

        /// <summary>
        /// Shared focus handler for the three boxes: it hides the focused box's placeholder label,
        /// colours its border orange and sets the other two borders back to #35496f.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush orangeBrush = new SolidColorBrush(Colors.Orange);
            SolidColorBrush normalBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            if (sender == tb_password1)
            {
                this.passHintLab1.Visibility = Visibility.Hidden;
                this.border1.BorderBrush = orangeBrush;
                this.border2.BorderBrush = normalBrush;
                this.border3.BorderBrush = normalBrush;
            }
            if (sender == tb_password2)
            {
                this.passHintLab2.Visibility = Visibility.Hidden;
                this.border1.BorderBrush = normalBrush;
                this.border2.BorderBrush = orangeBrush;
                this.border3.BorderBrush = normalBrush;
            }
            if (sender == tb_password3)
            {
                this.passHintLab3.Visibility = Visibility.Hidden;
                this.border1.BorderBrush = normalBrush;
                this.border2.BorderBrush = normalBrush;
                this.border3.BorderBrush = orangeBrush;
            }
        }

        /// <summary>
        /// Puts a placeholder back only when the box being left is still empty.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_password1 && string.IsNullOrEmpty(this.tb_password1.Password))
            {
                this.passHintLab1.Visibility = Visibility.Visible;
            }
            if (sender == tb_password2 && string.IsNullOrEmpty(this.tb_password2.Password))
            {
                this.passHintLab2.Visibility = Visibility.Visible;
            }
            if (sender == tb_password3 && string.IsNullOrEmpty(this.tb_password3.Password))
            {
                this.passHintLab3.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with a single message: old password
        /// empty, then new, then confirmation, then mismatch. For example, new "abc" with
        /// confirmation "abd" passes the first three checks and fails the ordinal, case-sensitive
        /// comparison.
        /// </summary>
        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(this.tb_password1.Password))
            {
                MessageBox.Show(this, "原始密码未输入", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(this.tb_password2.Password))
            {
                MessageBox.Show(this, "输入新密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(this.tb_password3.Password))
            {
                MessageBox.Show(this, "再次输入新密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (!string.Equals(this.tb_password2.Password, this.tb_password3.Password))
            {
                MessageBox.Show(this, "新密码输入不一致", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns before showing the overlay if validation fails. The await only covers starting
        /// the request, and the outcome arrives later through Success or Failure.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckInput())
            {
                return;
            }
            ShowLoading("正在提交");
            // Passwords are read here on the UI thread, because the WPF controls cannot be
            // accessed from inside Task.Run.
            string oldPass = this.tb_password1.Password;
            string newPass = this.tb_password2.Password;

            Dictionary<string, object> dict = new Dictionary<string, object>
            {
                {"password_new", newPass},
                {"password_old", oldPass}
            };
            await Task.Run(() =>
            {
                new GGBHttp("change_password", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
            });
        }

        /// <summary>
        /// The result argument is not used. This runs after AccelTools.SetUser, so the password
        /// written into AccelTools.User comes after whatever that reload set.
        /// </summary>
        private void DoneSubmit(string result)
        {
            AccelTools.User["password"] = this.tb_password2.Password;
            this.caller.RefreshUserControls();
            // The window closes as soon as the message box is dismissed.
            if (MessageBox.Show(this, "密码修改成功，点击确定返回到主界面", "系统提升", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                this.Close();
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Callback for both requests, told apart by key, so "change_password" leads into
        /// "user_info" through this same window.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key.Equals("change_password"))
            {
                // Starts the profile fetch from the dispatcher with no parameters and passes this
                // window as the callback, so its reply comes back here under "user_info".
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
                }));
            }
            // Persists the fresh profile encrypted, reloads the user from it, then finishes.
            if (key.Equals("user_info"))
            {
                HideLoading();
                //保存到配置文件
                AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
                AccelTools.SetUser();
                DoneSubmit(result);
            }
        }

        /// <summary>
        /// Only the "change_password" failure keeps the dialog open, showing the error text so the
        /// user can retry.
        /// </summary>
        public void Failure(string key, string error)
        {
            if (key.Equals("change_password"))
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    HideLoading();
                    MessageBox.Show(this, error, "系统错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
            // The password change already succeeded by this point, so a failed profile fetch still
            // completes through DoneSubmit with the error text.
            if (key.Equals("user_info"))
            {
                HideLoading();
                DoneSubmit(error);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Spins the loading image around the point (20,20), turning 0 to 360 degrees every 2
            // seconds, repeating until the window goes away.
            RotateTransform rotateTransform = new RotateTransform();
            //中心点的坐标
            rotateTransform.CenterX = 20;
            rotateTransform.CenterY = 20;
            this.img_loading.RenderTransform = rotateTransform;
            DoubleAnimation rotateAnimation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2));
            rotateAnimation.RepeatBehavior = RepeatBehavior.Forever;
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
        }
    }
}
