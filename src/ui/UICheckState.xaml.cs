/*
 * Opens web pages in the system's default browser from button clicks, and has a helper that
 * downloads a page as text with a timeout.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GarbeRio.ui
{
    /// <summary>
    /// UICheckState.xaml 的交互逻辑
    /// </summary>
    public partial class UICheckState : Window
    {
        public UICheckState()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void IP111_Click(object sender, RoutedEventArgs e)
        {
            string navigateUri = "http://ip111.cn";

            try
            {
                // UseShellExecute hands the address to the shell, which opens it in the default
                // browser. Any failure to launch is ignored.
                Process.Start(new ProcessStartInfo(navigateUri) { UseShellExecute = true });
            }
            catch { }
        }

        private async void YouTuBe_Click(object sender, RoutedEventArgs e)
        {
            string url = "https://m.youtube.com";

            // Unlike IP111_Click, this handler has no try/catch, so a launch failure reaches the
            // caller.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private async Task<string> DownloadWebsiteAsync(string url, int timeoutMilliseconds)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = timeoutMilliseconds;

            // The nested using blocks dispose the reader, the stream and then the response, even
            // when reading throws.
            using (WebResponse response = await request.GetResponseAsync())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
