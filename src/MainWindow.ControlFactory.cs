/*
 * Builds the window's WPF controls in code: control templates assembled from
 * FrameworkElementFactory trees, styled text boxes, combo boxes and capsule check boxes, and
 * helpers that put text and controls at absolute positions on Canvas pages. Factory methods return
 * configured controls, and placement helpers such as Place, Field and SettingsField size them and
 * add them to _operationPage, _settingsPage or a given canvas. Visual state lives on the controls:
 * event handlers swap brushes and effects on focus, check and hover, and text areas keep their
 * placeholder in Tag. The last methods move the account session between started and blocked states
 * through shared fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf {
    internal sealed partial class MainWindow : Window {
        /// <summary>
        /// WPF reads the comma-separated list as a fallback chain, so each glyph comes from the
        /// first listed family that is installed and can draw it. Every text helper here and
        /// FontNames.Ui share this one instance.
        /// </summary>
        internal static readonly System.Windows.Media.FontFamily AppleChineseFont =
            new System.Windows.Media.FontFamily("PingFang SC, Hiragino Sans GB, Heiti SC, Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
        /// <summary>
        /// Static, so one lock object is shared by every MainWindow instance.
        /// </summary>
        private static readonly object OutputArchiveLock = new object();
        /// <summary>
        /// Runs only when the button's RenderTransform is already a ScaleTransform; otherwise it
        /// returns early and the opacity is not animated either. Each DoubleAnimation has only a
        /// target value, so it starts from the current animated value. A call made mid-animation
        /// therefore retargets smoothly over 120 ms instead of jumping.
        /// </summary>
        private static void AnimateButton(System.Windows.Controls.Button button, double scale, double opacity) {
            var transform = button.RenderTransform as ScaleTransform;
            if (transform == null) return;
            var duration = new Duration(TimeSpan.FromMilliseconds(120));
            transform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, duration));
            transform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, duration));
            button.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, duration));
        }

        /// <summary>
        /// The border takes its background, border brush and thickness from the button, and the
        /// presenter is centered in it. The template has no triggers, so hover and press looks must
        /// come from code such as AnimateButton. The button's Padding is not bound and does not
        /// move the content.
        /// </summary>
        private static ControlTemplate RoundedButtonTemplate(double radius) {
            var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            // RelativeSource.TemplatedParent binds to the button the template is applied to, so
            // one template serves buttons with different colors.
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            // A ContentPresenter inside a ContentControl template picks up the templated parent's
            // Content by default, so no Content binding is needed here.
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// The ScrollViewer must be named PART_ContentHost because TextBox looks up that part to
        /// host its editing surface. The border thickness is fixed at 1, whatever the box's own
        /// BorderThickness is.
        /// </summary>
        private static ControlTemplate RoundedTextBoxTemplate(double radius, bool multiline) {
            var template = new ControlTemplate(typeof(System.Windows.Controls.TextBox));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            var viewer = new FrameworkElementFactory(typeof(ScrollViewer));
            viewer.Name = "PART_ContentHost";
            // Multiline boxes take their inner spacing from the box's Padding and fill the height.
            // Single-line boxes ignore Padding and use a fixed 16-pixel side margin with a
            // 22-pixel row centered vertically.
            if (multiline) {
                viewer.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
                viewer.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
            } else {
                viewer.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 16, 0));
                viewer.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
                viewer.SetValue(FrameworkElement.HeightProperty, 22.0);
            }
            border.AppendChild(viewer);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Has no border or background of its own, only the PART_ContentHost viewer stretched over
        /// the whole control.
        /// </summary>
        private static ControlTemplate PlainTextBoxTemplate() {
            var template = new ControlTemplate(typeof(System.Windows.Controls.TextBox));
            var viewer = new FrameworkElementFactory(typeof(ScrollViewer));
            viewer.Name = "PART_ContentHost";
            viewer.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Stretch);
            viewer.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
            template.VisualTree = viewer;
            return template;
        }

        /// <summary>
        /// The grid stacks its children in order: the toggle fills the whole area and takes clicks,
        /// then the selected-item presenter, the arrow glyph and the popup are drawn over it.
        /// </summary>
        private static ControlTemplate GlassComboTemplate() {
            var template = new ControlTemplate(typeof(System.Windows.Controls.ComboBox));
            var grid = new FrameworkElementFactory(typeof(Grid));
            var toggle = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.ToggleButton));
            toggle.SetValue(UIElement.FocusableProperty, false);
            toggle.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            toggle.SetBinding(Control.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            // A TwoWay binding lets a click on the toggle open or close the drop-down and lets the
            // toggle follow IsDropDownOpen when code changes it.
            toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay });
            toggle.SetValue(Control.TemplateProperty, ComboToggleTemplate());
            grid.AppendChild(toggle);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // The 34-pixel right margin leaves room for the arrow, which sits 16 pixels from the
            // right edge.
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 34, 0));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            // SelectionBoxItem is the ComboBox's copy of the selected item for display in the
            // closed box; without this binding the closed combo would show nothing.
            content.SetBinding(ContentPresenter.ContentProperty, new Binding("SelectionBoxItem") { RelativeSource = RelativeSource.TemplatedParent });
            grid.AppendChild(content);
            var arrow = new FrameworkElementFactory(typeof(TextBlock));
            arrow.SetValue(TextBlock.TextProperty, "⌄");
            arrow.SetValue(TextBlock.FontSizeProperty, 11.0);
            arrow.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.Muted));
            arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 16, 2));
            grid.AppendChild(arrow);
            var popup = new FrameworkElementFactory(typeof(System.Windows.Controls.Primitives.Popup));
            // ComboBox looks up PART_Popup to manage the drop-down, so the name must stay.
            popup.Name = "PART_Popup";
            // With no PlacementTarget set, the popup places itself against its parent, here the
            // grid, so it opens just below the combo.
            popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
            // AllowsTransparency lets the rounded corners of the surface border show transparency
            // instead of a rectangular backdrop.
            popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
            popup.SetValue(UIElement.FocusableProperty, false);
            popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, new Binding("IsDropDownOpen") { RelativeSource = RelativeSource.TemplatedParent });
            var surface = new FrameworkElementFactory(typeof(Border));
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            surface.SetValue(Border.BackgroundProperty, SurfaceBrush());
            surface.SetValue(Border.BorderBrushProperty, EdgeBrush());
            surface.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            surface.SetValue(Border.PaddingProperty, new Thickness(6));
            var viewer = new FrameworkElementFactory(typeof(ScrollViewer));
            viewer.SetValue(ScrollViewer.CanContentScrollProperty, true);
            // This fixed 280 caps the list height. The template does not bind MaxDropDownHeight,
            // so only this value limits it.
            viewer.SetValue(FrameworkElement.MaxHeightProperty, 280.0);
            // The ItemsPresenter is where the ComboBox lays out its items; without it the
            // drop-down would be empty.
            var presenter = new FrameworkElementFactory(typeof(ItemsPresenter));
            viewer.AppendChild(presenter);
            surface.AppendChild(viewer);
            popup.AppendChild(surface);
            grid.AppendChild(popup);
            template.VisualTree = grid;
            return template;
        }

        /// <summary>
        /// The edge comes from EdgeBrush(), so the combo's own BorderBrush and BorderThickness do
        /// not reach this border; only Background is bound.
        /// </summary>
        private static ControlTemplate ComboToggleTemplate() {
            var template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.ToggleButton));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, EdgeBrush());
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Each item gets 40 pixels of minimum height and 14/8 pixels of padding, which
        /// ComboItemTemplate applies as the presenter's margin. The style has no triggers, so
        /// selected and hovered items keep the Surface background.
        /// </summary>
        private static System.Windows.Style ComboItemStyle() {
            return new System.Windows.Style(typeof(System.Windows.Controls.ComboBoxItem)) {
                Setters = {
                    new Setter(Control.FontFamilyProperty, AppleChineseFont),
                    new Setter(Control.FontSizeProperty, 15.0),
                    new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Text)),
                    new Setter(Control.PaddingProperty, new Thickness(14, 8, 14, 8)),
                    new Setter(FrameworkElement.MinHeightProperty, 40.0),
                    new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Surface)),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Control.TemplateProperty, ComboItemTemplate())
                }
            };
        }

        /// <summary>
        /// The rounded border paints the item's Background, and the content is left-aligned inside
        /// the item's Padding.
        /// </summary>
        private static ControlTemplate ComboItemTemplate() {
            var template = new ControlTemplate(typeof(System.Windows.Controls.ComboBoxItem));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            presenter.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            border.AppendChild(presenter);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// Shorthand for the overload below with left alignment.
        /// </summary>
        private static void Text(Canvas canvas, string text, double x, double y, double w, double h, double size, FontWeight weight, Color color) {
            Text(canvas, text, x, y, w, h, size, weight, color, System.Windows.TextAlignment.Left);
        }

        /// <summary>
        /// The text block gets a fixed box of w by h at (x, y), so long text wraps or is clipped by
        /// that box rather than growing it.
        /// </summary>
        private static void Text(Canvas canvas, string text, double x, double y, double w, double h, double size, FontWeight weight, Color color, System.Windows.TextAlignment alignment) {
            var t = CreateText(text, x, y, w, h, size, weight, color);
            t.TextAlignment = alignment;
            canvas.Children.Add(t);
        }

        /// <summary>
        /// Builds and positions the text block without adding it to any canvas; the caller owns
        /// adding it, as SettingsInfoField does.
        /// </summary>
        private static TextBlock CreateText(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color) {
            var t = new TextBlock();
            t.Text = text; t.Width = w; t.Height = h; t.FontSize = size; t.FontWeight = weight; t.FontFamily = AppleChineseFont; t.Foreground = new SolidColorBrush(color); t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
            return t;
        }

        /// <summary>
        /// Every state change and hover event calls ApplyOptionBoxState, and so does the last step
        /// before return. The box therefore shows its unchecked look before any event fires.
        /// FocusVisualStyle is null, so keyboard focus draws no dashed rectangle.
        /// </summary>
        private static CheckBox OptionBox(string text) {
            var box = new CheckBox();
            box.Content = text; box.FontSize = 13; box.FontWeight = FontWeights.SemiBold; box.FontFamily = AppleChineseFont; box.Foreground = new SolidColorBrush(Colors.Text);
            box.Background = SurfaceBrush();
            box.BorderBrush = EdgeBrush();
            box.BorderThickness = new Thickness(1);
            box.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            box.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
            box.Cursor = System.Windows.Input.Cursors.Hand;
            box.FocusVisualStyle = null;
            box.Template = CapsuleCheckBoxTemplate();
            box.Effect = null;
            // Indeterminate is not handled; a null IsChecked counts as off in ApplyOptionBoxState.
            box.Checked += delegate { ApplyOptionBoxState(box); };
            box.Unchecked += delegate { ApplyOptionBoxState(box); };
            box.MouseEnter += delegate { ApplyOptionBoxState(box); };
            box.MouseLeave += delegate { ApplyOptionBoxState(box); };
            ApplyOptionBoxState(box);
            return box;
        }

        /// <summary>
        /// Looks depend only on IsChecked, so the hover handlers reapply the same look. Checked
        /// gives a diagonal gold gradient, the Primary border, PrimaryText and a shadow; unchecked
        /// gives the flat Surface fill, the edge brush and no effect. New brushes are made on each
        /// call.
        /// </summary>
        private static void ApplyOptionBoxState(CheckBox box) {
            bool on = box.IsChecked == true;
            box.Background = on
                ? DiagonalBrush(Color.FromRgb(241, 211, 143), Colors.Primary, Color.FromRgb(184, 135, 57))
                : (Brush)new SolidColorBrush(Colors.Surface);
            box.BorderBrush = on ? new SolidColorBrush(Colors.Primary) : EdgeBrush();
            box.Foreground = new SolidColorBrush(on ? Colors.PrimaryText : Colors.Text);
            box.Effect = on ? ButtonShadow(true) : null;
        }

        /// <summary>
        /// Draws no check glyph, so the check state shows only through the colors
        /// ApplyOptionBoxState sets. Content is bound explicitly because CheckBox content reaches
        /// the presenter only through this binding here.
        /// </summary>
        private static ControlTemplate CapsuleCheckBoxTemplate() {
            var template = new ControlTemplate(typeof(System.Windows.Controls.CheckBox));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            content.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// A null element is ignored, so callers can pass controls that may not exist yet.
        /// </summary>
        private static void MoveY(FrameworkElement element, double y) {
            if (element != null) Canvas.SetTop(element, y);
        }

        /// <summary>
        /// The 10-by-10 dot is placed by its top-left corner, so its center is at (x + 5, y + 5).
        /// It goes on _stage, not on the operation page.
        /// </summary>
        private void AddDot(double x, double y, Color color) {
            var dot = new Ellipse(); dot.Width = 10; dot.Height = 10; dot.Fill = new SolidColorBrush(color); dot.Effect = null; Canvas.SetLeft(dot, x); Canvas.SetTop(dot, y); _stage.Children.Add(dot);
        }

        /// <summary>
        /// A faint gray rule with alpha 45 out of 255, added to _operationPage.
        /// </summary>
        private void AddLine(double x, double y, double w, double h) {
            var line = new Border(); line.Width = w; line.Height = h; line.Background = new SolidColorBrush(Color.FromArgb(45, 120, 120, 120)); Canvas.SetLeft(line, x); Canvas.SetTop(line, y); _operationPage.Children.Add(line);
        }

        /// <summary>
        /// Puts the slot at (x, y) at its own size; unlike Place, it does not set Width or Height.
        /// </summary>
        private static void AddSlot(Canvas canvas, ImageSlot slot, double x, double y) { Canvas.SetLeft(slot, x); Canvas.SetTop(slot, y); canvas.Children.Add(slot); }

        /// <summary>
        /// Padding is 0 and the single-line template ignores Padding anyway; the text inset comes
        /// from the template's 16-pixel margin.
        /// </summary>
        private static TextBox Input(string text) {
            var box = new TextBox();
            box.Text = text; box.FontSize = 16; box.FontFamily = AppleChineseFont; box.BorderThickness = new Thickness(1);
            box.Background = SurfaceBrush();
            box.Foreground = new SolidColorBrush(Colors.Text);
            box.BorderBrush = new SolidColorBrush(Colors.Border);
            box.Padding = new Thickness(0);
            box.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
            box.Template = RoundedTextBoxTemplate(9, false);
            box.Effect = null;
            // 单击即进入编辑，原生光标和选区能正常显示。
            box.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                // Focus is set only when the box lacks it, and the event is not marked handled, so
                // the same click still places the caret.
                var item = sender as System.Windows.Controls.TextBox;
                if (item != null && !item.IsKeyboardFocusWithin) {
                    item.Focus();
                }
            };
            // The focus border and glow are swapped here instead of by template triggers, and
            // losing focus restores Colors.Border with no effect.
            box.GotKeyboardFocus += delegate { box.BorderBrush = new SolidColorBrush(Colors.Focus); box.Effect = FocusGlow(); };
            box.LostKeyboardFocus += delegate { box.BorderBrush = new SolidColorBrush(Colors.Border); box.Effect = null; };
            return box;
        }

        /// <summary>
        /// Uses the starting text as a placeholder: Tag keeps it, and it shows in the muted color.
        /// Input's focus handlers stay attached and run before the ones added here, which set the
        /// same border and glow again. Text reads back as the placeholder whenever the user left
        /// the box blank, so callers must compare it with Tag.
        /// </summary>
        private static TextBox TextArea(string text) {
            var box = Input(text);
            box.Tag = text;
            box.Foreground = new SolidColorBrush(Colors.Muted);
            box.TextWrapping = TextWrapping.Wrap; box.AcceptsReturn = true; box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; box.Padding = new Thickness(18, 18, 18, 18);
            box.Template = RoundedTextBoxTemplate(10, true);
            box.Effect = null;
            box.GotKeyboardFocus += delegate {
                // The comparison is ordinal and exact, so if the user typed text equal to the
                // placeholder, it is cleared on the next focus as well.
                if (String.Equals(box.Text, (string)box.Tag, StringComparison.Ordinal)) { box.Text = String.Empty; box.Foreground = new SolidColorBrush(Colors.Text); }
                box.BorderBrush = new SolidColorBrush(Colors.Focus); box.Effect = FocusGlow();
            };
            box.LostKeyboardFocus += delegate {
                // Example: TextArea("Describe") shows muted text; focusing clears it, typing two
                // spaces and leaving puts "Describe" back in muted color. An empty starting text
                // gives an empty Tag, which is restored the same way.
                if (String.IsNullOrWhiteSpace(box.Text)) { box.Text = (string)box.Tag; box.Foreground = new SolidColorBrush(Colors.Muted); }
                box.BorderBrush = new SolidColorBrush(Colors.Border); box.Effect = null;
            };
            return box;
        }

        /// <summary>
        /// Same placeholder behavior as TextArea, but the scroll bar is disabled and the padding is
        /// tighter, 14 by 8.
        /// </summary>
        private static TextBox NoScrollTextArea(string text) {
            var box = TextArea(text);
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            box.Padding = new Thickness(14, 8, 14, 8);
            return box;
        }

        /// <summary>
        /// The viewer is looked up on each wheel event, so the template must be applied by then;
        /// all three text box templates here supply a ScrollViewer named PART_ContentHost.
        /// </summary>
        private static void EnableTextBoxMouseWheelScroll(TextBox box) {
            if (box == null) return;
            box.PreviewMouseWheel += delegate(object sender, MouseWheelEventArgs e) {
                var viewer = box.Template != null ? box.Template.FindName("PART_ContentHost", box) as ScrollViewer : null;
                if (viewer != null && (viewer.ScrollableHeight > 0 || viewer.ExtentHeight > viewer.ViewportHeight)) {
                    // One wheel notch has Delta 120 and moves 40 pixels. Delta is negative when
                    // scrolling down, so at offset 100 a -120 delta gives 140, then the value is
                    // clamped to the range 0 to ScrollableHeight.
                    double next = viewer.VerticalOffset - e.Delta / 120.0 * 40;
                    next = Math.Max(0, Math.Min(viewer.ScrollableHeight, next));
                    viewer.ScrollToVerticalOffset(next);
                    // The event is marked handled only when the box can scroll. Otherwise it
                    // passes on, so an outer scroller can still scroll.
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Falls back to the first value when selected is not in the list. An empty array throws at
        /// values[0], and a null array throws in the loop.
        /// </summary>
        private static ComboBox Combo(string[] values, string selected) {
            var c = new ComboBox();
            foreach (string v in values) {
                c.Items.Add(v);
            }
            c.SelectedItem = Array.IndexOf(values, selected) >= 0 ? selected : values[0];
            c.FontSize = 15; c.FontFamily = AppleChineseFont;
            c.BorderThickness = new Thickness(1);
            c.Background = SurfaceBrush();
            c.Foreground = new SolidColorBrush(Colors.Text);
            c.BorderBrush = new SolidColorBrush(Colors.Border);
            c.Padding = new Thickness(16, 8, 28, 8);
            c.Template = GlassComboTemplate();
            c.ItemContainerStyle = ComboItemStyle();
            // The template does not bind this value; the ScrollViewer in GlassComboTemplate caps
            // the list at 280 on its own.
            c.MaxDropDownHeight = 280;
            c.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
                var item = sender as System.Windows.Controls.ComboBox;
                // The first click on a closed combo opens it and is marked handled, so the toggle
                // does not also flip it shut. When the list is open, clicks pass through so items
                // and the toggle handle them.
                if (item != null && !item.IsDropDownOpen) {
                    item.Focus();
                    item.IsDropDownOpen = true;
                    e.Handled = true;
                }
            };
            c.Effect = null;
            return c;
        }

        /// <summary>
        /// The label sits 30 pixels above the input in a box 20 pixels wider than the input, and
        /// the input is always 40 pixels tall.
        /// </summary>
        private void Field(string label, System.Windows.Controls.Control input, double x, double y, double w) {
            Text(_operationPage, label, x, y - 30, w + 20, 24, 14, FontWeights.SemiBold, Colors.Text);
            Place(_operationPage, input, x, y, w, 40);
        }

        /// <summary>
        /// Same layout as Field, but on any canvas, and static because it needs no page field.
        /// </summary>
        private static void FieldOn(Canvas canvas, string label, System.Windows.Controls.Control input, double x, double y, double w) {
            Text(canvas, label, x, y - 30, w + 20, 24, 14, FontWeights.SemiBold, Colors.Text);
            Place(canvas, input, x, y, w, 40);
        }

        /// <summary>
        /// The input starts 230 pixels into the row, so rowWidth - 260 leaves a 30-pixel right
        /// margin; a 900-wide row gives a 640-wide input ending at x + 870.
        /// </summary>
        private void SettingsField(string label, System.Windows.Controls.Control input, double x, double y, double rowWidth) {
            SettingsField(label, input, x, y, rowWidth, rowWidth - 260);
        }

        /// <summary>
        /// The row is 84 pixels tall and the 44-pixel input sits at y + 20, leaving 20 pixels above
        /// and below. The row border is added before the label and input so they draw on top of it.
        /// </summary>
        private void SettingsField(string label, System.Windows.Controls.Control input, double x, double y, double rowWidth, double inputWidth) {
            Border row = Glass(x, y, rowWidth, 84, 18);
            _settingsPage.Children.Add(row);
            Text(_settingsPage, label, x + 26, y + 26, 190, 34, 21, FontWeights.Normal, Colors.Text);
            Place(_settingsPage, input, x + 230, y + 20, inputWidth, 44);
        }

        /// <summary>
        /// Same row layout as SettingsField, but with a read-only text that starts empty and is
        /// handed back through value for the caller to fill. Its width is rowWidth - 390, and
        /// longer text is cut with an ellipsis.
        /// </summary>
        private void SettingsInfoField(string label, out System.Windows.Controls.TextBlock value, double x, double y, double rowWidth) {
            Border row = Glass(x, y, rowWidth, 84, 18);
            _settingsPage.Children.Add(row);
            Text(_settingsPage, label, x + 26, y + 26, 190, 34, 21, FontWeights.Normal, Colors.Text);
            value = CreateText(String.Empty, x + 230, y + 26, rowWidth - 390, 34, 19, FontWeights.SemiBold, Colors.Text);
            value.TextTrimming = TextTrimming.CharacterEllipsis;
            _settingsPage.Children.Add(value);
        }

        /// <summary>
        /// Adding to Children throws if the control already has a logical parent, so each control
        /// can be placed only once.
        /// </summary>
        private static void Place(Canvas canvas, FrameworkElement control, double x, double y, double w, double h) {
            control.Width = w; control.Height = h; Canvas.SetLeft(control, x); Canvas.SetTop(control, y); canvas.Children.Add(control);
        }

        private void ResetSessionToLogin() {
            // Clears the account session through ForceClearAccountSession, passing a fixed message
            // for the login screen.
            ForceClearAccountSession("Seessio已退出，请重新登录。");
        }

        /// <summary>
        /// The block flag and reason are cleared before StartAccountBootstrap runs, so the
        /// bootstrap starts with no block recorded.
        /// </summary>
        private void StartApplicationSession() {
            _accountLoginBlocked = false;
            _accountLoginBlockedReason = "";
            StartAccountBootstrap();
        }

        /// <summary>
        /// Sets the block flag and reason before showing the overlay, so the overlay gets the same
        /// reason text that is stored.
        /// </summary>
        private void BlockApplicationForAccountDependency() {
            _accountLoginBlocked = true;
            _accountLoginBlockedReason = "账号功能升级，请重新登录";
            ShowAccountOverlay(_accountLoginBlockedReason);
        }

        /// <summary>
        /// Only the reason is set here; _accountLoginBlocked keeps whatever value it had. The same
        /// text goes to both the overlay and the login status.
        /// </summary>
        private void BlockApplicationForAccountUnavailable() {
            _accountLoginBlockedReason = "账号服务忙，请稍后重试";
            ShowAccountOverlay(_accountLoginBlockedReason);
            SetLoginStatus(_accountLoginBlockedReason);
        }
    }

    /// <summary>The font families of the window's text, for controls built outside it.</summary>
    internal static class FontNames {
        /// <summary>
        /// Returns the font family's Source, the whole comma-separated fallback list as written in
        /// AppleChineseFont, not a single resolved font name.
        /// </summary>
        public static string Ui() {
            return MainWindow.AppleChineseFont.Source;
        }
    }
}
