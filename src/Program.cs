/*
 * Prepares and starts a WPF desktop process. Before any UI exists, it opts the process into DPI
 * awareness, trying newer Win32 calls first and falling back to older ones. It then sets the
 * shared HTTP connection defaults and runs the main window on an STA thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AIModelStudioWpf
{
    internal static class DpiBootstrap
    {
        private static readonly IntPtr DpiAwarenessContextPerMonitorAwareV2 = new IntPtr(-4);
        private static readonly IntPtr DpiAwarenessContextPerMonitorAware = new IntPtr(-3);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        public static void Enable()
        {
            // Each failure or missing export drops through to the next older API, so the newest
            // mode the system supports wins.
            try
            {
                if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2)) return;
                if (SetProcessDpiAwarenessContext(DpiAwarenessContextPerMonitorAware)) return;
            }
            catch { }

            try
            {
                // Value 2 requests per-monitor awareness, and a non-negative HRESULT means
                // success.
                if (SetProcessDpiAwareness(2) >= 0) return;
            }
            catch { }

            try
            {
                // Last resort: system-wide awareness, with its result ignored.
                SetProcessDPIAware();
            }
            catch { }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Read once when the type initializes, so later changes to the environment variable have
        /// no effect.
        /// </summary>
        internal static readonly string PromptServiceUrl = Environment.GetEnvironmentVariable("AIMS_PROMPT_SERVICE_URL") ?? "https://prompt-service.example";
        internal static readonly bool SavePromptFiles = false;

        [STAThread]
        private static void Main()
        {
            // Must run before the Application and window are created, because windows made earlier
            // keep the old DPI mode.
            DpiBootstrap.Enable();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            // Raises the number of concurrent connections allowed per host.
            ServicePointManager.DefaultConnectionLimit = 64;
            var app = new Application();
            app.Run(new MainWindow());
        }
    }
}
