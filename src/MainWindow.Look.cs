using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace AIModelStudioWpf
{
    /// <summary>
    /// The window's shared look: brushes, shadows and the glass button that the cards and rows
    /// outside the window use too.
    /// </summary>
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// WPF tries these families in order, so each glyph comes from the first installed family
        /// that has it.
        /// </summary>
        internal static readonly System.Windows.Media.FontFamily AppleChineseFont =
            new System.Windows.Media.FontFamily("PingFang SC, Hiragino Sans GB, Heiti SC, Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
        /// <summary>
        /// Does nothing unless the button's RenderTransform is already a ScaleTransform. A new
        /// BeginAnimation replaces the running one, so quick hover and press changes continue from
        /// the current value.
        /// </summary>
        private static void AnimateButton(System.Windows.Controls.Button button, double scale, double opacity) {
            var transform = button.RenderTransform as ScaleTransform;
            if (transform == null) return;
            var duration = new Duration(TimeSpan.FromMilliseconds(120));
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, duration));
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, duration));
            button.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, duration));
        }

        private static ControlTemplate RoundedButtonTemplate(double radius) {
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Runs from top-left to bottom-right with the middle colour at 45%.
        /// </summary>
        internal static LinearGradientBrush DiagonalBrush(Color top, Color middle, Color bottom)
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(top, 0), new GradientStop(middle, .45), new GradientStop(bottom, 1)
                }
            };
        }

        internal static Brush AppBackgroundBrush()
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Colors.AppBackground, 0),
                    new GradientStop(Color.FromRgb(250, 246, 249), .42),
                    new GradientStop(Color.FromRgb(237, 242, 248), 1)
                }
            };
        }

        internal static Brush SurfaceBrush()
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(255, 254, 251), 0),
                    new GradientStop(Colors.Surface, .62),
                    new GradientStop(Color.FromRgb(248, 244, 247), 1)
                }
            };
        }

        internal static Brush EdgeBrush()
        {
            return new SolidColorBrush(Colors.Border);
        }

        internal static DropShadowEffect PanelShadow()
        {
            return new DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Direction = 315, Opacity = 0.12, Color = Colors.Shadow };
        }

        internal static DropShadowEffect ButtonShadow(bool primary)
        {
            return new DropShadowEffect
            {
                BlurRadius = primary ? 18 : 10,
                ShadowDepth = primary ? 4 : 2,
                Direction = 315,
                Opacity = primary ? 0.20 : 0.08,
                Color = primary ? Colors.PrimaryShadow : Colors.Shadow
            };
        }

        /// <summary>
        /// The corner radius is capped at 14 whatever radius is passed.
        /// </summary>
        private static Border Glass(double x, double y, double w, double h, double radius)
        {
            Border border = new Border
            {
                Width = w,
                Height = h,
                CornerRadius = new CornerRadius(Math.Min(radius, 14)),
                BorderThickness = new Thickness(1),
                BorderBrush = EdgeBrush(),
                Background = SurfaceBrush(),
                Effect = PanelShadow()
            };
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            return border;
        }

        internal static Button GlassButton(string text, double x, double y, double w, double h, bool primary)
        {
            Button button = new Button
            {
                Content = text,
                Width = w,
                Height = h,
                FontSize = primary ? 16 : 14.5,
                FontWeight = primary ? FontWeights.Bold : FontWeights.SemiBold,
                FontFamily = AppleChineseFont,
                Foreground = new SolidColorBrush(primary ? Colors.PrimaryText : Colors.Text),
                Background = primary ? DiagonalBrush(Color.FromRgb(240, 209, 137), Colors.Primary, Color.FromRgb(180, 132, 54)) : new SolidColorBrush(Colors.Surface),
                BorderBrush = new SolidColorBrush(primary ? Colors.Primary : Colors.Border),
                BorderThickness = new Thickness(1),
                FocusVisualStyle = null,
                Template = RoundedButtonTemplate(primary ? 10 : 9),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
                Effect = ButtonShadow(primary)
            };
            button.MouseEnter += delegate { AnimateButton(button, 1.03, .92); };
            button.MouseLeave += delegate { AnimateButton(button, 1.0, 1.0); };
            button.PreviewMouseDown += delegate { AnimateButton(button, 0.97, .96); };
            // On release, the hover values come back only if the pointer is still over the button.
            button.PreviewMouseUp += delegate { AnimateButton(button, button.IsMouseOver ? 1.03 : 1.0, button.IsMouseOver ? .92 : 1.0); };
            Canvas.SetLeft(button, x);
            Canvas.SetTop(button, y);
            return button;
        }
    }

    /// <summary>The font families of the window's text, for controls built outside it.</summary>
    internal static class FontNames
    {
        public static string Ui()
        {
            return MainWindow.AppleChineseFont.Source;
        }
    }
}
