/*
 * Lets the user pick two independent connection settings, browser versus driver and global versus
 * part, and shows each choice as one selected radio image per pair. Mode_Click writes the flags
 * into AccelTools.MySetting, but only while the caller's connect button is enabled and its proxy
 * is off. Window_Loaded fills the images from AccelTools.IsGlobal and IsDriver. Window_Closed asks
 * the main window to refresh so it shows the new modes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ZXAccel.http;

namespace GarbeRio.ui
{
    /// <summary>
    /// UIMode.xaml 的交互逻辑
    /// </summary>
    public partial class UIMode : Window
    {
        /// <summary>
        /// Main window that opened this dialog; its connect button and proxyState gate switching,
        /// and RefreshMode is called on it when this window closes.
        /// </summary>
        private UIMain caller;

        public UIMode(UIMain caller)
        {
            InitializeComponent();
            this.caller = caller;
        }

        /// <summary>
        /// One handler serves all four mode buttons, and the identity of sender decides which flag
        /// and which image pair change.
        /// </summary>
        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            // A disabled connect button on the caller means a connect or disconnect is under way,
            // so switching is refused with a warning.
            if (!caller.bt_conn.IsEnabled)
            {
                MessageBox.Show(this, "连接中或断开中无法切换模式", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Even when idle, a live proxy blocks switching until the user disconnects.
            if (caller.proxyState)
            {
                MessageBox.Show(this, "请断开当前连接再切换模式", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (sender == this.bt_mode_browser)
            {
                // With no settings object nothing is stored, but the radio images below still
                // change.
                if (AccelTools.MySetting != null)
                {
                    AccelTools.MySetting.IsDriver = false;
                }
                ResetDriverRadios(img_mode_browser);
            }
            if (sender == this.bt_mode_driver)
            {
                if (AccelTools.MySetting != null)
                {
                    AccelTools.MySetting.IsDriver = true;
                }
                ResetDriverRadios(img_mode_driver);
            }
            if (sender == this.bt_mode_global)
            {
                if (AccelTools.MySetting != null)
                {
                    AccelTools.MySetting.IsGlobal = true;
                }
                ResetGlobalRadios(img_mode_global);
            }
            if (sender == this.bt_mode_part)
            {
                if (AccelTools.MySetting != null)
                {
                    AccelTools.MySetting.IsGlobal = false;
                }
                ResetGlobalRadios(img_mode_part);
            }
        }

        /// <summary>
        /// Paints both browser and driver images unselected, then marks the target, so exactly one
        /// of the pair shows selected when the target belongs to it.
        /// </summary>
        private void ResetDriverRadios(Image target)
        {
            img_mode_browser.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            img_mode_driver.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            target.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_sel.png"));
        }

        /// <summary>
        /// Same pattern for the global and part pair, which is kept apart from the browser and
        /// driver pair.
        /// </summary>
        private void ResetGlobalRadios(Image target)
        {
            img_mode_global.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            img_mode_part.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            target.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_sel.png"));
        }

        /// <summary>
        /// Sets the initial images from AccelTools queries, not from MySetting, so an unset
        /// settings object still yields one selection per pair.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (AccelTools.IsGlobal())
            {
                ResetGlobalRadios(img_mode_global);
            }
            else
            {
                ResetGlobalRadios(img_mode_part);
            }
            if (AccelTools.IsDriver())
            {
                ResetDriverRadios(img_mode_driver);
            }
            else
            {
                ResetDriverRadios(img_mode_browser);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            caller.RefreshMode();
        }
    }
}
