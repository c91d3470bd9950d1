using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Null or blank gives false. Matching ignores case and surrounding spaces.
        /// </summary>
        private bool ShouldEnableVideoAutoRefund(string mode)
        {
            string normalized = (mode ?? string.Empty).Trim();
            return string.Equals(normalized, AppText.Auto, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, AppText.LkEnglish, StringComparison.OrdinalIgnoreCase);
        }
    }
}
