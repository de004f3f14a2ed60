/*
 * Collects a phone number and password, checks them locally and sends a "login" request through
 * GGBHttp from a Task.Run task. The window is its own ICallBack and receives the reply in Success
 * or Failure. Those may run off the UI thread, so both post their work to the Dispatcher. A good
 * reply is encrypted and saved, the user is set, the main window is refreshed and this window
 * closes. A failure shows the error and re-enables the login button. The account box shows its own
 * placeholder text, while the password box relies on a separate hint label.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarbeRio;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIInviteLogin.xaml 的交互逻辑
    /// </summary>
    public partial class UIInviteLogin : Window, ICallBack
    {
        /// <summary>
        /// May be null; it is only used through ?. so a login still completes without a main window
        /// to refresh.
        /// </summary>
        private UIMain caller;
        public UIInviteLogin(UIMain caller)
        {
            InitializeComponent();
            this.caller = caller;
        }

        /// <summary>
        /// Shared by both input boxes. Placeholder text is cleared only when it is exactly
        /// "请输入手机号码", so a typed number is kept. The focused field's border (border1 for account,
        /// border2 for password) turns orange and the other resets to #35496f.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush orangeBrush = new SolidColorBrush(System.Windows.Media.Colors.Orange);
            SolidColorBrush normalBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));

            if (sender == tb_account)
            {
                if (tb_account.Text.Equals("请输入手机号码"))
                {
                    tb_account.Text = "";
                }
                this.border1.BorderBrush = orangeBrush;
                this.border2.BorderBrush = normalBrush;
            }
            if (sender == tb_password)
            {
                this.passHintLab.Visibility = Visibility.Hidden;
                this.border1.BorderBrush = normalBrush;
                this.border2.BorderBrush = orangeBrush;
            }
        }
        /// <summary>
        /// Puts the placeholder back when the account is left empty. For the password it shows
        /// passHintLab instead, since a PasswordBox has no text placeholder.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_account && string.IsNullOrEmpty(tb_account.Text))
            {
                tb_account.Text = "请输入手机号码";
            }

            if (sender == tb_password && string.IsNullOrEmpty(tb_password.Password))
            {
                this.passHintLab.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 账号验证
        /// </summary>
        /// <returns></returns>
        private bool CheckInput()
        {

            // The placeholder counts as empty here, so this literal must stay identical to the one
            // in the focus handlers.
            if (string.IsNullOrEmpty(tb_account.Text) || tb_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入您的账号", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // Format is checked only after the empty test, so an empty box gets the "enter
            // account" message rather than the format one.
            if (!ZXAccel.http.AccelTools.IsValidChinesePhoneNumber(tb_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(tb_password.Password))
            {
                MessageBox.Show(this, "请输入您的密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Nothing changes when CheckInput fails. Otherwise the button stays disabled until
        /// HideLoading runs from Success or Failure, so a second click cannot start a second login
        /// meanwhile.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                ShowLoading("登录中");
                bt_login.IsEnabled = false;
                string strAccount = tb_account.Text;
                string strPassword = tb_password.Password;
                Dictionary<string, object> dict = new Dictionary<string, object>() {
                    { "username",strAccount },//用户名
                    { "password",strPassword }, //密码
                };

                // No result comes back here; the reply arrives later through Success or Failure
                // with the key "login".
                await Task.Run(() => {
                    GGBHttp http = new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, dict, this);
                    http.HostAsyncRequest();
                });
            }
        }

        private void DoneLogin(string result)
        {
            // The raw reply is stored encrypted before SetUser runs. If User is still null
            // afterwards, the window stays open with the button already re-enabled by HideLoading.
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
            AccelTools.SetUser();
            if (AccelTools.User != null)
            {
                caller?.RefreshUserControls();
                this.Close();
            }
            else
            {
                MessageBox.Show(this, "用户信息解析错误，无法进入主界面", "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void Success(string key, string result)
        {
            // The key filter ignores callbacks that belong to other requests.
            if (key.Equals("login")) {
                this.Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    DoneLogin(result);
                });
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("login"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    // HideLoading runs first so the spinner is gone and the button re-enabled
                    // before the modal message blocks.
                    HideLoading();
                    MessageBox.Show(this, error, "登录失败!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
            bt_login.IsEnabled = true;
        }
        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the loading spinner: img_loading turns 0 to 360 degrees about (20,20) every 2
            // seconds, repeating forever.
            this.Dispatcher.BeginInvoke(() =>
            {
                RotateTransform rotateTransform = new RotateTransform();
                rotateTransform.CenterX = 20; // 设置旋转中心
                rotateTransform.CenterY = 20; // 设置旋转中心
                img_loading.RenderTransform = rotateTransform;
                System.Windows.Media.Animation.DoubleAnimation rotationAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2))); // 设置动画时长和旋转角度范围
                rotationAnimation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation); // 开始动画
            });
        }
    }
}
