using System;
using System.Diagnostics;
using System.Windows;
using ZXAccel;
using ZXAccel.http;

namespace GarbeRio
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private const int SW_RESTORE = 1;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void SetForegroundWindow(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        protected override void OnExit(ExitEventArgs e)
        {
            AccelConfig.SaveSettingConfig();
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscribe before base.OnStartup, because that call raises Startup; subscribing
            // afterwards would mean App_Startup never runs.
            this.Startup += App_Startup;
            base.OnStartup(e);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // More than one process with this name means a copy is already running, so this one
            // defers to it and shuts down.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                RaiseOtherProcess();
                Application.Current.Shutdown();
                return;
            }
        }

        /// <summary>
        /// Brings the running copy's window back and to the front, so a second start shows the
        /// user the client that is already there. The main window is looked up by its title
        /// first, since it may sit hidden in the tray; otherwise the other process's own main
        /// window (the login or splash) is used.
        /// </summary>
        private static void RaiseOtherProcess()
        {
            IntPtr hwnd = FindWindow(null, "加速器");
            if (hwnd == IntPtr.Zero)
            {
                Process current = Process.GetCurrentProcess();
                foreach (Process other in Process.GetProcessesByName(current.ProcessName))
                {
                    if (other.Id != current.Id && other.MainWindowHandle != IntPtr.Zero)
                    {
                        hwnd = other.MainWindowHandle;
                    }
                }
            }
            if (hwnd != IntPtr.Zero)
            {
                ShowWindowAsync(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
            }
        }
    }
}
