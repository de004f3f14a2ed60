/*
 * Share window that reads the stored app config through AccelConfig.ReadConfig, decrypts it with
 * AccelTools.DecryptResult and parses it as JSON. The constructor shows the "link.share" tip text
 * and the user's numeric id as the share code. Copy_Click reads the config again and puts
 * "share.url" on the clipboard. Detail_Click opens UIShareDetail as a modal child.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIShare.xaml 的交互逻辑
    /// </summary>
    public partial class UIShare : Window
    {
        /// <summary>
        /// Any failure here is swallowed, leaving the labels at their XAML defaults. Because the
        /// tip is set before the id is read, a bad id still leaves the tip shown.
        /// </summary>
        public UIShare()
        {
            InitializeComponent();
            try
            {
                string origin = AccelTools.DecryptResult(AccelConfig.ReadConfig());
                JObject jsonObject = JObject.Parse(origin);
                JObject linkObj = jsonObject.Value<JObject>("link");
                if (linkObj != null)
                {
                    var tips = (string)linkObj["share"];
                    this.labTips.Text = tips;
                }
                // The user's id, read as an int, serves as the share code.
                int id = AccelTools.User.Value<int>("id");
                labCode.Text = id.ToString();
            }
            catch (Exception)
            {

            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The config is re-read on every click, so the copied url always matches what is
                // currently stored.
                string origin = AccelTools.DecryptResult(AccelConfig.ReadConfig());
                JObject jsonObject = JObject.Parse(origin);
                JObject shareObj = jsonObject.Value<JObject>("share");
                if (shareObj != null)
                {
                    Clipboard.SetText((string)shareObj["url"]);
                    MessageBox.Show(this, "分享链接已复制成功", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                }
                else
                {
                    // Shown only when there is no share object. A missing url or a busy clipboard
                    // is reported in the catch.
                    MessageBox.Show(this, "分享地址暂未配置", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
            }
            catch (Exception)
            {
                // Also covers decryption or JSON parse failures, since they happen inside the same
                // try.
                MessageBox.Show(this, "分享链接复制失败，请稍后重试", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
            }
        }

        private void Detail_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the detail window closes, and setting Owner keeps that
            // window above this one.
            UIShareDetail shareDetail = new UIShareDetail();
            shareDetail.Owner = this;
            shareDetail.ShowDialog();
        }
    }
}
