/*
 * Shows an offered upgrade, downloads the installer into the user's TEMP folder and then runs it
 * while ending every GarbeRio process. The upgrade button builds a DownloadModel whose DownAction
 * updates the progress label and bar. DownloadFileData starts an asynchronous request that carries
 * that model, and AsyncComplete streams the body to disk on a background thread, reporting whole
 * percents. When DownAction sees 100, RunUpdate starts the installer once and kills the matching
 * processes. An upgrade with UpType 1 cannot be declined: cancel is hidden, and closing the window
 * exits the program.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Authentication;
using System.IO;
using System.Net;
using System.Windows.Forms;
using ZXAccel;
using ZXAccel.http;
using Button = System.Windows.Controls.Button;
using System.Printing.IndexedProperties;
using ZXAccel.resolve;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIUpgrade.xaml 的交互逻辑
    /// </summary>
    public partial class UIUpgrade : Window
    {
        /// <summary>
        /// Only the info constructor sets this field, and ButtonClick, DownloadFileData and
        /// Window_Closing all read it.
        /// </summary>
        private readonly UpgradeInfo upgradeInfo;
        /// <summary>
        /// 安装程序文件名
        /// </summary>
        string applicationFile;
        public UIUpgrade()
        {
            InitializeComponent();
        }

        public UIUpgrade(UpgradeInfo info)
        {
            InitializeComponent();
            upgradeInfo = info;//保存当前状态
            upLab.Text = info.UpDesc;
            // UpType 1 counts as mandatory, so the user's only ways out are the upgrade or closing
            // the window, which Window_Closing turns into an exit.
            if (info.UpType == 1)
            {
                this.btCancel.Visibility = Visibility.Hidden;
            }
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender == this.btUpgrade)
            {
                ((Button)sender).Visibility = Visibility.Hidden;
                this.btCancel.Visibility = Visibility.Hidden;
                this.jinduLab.Visibility = Visibility.Visible;
                this.progressBar.Visibility = Visibility.Visible;
                // The text after the last slash becomes the file name: a URL ending in
                // /dl/setup.exe gives setup.exe.
                applicationFile = upgradeInfo.UpUrl.Substring(upgradeInfo.UpUrl.LastIndexOf('/') + 1);
                string filePath = GetTempFolder() + "\\" + applicationFile;
                var model = new DownloadModel()
                {
                    FileName = filePath,
                    DownAction = (sum, cur) =>
                    {
                        // AsyncComplete calls DownAction on a background thread, so the control
                        // updates and RunUpdate are queued onto the window's dispatcher.
                        this.Dispatcher.BeginInvoke(() =>
                            {
                                this.jinduLab.Content = $"正在下载 {cur.ToString()}%";
                                this.progressBar.Value = cur;
                                // The percent is cut to an int, so 99.9 shows as 99. The value 100
                                // arrives only once every byte counted in ContentLength has been
                                // read, and the file is already closed by then.
                                if (cur == 100)
                                {
                                    RunUpdate();
                                }
                            });
                    }
                };
                DownloadFileData(model);
            }
            if (sender == this.btCancel)
            {
                this.Close();
                // These are exact type checks, so an owner derived from UISplash or UIMain matches
                // neither branch.
                if (this.Owner.GetType() == typeof(UISplash))
                {
                    ((UISplash)this.Owner).ShowLogin();
                }
                if (this.Owner.GetType() == typeof(UIMain))
                {
                    ((UIMain)this.Owner).gridMask.Visibility = Visibility.Hidden;
                }
            }
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // For a mandatory upgrade, closing the window by any means ends the whole process with
            // exit code 0.
            if (upgradeInfo.UpType == 1)
            {
                Environment.Exit(0);
            }
        }
        private void DownloadFileData(DownloadModel model)
        {
            var request = (HttpWebRequest)WebRequest.Create(upgradeInfo.UpUrl);
            // AsyncComplete receives only the model as its state and needs this request to call
            // EndGetResponse.
            model.Req = request;
            request.BeginGetResponse(new AsyncCallback(AsyncComplete), model);
        }
        /// <summary>
        /// 原来方式的文件下载,已无效
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="action"></param>
        public void DownloadFileData(string filename, Action<int, int> action)
        {
            try
            {
                RemoveSetupFile();
                var request = (HttpWebRequest)WebRequest.Create(upgradeInfo.UpUrl);
                //绕过缓存从源地址拉
                request.Proxy = null;
                request.BeginGetResponse(new AsyncCallback(AsyncComplete), request);
            }
            catch (Exception e)
            {
                // The box is shown on the window's thread, and OK is its only button, so
                // dismissing it exits the program.
                this.Dispatcher.BeginInvoke(() => {
                    if (System.Windows.MessageBox.Show(this, "升级包下载失败,请退出重试", "升级失败!", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        Environment.Exit(0);
                    }
                });
            }
        }
        /// <summary>
        /// 收到响应后下载升级包
        /// </summary>
        /// <param name="asyncResult"></param>
        private void AsyncComplete(IAsyncResult asyncResult)
        {
            var model = (DownloadModel)asyncResult.AsyncState;
            try
            {
                // This runs on a thread-pool thread. EndGetResponse throws for failed requests and
                // error statuses, and those exceptions, like file errors below, land in the catch.
                using var response = model.Req.EndGetResponse(asyncResult) as HttpWebResponse;
                float percent;
                long totalBytes = response.ContentLength;
                long downloadedBytes = 0;
                using Stream stream = response.GetResponseStream();
                using Stream fs = new FileStream(model.FileName, FileMode.Create);
                // The body is copied in 1024-byte chunks. With ContentLength 2048 and full reads,
                // the first chunk reports 50. On the second, the next read returns 0, the file is
                // closed and 100 is reported.
                byte[] bytes = new byte[1024];
                var readSize = stream.Read(bytes, 0, bytes.Length);
                while (readSize > 0)
                {
                    downloadedBytes = readSize + downloadedBytes;
                    fs.Write(bytes, 0, readSize);
                    readSize = stream.Read(bytes, 0, bytes.Length);
                    if (readSize == 0)
                    {
                        // The installer runs at 100 percent, so the file is closed before that.
                        fs.Close();
                    }
                    percent = (float)downloadedBytes / totalBytes * 100;
                    model.DownAction((int)totalBytes, (int)percent);
                }
                fs.Close();
                stream.Close();
            }
            catch (Exception e)
            {
                this.Dispatcher.BeginInvoke(() => {
                    if (System.Windows.MessageBox.Show(this, "升级包下载失败,请退出重试", "升级失败!", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK) == MessageBoxResult.OK)
                    {
                        Environment.Exit(0);
                    }
                });
            }
        }
        /// <summary>
        /// 获取用户的临时文件夹
        /// </summary>
        /// <returns></returns>
        private string GetTempFolder()
        {
            // TEMP must be set, and FullName gives the absolute form of the path it holds.
            return new System.IO.DirectoryInfo(Environment.GetEnvironmentVariable("TEMP")).FullName;
        }
        /// <summary>
        /// 移除下载包
        /// </summary>
        private void RemoveSetupFile()
        {
            // Errors are swallowed, so a file in use or a missing folder does not stop the caller.
            try
            {
                string tempPath = new System.IO.DirectoryInfo(Environment.GetEnvironmentVariable("TEMP")).FullName;
                if (File.Exists(tempPath + "\\" + applicationFile))
                {
                    File.Delete(tempPath + "\\" + applicationFile);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 开始进行升级操作
        /// </summary>
        private void RunUpdate()
        {
            //关闭进程并升级
            try
            {
                Process[] processes = Process.GetProcesses();
                // The installer is started once, however many copies of the client are closed.
                bool installerStarted = false;
                for (int i = 0; i < processes.Length; i++)
                {
                    Process p = processes[i];
                    // Every running process whose name starts with GarbeRio is matched, which can
                    // include more than one client.
                    if (p.ProcessName.StartsWith("GarbeRio"))
                    {
                        // Each match queues its own action with its own p. The actions share
                        // installerStarted and run one at a time on the dispatcher, so only the
                        // first one starts the installer, and it does so before its kill.
                        this.Dispatcher.BeginInvoke(() =>
                        {
                            Process installer = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = GetTempFolder() + "\\" + applicationFile,//调用安装程序
                                    WorkingDirectory = GetTempFolder(),//设置在临时文件夹执行安装程序
                                    UseShellExecute = true,//是否将外壳用来启动进程
                                    CreateNoWindow = true,//是否不创建窗口
                                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal//设置进程运行窗口模式
                                }
                            };
                            if (!installerStarted)
                            {
                                installer.Start();
                                installerStarted = true;
                            }
                            AccelTools.Delay(100);
                            p.Kill();
                        });
                    }
                }
            }
            catch(Exception e)
            {
                // The try covers only enumerating and queuing. A failed Start or Kill inside a
                // queued action is raised later on the dispatcher, outside this try.
                this.Dispatcher.BeginInvoke(() => System.Windows.MessageBox.Show(this, e.Message));
            }
        }
    }
}
