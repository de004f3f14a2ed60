/*
 * Loads an order page into the embedded browser, using a link read from the decrypted local
 * config. When the config has a "link" object with a non-empty "order" URL, it appends the user's
 * token, brand, channel, type=1 and a fresh request id as query parameters and navigates there. A
 * missing link, an empty order URL, or any exception while reading config or user data hides the
 * browser and shows the empty panel instead.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using ZXAccel;
using ZXAccel.http;
using System;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIShareDetail.xaml 的交互逻辑
    /// </summary>
    public partial class UIShareDetail : Window
    {
        public UIShareDetail()
        {
            InitializeComponent();
        }

        //==============================
        //页面相关函数
        //==============================
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject jobConfig = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                JObject linkObj = jobConfig.Value<JObject>("link");
                if(linkObj != null)
                {
                    // A new GUID is generated on every load, so each navigation carries a distinct
                    // rid.
                    string requestID = Guid.NewGuid().ToString();
                    string linkOrder = linkObj.Value<string>("order");
                    if (!string.IsNullOrEmpty(linkOrder))
                    {
                        string token = AccelTools.User.Value<string>("token");
                        // Replaces '=', '+' and '/', which have special meaning in a query string;
                        // e.g. "ab+/c=" becomes "ab-_c@".
                        token = token.Replace("=", "@").Replace("+", "-").Replace("/", "_");
                        string pubParams = $"?t={token}&b={MyConfig.APP_BRAND}&type=1&channel={MyConfig.APP_CHANNEL}&rid={requestID}";
                        // The parameters begin with '?', so linkOrder is used as a URL without its
                        // own query string.
                        string url = linkOrder + pubParams;
                        webBrowser.Navigate(url);
                    }
                    else
                    {
                        webBrowser.Visibility = Visibility.Collapsed;
                        gridEmpty.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    webBrowser.Visibility = Visibility.Collapsed;
                    gridEmpty.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // The catch takes every exception, so decryption or parse errors end in the same
                // empty state as a missing link.
                webBrowser.Visibility = Visibility.Collapsed;
                gridEmpty.Visibility = Visibility.Visible;
            }
        }
    }
}
