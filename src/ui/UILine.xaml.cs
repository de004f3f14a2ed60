/*
 * Lists selectable lines. On load it requests "line_list" in the background; a successful reply is
 * saved to the local line file. On success and on failure alike the list is rebuilt from that
 * file, so the last saved copy is shown when the request fails. Each entry shows its title and the
 * first ip_list address, and the entry whose id matches the remembered selection is preselected. A
 * click is refused while the main window is connecting, disconnecting or connected. Otherwise the
 * choice is serialized, encrypted and stored in AccelTools.MySetting, and closing the window asks
 * the main window to refresh its line display.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UILine.xaml 的交互逻辑
    /// </summary>
    public partial class UILine : Window, ICallBack
    {
        private UIMain caller;
        /// <summary>
        /// -1 means no remembered line. Otherwise it is the index whose id matched the saved
        /// line_id; it is set only in ShowLine and used to restore the selection when a change is
        /// refused.
        /// </summary>
        private int curLineIndex = -1;
        public UILine(UIMain caller)
        {
            InitializeComponent();
            this.caller = caller;

            // Started in the constructor so the spinner turns while the list loads: a full turn
            // about (10,10) every 3 seconds, forever.
            RotateTransform rotateTransform = new RotateTransform();
            rotateTransform.CenterX = 10; // 设置旋转中心
            rotateTransform.CenterY = 10; // 设置旋转中心
            iv_loading.RenderTransform = rotateTransform;
            System.Windows.Media.Animation.DoubleAnimation rotationAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(3))); // 设置动画时长和旋转角度范围
            rotationAnimation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation); // 开始动画
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing true makes the handler run even after the list has marked the mouse-down
            // event handled.
            LineInfoList.AddHandler(ListBox.MouseDownEvent, new MouseButtonEventHandler(SelectItemLineClick), true);
            LoadLine();
        }

        private void SelectItemLineClick(object sender, RoutedEventArgs e)
        {
            // bt_conn being disabled is treated as connecting or disconnecting. It is tested
            // before proxyState, so that state gets its own message and no selection restore.
            if (!caller.bt_conn.IsEnabled)
            {
                MessageBox.Show(this, "连接中或断开中无法切换模式", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (caller.proxyState)
            {
                MessageBox.Show(this, "请断开当前连接再选择线路", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Reverts the visible selection to the remembered line; with -1 the selection is
                // left as is.
                if (curLineIndex >= 0)
                {
                    LineInfoList.SelectedIndex = curLineIndex;
                }
                return;
            }
            SelectLine_Click();
        }
        /// <summary>
        /// Sends no parameters; the reply arrives through Success or Failure with the key
        /// "line_list".
        /// </summary>
        private async void LoadLine()
        {
            await Task.Run(() =>
            {
                GGBHttp http = new GGBHttp("line_list", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this);
                http.HostAsyncRequest();
            });
        }

        private void ReadLine()
        {
            // Posted to the Dispatcher because it is called from the callbacks. HideLoading runs
            // before the file check, so the spinner goes away even when there is nothing to show.
            this.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    HideLoading();
                    string source = MyConfig.ReadLineFromTxt();
                    if (string.IsNullOrEmpty(source))
                    {
                        MessageBox.Show(this, "未找到相关线路文件，请返回重试", "文件不存在!", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    ShowLine(source);
                }
                catch (Exception ex)
                {
                    // Errors from ShowLine end up here, for example malformed JSON or an entry
                    // whose ip_list is empty.
                    MessageBox.Show(this, "线路加载异常，请返回重试:\n" + ex.ToString(), "加载错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        private void ShowLine(string source)
        {
            // Any failure while decrypting or parsing the remembered selection is swallowed.
            // selectInfo then stays null, nothing is matched and curLineIndex keeps its earlier
            // value.
            string encodeStr = AccelTools.UserSelectLine();
            Dictionary<string, string> selectInfo = null;
            try
            {
                if (!string.IsNullOrEmpty(encodeStr))
                {
                    string decodeStr = AccelTools.DecryptResult(encodeStr);
                    selectInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(decodeStr);
                }
            }
            catch (Exception)
            {
            }
            Random random = new Random();
            // Expects an array of objects with id, title and ip_list, where the first ip_list
            // element has ip and port; later ip_list elements are ignored.
            JArray jsonArray = JArray.Parse(source);
            List<LineInfo> lineList = new List<LineInfo>();
            for (int i = 0; i < jsonArray.Count; i++)
            {
                JObject value = jsonArray[i].Value<JObject>();
                JArray ips = value.Value<JArray>("ip_list");
                JObject ipInfo = ips[0].Value<JObject>();
                // Next(12, 22) yields 12 to 21, drawn anew each time the list is built; for
                // example 15 shows "延时 15.0ms".
                int rndDelay = random.Next(12, 22);
                LineInfo lineInfo = new LineInfo()
                {
                    LineDelay = "延时 " + rndDelay.ToString() + ".0ms",
                    LineIp = ipInfo.Value<string>("ip"),
                    LineName = value.Value<string>("title"),
                    LinePort = ipInfo.Value<string>("port"),
                    LineId = value.Value<string>("id"),
                    LineWifi = "/images/ic_wifi3.png"
                };
                //是否记住了线路
                if (selectInfo != null && selectInfo.ContainsKey("line_id") && selectInfo["line_id"].Equals(value.Value<string>("id")))
                {
                    // For example, a remembered line_id "7" matching the third entry gives
                    // curLineIndex 2; if several entries match, the last one wins.
                    curLineIndex = i;
                }
                lineList.Add(lineInfo);
            }
            this.LineInfoList.ItemsSource = lineList;
            // Set once the items exist; an index set before them is discarded.
            LineInfoList.SelectedIndex = curLineIndex;
        }

        public void ResetItemState()
        {
            // Only warns when connected; it changes no selection or setting.
            if (this.caller.proxyState)
            {
                MessageBox.Show(this, "当前加速已连接，请断开连接后切换线路", "系统提升", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
            }
        }

        private void LineInfoList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Stores the selected entry, then closes the window, which in turn triggers
            // Window_Closed.
            SelectLine_Click();
            this.Close();
        }
        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
        }
        public void Success(string key, string result)
        {
            // Saving first means ReadLine reads the fresh reply. The catch covers only the save
            // and the posting, since ReadLine's own work runs later on the Dispatcher.
            if (key.Equals("line_list"))
            {
                try
                {
                    MyConfig.SaveLineToTxt(result);
                    ReadLine();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "线路异常:" + ex, "错误提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("line_list"))
            {
                // Falls back to the previously saved file; if there is none, ReadLine reports the
                // missing file.
                ReadLine();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Runs on every close, including the double-click path, so the main window always
            // re-reads the chosen line.
            this.caller.RefreshSelectLine();
        }

        private void SelectLine_Click()
        {
            // Nothing is stored when no entry is selected. The "line_id" key is the one ShowLine
            // looks up after decrypting, and when MySetting is null the encrypted value is
            // discarded.
            if (LineInfoList.SelectedIndex >= 0)
            {
                LineInfo info = LineInfoList.SelectedItem as LineInfo;
                Dictionary<string, string> dict = new Dictionary<string, string>() {
                    { "line_id",  info?.LineId},
                    { "line_ip",info?.LineIp},
                    { "line_port",info?.LinePort},
                    { "line_name",info?.LineName},
                };
                string encodeStr = AccelTools.Encrypt2String(JsonConvert.SerializeObject(dict));
                if (AccelTools.MySetting != null)
                {
                    AccelTools.MySetting.SelectLine = encodeStr;
                }
            }
        }

    }
}
