/*
 * Shows the user's purchase history in a window. On load it starts a spinning loading icon and
 * sends a "buy_list" request on a worker thread, passing the window itself as the callback.
 * Success and Failure react only to that key. Each switches to the UI dispatcher, hides the
 * loading grid, and then either fills the list or shows an error dialog. ShowList turns the JSON
 * "list" array into PayedHistoryBean rows, or reveals the empty panel when the array has no items.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Media;
using ZXAccel;
using ZXAccel.http;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIPayHistory.xaml 的交互逻辑
    /// </summary>
    public partial class UIPayHistory : Window, ICallBack
    {
        public UIPayHistory()
        {
            InitializeComponent();
        }

        //======================
        //页面相关函数
        //======================
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //加载列表
            LoadHistory();

            //加载动画==>载入图片-滚动动画
            RotateTransform rotateTransform = new RotateTransform
            {
                CenterX = 10,
                CenterY = 10
            };
            // The rotation centre (10,10) is in the icon's own coordinates, so it spins about that
            // point rather than its top-left corner.
            iv_loading.RenderTransform = rotateTransform;

            // One full turn every 3 seconds, repeated indefinitely.
            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(3),
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        //==============
        //网络请求函数
        //==============
        private async void LoadHistory()
        {
            // The request starts on a thread-pool thread so the window stays responsive; the
            // result arrives through Success or Failure, not through this await.
            await Task.Run(() =>
            {
                new GGBHttp("buy_list", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }

        private void ShowList(string source)
        {
            JObject jobTemp = JObject.Parse(source);
            JArray ja = jobTemp.Value<JArray>("list");
            // An empty array shows the empty panel and returns, leaving PayedList untouched.
            if (ja.Count == 0)
            {
                gridEmpty.Visibility = Visibility.Visible;
                return;
            }
            gridEmpty.Visibility = Visibility.Collapsed;

            List<PayedHistoryBean> list = new List<PayedHistoryBean>();
            for (int i = 0; i < ja.Count; i++)
            {
                JObject jo = ja[i].Value<JObject>();
                // Every field is read as a string. OrderPackage combines title and money, e.g.
                // title "Month" with money "30" gives "Month（￥30.00）".
                PayedHistoryBean eBean = new PayedHistoryBean
                {
                    OrderNo = "单号: " + jo.Value<string>("orders_no"),
                    OrderDate = jo.Value<string>("success_time"),
                    OrderMoney = jo.Value<string>("money"),
                    OrderPackage = $"{jo.Value<string>("title")}（￥{jo.Value<string>("money")}.00）",
                };
                list.Add(eBean);
            }
            // Assigning ItemsSource replaces whatever the list showed before.
            PayedList.ItemsSource = list;
        }

        //隐藏加载动画
        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Collapsed;
        }

        #region 回调

        public void Success(string key, string result)
        {
            // Results for any other key are ignored.
            if (key.Equals("buy_list"))
            {
                //隐藏加载进度
                Dispatcher.BeginInvoke(() =>
                {
                    // This runs on the window's dispatcher because WPF controls may only be
                    // changed on their owning thread; the loading grid is hidden before the list
                    // or empty panel appears.
                    HideLoading();
                    ShowList(result);

                });
            }
        }

        public void Failure(string key, string error)
        {
            //连接服务器失败
            if (key.Equals("buy_list"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    //隐藏加载进度
                    HideLoading();
                    // The error text from the request is shown unchanged in a modal dialog owned
                    // by this window.
                    MessageBox.Show(this, error, "加载错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        #endregion

    }
}
