using System.Windows;
using System.Windows.Media.Effects;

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

        /// <summary>
        /// The soft glow round a focused input, in the focus colour.
        /// </summary>
        internal static Effect FocusGlow()
        {
            return new DropShadowEffect { BlurRadius = 12, ShadowDepth = 0, Opacity = 0.35, Color = Colors.Focus };
        }
    }
}
