/*
 * Builds a rounded row whose grid holds a label and a right-aligned track with a knob inside it.
 * The IsChecked setter alone recolours the track and moves the knob, and both the constructor and
 * the row's click handler go through it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIModelStudioWpf
{
    /// <summary>
    /// A settings row with a label and an on/off switch. A click anywhere on the row flips it.
    /// </summary>
    internal sealed class ToggleBox : Border
    {
        private readonly Border _track;
        private readonly Ellipse _knob;
        private bool _isChecked;

        public ToggleBox(string text, bool isChecked)
        {
            CornerRadius = new CornerRadius(14);
            BorderThickness = new Thickness(1);
            BorderBrush = MainWindow.EdgeBrush();
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            Cursor = Cursors.Hand;
            Grid grid = new Grid();
            Child = grid;
            grid.Children.Add(new TextBlock
            {
                Text = text ?? "",
                FontSize = 21,
                FontFamily = new FontFamily(FontNames.Ui()),
                Foreground = new SolidColorBrush(Colors.Text),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(26, 0, 100, 0)
            });
            // The label's right margin of 100 covers the 52-wide track plus its 26 margin, so long
            // text stops before the switch.
            _track = new Border { Width = 52, Height = 28, CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 26, 0) };
            // The 22-high knob fits the 28-high track with 3 spare on each side, so at either end
            // it sits 3 in from the edge.
            _knob = new Ellipse { Width = 22, Height = 22, Fill = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 3, 0) };
            _track.Child = _knob;
            grid.Children.Add(_track);
            MouseLeftButtonUp += delegate { IsChecked = !IsChecked; };
            // The starting value goes through the setter, not straight into _isChecked, so the
            // track colour and knob side are right from first display.
            IsChecked = isChecked;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                _track.Background = new SolidColorBrush(value ? Colors.Primary : Colors.Border);
                _knob.HorizontalAlignment = value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            }
        }
    }
}
