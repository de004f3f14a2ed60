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
    }
}
