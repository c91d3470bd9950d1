using System.Windows;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The window's texts come through here; the text is returned unchanged.
        /// </summary>
        private static string T(string text)
        {
            return text;
        }
    }
}
