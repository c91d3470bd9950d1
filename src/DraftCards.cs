/*
 * Builds the fixed-size tiles that show one saved draft each, with one Border subclass per draft
 * type (DraftTask, DetailDraft, MainImageDraft, PhysicalImageDraft). Each tile lays out a dot, a
 * title, a menu button and key/value rows at absolute positions on a Canvas. The owner passes a
 * restore callback and a delete callback: clicking the tile or the restore menu item passes the
 * card's current Draft to restore, while the delete item calls delete with no argument, so the
 * owner must already know which draft it removes. UpdateDraft throws away and rebuilds all
 * content, so one card can show a changed draft without new event wiring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Tile for a DraftTask. It is the tallest variant because it adds a divider and a timestamp
    /// under five key/value rows.
    /// </summary>
    internal sealed class DraftCard : Border
    {
        /// <summary>
        /// May be null. Every handler checks it before calling, so a card without a restore action
        /// just ignores clicks.
        /// </summary>
        private readonly Action<DraftTask> _restore;
        /// <summary>
        /// Takes no draft argument, so the owner's delegate must capture which draft to remove.
        /// </summary>
        private readonly Action _delete;

        /// <summary>
        /// Changed only by UpdateDraft. Handlers read it when the event fires, not when they were
        /// attached.
        /// </summary>
        public DraftTask Draft { get; private set; }

        public DraftCard(DraftTask draft, Action<DraftTask> restore, Action delete)
        {
            _restore = restore;
            _delete = delete;
            UpdateDraft(draft);
            // Releasing the left button anywhere on the tile restores the draft, read from Draft
            // at that moment. Attached once here, as UpdateDraft may run again.
            MouseLeftButtonUp += delegate { if (_restore != null) _restore(Draft); };
        }

        /// <summary>
        /// Rebuilds every visual from scratch: it resets the border's own look, then creates a new
        /// Canvas with new brushes, button and menu. Calling it twice leaves only the second
        /// draft's content.
        /// </summary>
        public void UpdateDraft(DraftTask draft)
        {
            Draft = draft;
            // Drops the previous canvas, together with its button and menu, before the new one is
            // built.
            Child = null;
            Width = 240;
            // 230 fits the layout below: rows end at 162 + 22 = 184, the divider sits at 188, and
            // the timestamp runs from 198 to 220.
            Height = 230;
            Margin = new Thickness(0, 0, 0, 18);
            CornerRadius = new CornerRadius(12);
            BorderBrush = new SolidColorBrush(Colors.Border);
            BorderThickness = new Thickness(1);
            // Brush and shadow come from MainWindow on every rebuild rather than being stored on
            // the card.
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            Cursor = Cursors.Hand;

            Canvas canvas = new Canvas();
            Child = canvas;
            Ellipse dot = new Ellipse();
            dot.Width = 10;
            dot.Height = 10;
            dot.Fill = new SolidColorBrush(Colors.Primary);
            dot.Effect = null;
            Canvas.SetLeft(dot, 22);
            Canvas.SetTop(dot, 24);
            canvas.Children.Add(dot);
            // Title spans x 42 to 192 (42 + 150), leaving a gap before the menu button at 198.
            canvas.Children.Add(Label(draft.Title, 42, 17, 150, 26, 15, FontWeights.Bold, Colors.Text));
            Button trigger = new Button();
            trigger.Content = "\u22EE";
            trigger.Width = 30;
            trigger.Height = 24;
            trigger.FontSize = 16;
            trigger.FontWeight = FontWeights.Bold;
            trigger.Foreground = new SolidColorBrush(Colors.Muted);
            trigger.Background = Brushes.Transparent;
            trigger.BorderThickness = new Thickness(0);
            // Null removes the keyboard focus rectangle that WPF would otherwise draw around the
            // button.
            trigger.FocusVisualStyle = null;
            Canvas.SetLeft(trigger, 198);
            Canvas.SetTop(trigger, 16);
            canvas.Children.Add(trigger);

            // A new menu is made on each rebuild. Its items' handlers read Draft and the callback
            // fields at click time.
            ContextMenu menu = new ContextMenu();
            MenuItem restore = new MenuItem { Header = "\u8FD8\u539F\u4E3A\u6211\u7684\u8349\u7A3F" };
            restore.Click += delegate { if (_restore != null) _restore(Draft); };
            MenuItem delete = new MenuItem { Header = "\u5220\u9664\u8349\u7A3F" };
            delete.Click += delegate { if (_delete != null) _delete(); };
            menu.Items.Add(restore);
            menu.Items.Add(delete);
            // Setting ContextMenu also lets a right click on the button open the menu.
            trigger.ContextMenu = menu;
            // A left click opens the same menu directly. Marking Click handled stops that routed
            // event from bubbling to ancestors.
            trigger.Click += delegate(object sender, RoutedEventArgs e) { e.Handled = true; menu.IsOpen = true; };
            // Rows start at y 58 and step down by 26, ending at 162.
            AddPair(canvas, "\u6027\u522B", draft.Gender, 36, 58);
            AddPair(canvas, "\u5E74\u9F84", draft.Age, 36, 84);
            // Count is converted with ToString, unlike the other rows, which take strings as they
            // are.
            AddPair(canvas, "\u6570\u91CF", draft.Count.ToString(), 36, 110);
            AddPair(canvas, "\u6BD4\u4F8B", draft.Ratio, 36, 136);
            AddPair(canvas, "\u98CE\u683C", draft.Style, 36, 162);
            Border divider = new Border();
            divider.Width = 180;
            divider.Height = 1;
            // Alpha 55 of 255 gives a faint line, about 22% opaque.
            divider.Background = new SolidColorBrush(Color.FromArgb(55, 120, 118, 110));
            Canvas.SetLeft(divider, 36);
            Canvas.SetTop(divider, 188);
            canvas.Children.Add(divider);
            // Saved time uses a 24-hour clock with minute precision, placed after a fixed prefix.
            canvas.Children.Add(Label("\u4FDD\u5B58\u65F6\u95F4 " + draft.CreatedAt.ToString("yyyy-MM-dd HH:mm"), 36, 198, 190, 22, 10.5, FontWeights.Normal, Colors.Muted));
        }

        /// <summary>
        /// Key column is 72 wide; the value starts 86 to its right. At x = 36 the value occupies
        /// 122 to 242.
        /// </summary>
        private static void AddPair(Canvas canvas, string key, string value, double x, double y)
        {
            canvas.Children.Add(Label(key, x, y, 72, 22, 12.5, FontWeights.SemiBold, Colors.Muted));
            canvas.Children.Add(Label(value, x + 86, y, 120, 22, 12.5, FontWeights.Normal, Colors.Text));
        }

        /// <summary>
        /// Creates a fixed-size TextBlock at (x, y) on the Canvas. This variant passes text through
        /// unchanged and sets no TextTrimming, so overflowing text gets no ellipsis.
        /// </summary>
        private static TextBlock Label(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color)
        {
            TextBlock label = new TextBlock();
            label.Text = text;
            label.Width = w;
            label.Height = h;
            label.FontSize = size;
            label.FontWeight = weight;
            label.FontFamily = new FontFamily("Microsoft YaHei UI");
            label.Foreground = new SolidColorBrush(color);
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            return label;
        }
    }

    /// <summary>
    /// Tile for a DetailDraft. It has five summary rows and no timestamp, so it is shorter than
    /// DraftCard.
    /// </summary>
    internal sealed class DetailDraftCard : Border
    {
        private readonly Action<DetailDraft> _restore;
        private readonly Action _delete;

        public DetailDraft Draft { get; private set; }

        /// <summary>
        /// Same order as DraftCard: store the callbacks, build the content, then attach a tile
        /// click that restores whatever Draft holds at release time.
        /// </summary>
        public DetailDraftCard(DetailDraft draft, Action<DetailDraft> restore, Action delete)
        {
            _restore = restore;
            _delete = delete;
            UpdateDraft(draft);
            MouseLeftButtonUp += delegate { if (_restore != null) _restore(Draft); };
        }

        /// <summary>
        /// Full rebuild, as in DraftCard. It differs only in the title fallback, the row contents
        /// and the height.
        /// </summary>
        public void UpdateDraft(DetailDraft draft)
        {
            Draft = draft;
            Child = null;
            Width = 240;
            // 206 fits the last row, which starts at 162 and ends at 184.
            Height = 206;
            Margin = new Thickness(0, 0, 0, 18);
            CornerRadius = new CornerRadius(12);
            BorderBrush = new SolidColorBrush(Colors.Border);
            BorderThickness = new Thickness(1);
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            Cursor = Cursors.Hand;

            Canvas canvas = new Canvas();
            Child = canvas;
            Ellipse dot = new Ellipse();
            dot.Width = 10;
            dot.Height = 10;
            dot.Fill = new SolidColorBrush(Colors.Primary);
            dot.Effect = null;
            Canvas.SetLeft(dot, 22);
            Canvas.SetTop(dot, 24);
            canvas.Children.Add(dot);
            // A null or blank Title shows a fixed fallback label instead of an empty heading.
            canvas.Children.Add(Label(string.IsNullOrWhiteSpace(draft.Title) ? "\u6211\u7684\u8349\u7A3F" : draft.Title, 42, 17, 150, 26, 15, FontWeights.Bold, Colors.Text));
            Button trigger = new Button();
            trigger.Content = "\u22EE";
            trigger.Width = 30;
            trigger.Height = 24;
            trigger.FontSize = 16;
            trigger.FontWeight = FontWeights.Bold;
            trigger.Foreground = new SolidColorBrush(Colors.Muted);
            trigger.Background = Brushes.Transparent;
            trigger.BorderThickness = new Thickness(0);
            trigger.FocusVisualStyle = null;
            Canvas.SetLeft(trigger, 198);
            Canvas.SetTop(trigger, 16);
            canvas.Children.Add(trigger);

            ContextMenu menu = new ContextMenu();
            MenuItem restore = new MenuItem { Header = "\u8FD8\u539F\u4E3A\u6211\u7684\u8349\u7A3F" };
            restore.Click += delegate { if (_restore != null) _restore(Draft); };
            MenuItem delete = new MenuItem { Header = "\u5220\u9664\u8349\u7A3F" };
            delete.Click += delegate { if (_delete != null) _delete(); };
            menu.Items.Add(restore);
            menu.Items.Add(delete);
            trigger.ContextMenu = menu;
            trigger.Click += delegate(object sender, RoutedEventArgs e) { e.Handled = true; menu.IsOpen = true; };

            // First row's value is a fixed string, not read from the draft.
            AddPair(canvas, "\u56FE\u7C7B\u578B", "\u5168\u90E8", 36, 58);
            AddPair(canvas, "\u98CE\u683C", draft.StyleName, 36, 84);
            AddPair(canvas, "\u989C\u8272", draft.Color, 36, 110);
            AddPair(canvas, "\u5C3A\u5BF8", draft.SizeInfo, 36, 136);
            // Enabled count gets a unit suffix. A blank BoardEnabled still shows 12, following
            // CountEnabled.
            AddPair(canvas, "\u5DF2\u542F\u7528", CountEnabled(draft.BoardEnabled).ToString() + " \u5F20", 36, 162);
        }

        /// <summary>
        /// Counts the comma-separated parts that exactly equal "1", the mark DetailBoardEnabledText
        /// stores for an enabled board. Parts are not trimmed, so a part with surrounding spaces
        /// does not count. A null or blank string reports 12, but a non-blank string with no match
        /// reports 0.
        /// </summary>
        private static int CountEnabled(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 12;
            int n = 0;
            // For example, "1,0,1" gives 2 and "1,1,0,0" gives 2, but " 1,1" gives 1, since " 1"
            // is not equal to "1".
            foreach (string part in text.Split(','))
            {
                if (part == "1") n++;
            }
            return n;
        }

        /// <summary>
        /// Narrower key column than DraftCard: the key is 62 wide and the value starts 70 right of
        /// it. At x = 36 the value spans 106 to 238, inside the 240 tile.
        /// </summary>
        private static void AddPair(Canvas canvas, string key, string value, double x, double y)
        {
            canvas.Children.Add(Label(key, x, y, 62, 22, 12.5, FontWeights.SemiBold, Colors.Muted));
            canvas.Children.Add(Label(value, x + 70, y, 132, 22, 12.5, FontWeights.Normal, Colors.Text));
        }

        /// <summary>
        /// Null text becomes empty, and CharacterEllipsis cuts text that exceeds the width, ending
        /// it with an ellipsis.
        /// </summary>
        private static TextBlock Label(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color)
        {
            TextBlock label = new TextBlock();
            label.Text = text ?? string.Empty;
            label.Width = w;
            label.Height = h;
            label.FontSize = size;
            label.FontWeight = weight;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.FontFamily = new FontFamily("Microsoft YaHei UI");
            label.Foreground = new SolidColorBrush(color);
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            return label;
        }
    }

    /// <summary>
    /// Tile for a MainImageDraft. It shows counts of reference images, output rows and expected
    /// images, then the save time.
    /// </summary>
    internal sealed class MainImageDraftCard : Border
    {
        private readonly Action<MainImageDraft> _restore;
        private readonly Action _delete;

        public MainImageDraft Draft { get; private set; }

        /// <summary>
        /// Constructor follows the same store, build, then attach order as the other cards.
        /// </summary>
        public MainImageDraftCard(MainImageDraft draft, Action<MainImageDraft> restore, Action delete)
        {
            _restore = restore;
            _delete = delete;
            UpdateDraft(draft);
            MouseLeftButtonUp += delegate { if (_restore != null) _restore(Draft); };
        }

        /// <summary>
        /// Rebuilds all content for the given draft. It reads draft.Title first, so draft must not
        /// be null even though the count helpers tolerate null.
        /// </summary>
        public void UpdateDraft(MainImageDraft draft)
        {
            Draft = draft;
            Child = null;
            Width = 240;
            Height = 206;
            Margin = new Thickness(0, 0, 0, 18);
            CornerRadius = new CornerRadius(12);
            BorderBrush = new SolidColorBrush(Colors.Border);
            BorderThickness = new Thickness(1);
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            Cursor = Cursors.Hand;

            Canvas canvas = new Canvas();
            Child = canvas;
            Ellipse dot = new Ellipse();
            dot.Width = 10;
            dot.Height = 10;
            dot.Fill = new SolidColorBrush(Colors.Primary);
            Canvas.SetLeft(dot, 22);
            Canvas.SetTop(dot, 24);
            canvas.Children.Add(dot);
            canvas.Children.Add(Label(string.IsNullOrWhiteSpace(draft.Title) ? "\u6211\u7684\u8349\u7A3F" : draft.Title, 42, 17, 150, 26, 15, FontWeights.Bold, Colors.Text));
            Button trigger = new Button();
            trigger.Content = "\u22EE";
            trigger.Width = 30;
            trigger.Height = 24;
            trigger.FontSize = 16;
            trigger.FontWeight = FontWeights.Bold;
            trigger.Foreground = new SolidColorBrush(Colors.Muted);
            trigger.Background = Brushes.Transparent;
            trigger.BorderThickness = new Thickness(0);
            trigger.FocusVisualStyle = null;
            Canvas.SetLeft(trigger, 198);
            Canvas.SetTop(trigger, 16);
            canvas.Children.Add(trigger);

            ContextMenu menu = new ContextMenu();
            MenuItem restore = new MenuItem { Header = "\u8FD8\u539F\u4E3A\u6211\u7684\u8349\u7A3F" };
            restore.Click += delegate { if (_restore != null) _restore(Draft); };
            MenuItem delete = new MenuItem { Header = "\u5220\u9664\u8349\u7A3F" };
            delete.Click += delegate { if (_delete != null) _delete(); };
            menu.Items.Add(restore);
            menu.Items.Add(delete);
            trigger.ContextMenu = menu;
            trigger.Click += delegate(object sender, RoutedEventArgs e) { e.Handled = true; menu.IsOpen = true; };

            // Type row shows a fixed value for this card kind.
            AddPair(canvas, "\u56FE\u7C7B\u578B", "\u4E3B\u56FE", 36, 58);
            // Only non-blank paths count, so blank placeholders in ReferenceImages do not raise
            // the number.
            AddPair(canvas, "\u53C2\u8003\u56FE", CountPresent(draft.ReferenceImages).ToString() + " \u5F20", 36, 84);
            // Rows.Count includes null entries. A null list shows 0.
            AddPair(canvas, "\u4EA7\u7269\u6570", (draft.Rows == null ? 0 : draft.Rows.Count).ToString() + " \u4E2A", 36, 110);
            // Expected total counts ratio entries across all rows (see CountImages), so it can
            // exceed the row count.
            AddPair(canvas, "\u9884\u8BA1\u53F0\u6570", CountImages(draft).ToString() + " \u5F20", 36, 136);
            // Timestamp at y 168 ends at 190, inside the 206 height.
            canvas.Children.Add(Label("\u4FDD\u5B58\u65F6\u95F4 " + draft.CreatedAt.ToString("yyyy-MM-dd HH:mm"), 36, 168, 190, 22, 10.5, FontWeights.Normal, Colors.Muted));
        }

        /// <summary>
        /// Returns 0 for a null list. Otherwise counts entries that are neither null nor
        /// whitespace; for example, ["a", "", " ", "b"] gives 2.
        /// </summary>
        private static int CountPresent(List<string> paths)
        {
            int n = 0;
            if (paths == null) return 0;
            foreach (string p in paths) if (!string.IsNullOrWhiteSpace(p)) n++;
            return n;
        }

        /// <summary>
        /// Sums, over each non-null row, the number of non-empty ';'-separated parts of Ratios.
        /// Null rows and null Ratios add nothing.
        /// </summary>
        private static int CountImages(MainImageDraft draft)
        {
            int n = 0;
            if (draft == null || draft.Rows == null) return 0;
            foreach (MainImageRowDraft row in draft.Rows)
            {
                if (row == null) continue;
                // RemoveEmptyEntries drops empty parts: "a;b;" counts 2, ";;" counts 0, and a null
                // Ratios is treated as "" and counts 0.
                n += (row.Ratios ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
            return n;
        }

        private static void AddPair(Canvas canvas, string key, string value, double x, double y)
        {
            canvas.Children.Add(Label(key, x, y, 62, 22, 12.5, FontWeights.SemiBold, Colors.Muted));
            canvas.Children.Add(Label(value, x + 70, y, 132, 22, 12.5, FontWeights.Normal, Colors.Text));
        }

        private static TextBlock Label(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color)
        {
            TextBlock label = new TextBlock();
            label.Text = text ?? string.Empty;
            label.Width = w;
            label.Height = h;
            label.FontSize = size;
            label.FontWeight = weight;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.FontFamily = new FontFamily("Microsoft YaHei UI");
            label.Foreground = new SolidColorBrush(color);
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            return label;
        }
    }

    /// <summary>
    /// Tile for a PhysicalImageDraft. It shows the first SKU, the row count and the count of
    /// non-null rows, then the save time.
    /// </summary>
    internal sealed class PhysicalImageDraftCard : Border
    {
        private readonly Action<PhysicalImageDraft> _restore;
        private readonly Action _delete;

        public PhysicalImageDraft Draft { get; private set; }

        /// <summary>
        /// Constructor follows the same store, build, then attach order as the other cards.
        /// </summary>
        public PhysicalImageDraftCard(PhysicalImageDraft draft, Action<PhysicalImageDraft> restore, Action delete)
        {
            _restore = restore;
            _delete = delete;
            UpdateDraft(draft);
            MouseLeftButtonUp += delegate { if (_restore != null) _restore(Draft); };
        }

        /// <summary>
        /// Full rebuild, as in the other cards. draft.Title is read before any null check, so draft
        /// must be non-null here.
        /// </summary>
        public void UpdateDraft(PhysicalImageDraft draft)
        {
            Draft = draft;
            Child = null;
            Width = 240;
            Height = 206;
            Margin = new Thickness(0, 0, 0, 18);
            CornerRadius = new CornerRadius(12);
            BorderBrush = new SolidColorBrush(Colors.Border);
            BorderThickness = new Thickness(1);
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            Cursor = Cursors.Hand;

            Canvas canvas = new Canvas();
            Child = canvas;
            Ellipse dot = new Ellipse();
            dot.Width = 10;
            dot.Height = 10;
            dot.Fill = new SolidColorBrush(Colors.Primary);
            Canvas.SetLeft(dot, 22);
            Canvas.SetTop(dot, 24);
            canvas.Children.Add(dot);
            canvas.Children.Add(Label(string.IsNullOrWhiteSpace(draft.Title) ? "\u6211\u7684\u8349\u7A3F" : draft.Title, 42, 17, 150, 26, 15, FontWeights.Bold, Colors.Text));
            Button trigger = new Button();
            trigger.Content = "\u22EE";
            trigger.Width = 30;
            trigger.Height = 24;
            trigger.FontSize = 16;
            trigger.FontWeight = FontWeights.Bold;
            trigger.Foreground = new SolidColorBrush(Colors.Muted);
            trigger.Background = Brushes.Transparent;
            trigger.BorderThickness = new Thickness(0);
            trigger.FocusVisualStyle = null;
            Canvas.SetLeft(trigger, 198);
            Canvas.SetTop(trigger, 16);
            canvas.Children.Add(trigger);

            ContextMenu menu = new ContextMenu();
            MenuItem restore = new MenuItem { Header = "\u8FD8\u539F\u4E3A\u6211\u7684\u8349\u7A3F" };
            restore.Click += delegate { if (_restore != null) _restore(Draft); };
            MenuItem delete = new MenuItem { Header = "\u5220\u9664\u8349\u7A3F" };
            delete.Click += delegate { if (_delete != null) _delete(); };
            menu.Items.Add(restore);
            menu.Items.Add(delete);
            trigger.ContextMenu = menu;
            trigger.Click += delegate(object sender, RoutedEventArgs e) { e.Handled = true; menu.IsOpen = true; };

            AddPair(canvas, "\u56FE\u7C7B\u578B", "\u5B9E\u7269", 36, 58);
            // Only one SKU is shown, the first non-blank one, even when rows carry several.
            AddPair(canvas, "\u5546\u54C1 SKU", FirstSku(draft), 36, 84);
            // Counts every entry of Rows, null ones included. A null list shows 0.
            AddPair(canvas, "\u56FE\u7247\u6570", (draft != null && draft.Rows != null ? draft.Rows.Count : 0).ToString() + " \u4E2A", 36, 110);
            // Counts only non-null rows, so it differs from the row above only when Rows holds
            // nulls. For example, rows [a, null, b] show 3 and 2.
            AddPair(canvas, "\u9884\u8BA1\u53F0\u6570", CountImages(draft).ToString() + " \u5F20", 36, 136);
            canvas.Children.Add(Label("\u4FDD\u5B58\u65F6\u95F4 " + draft.CreatedAt.ToString("yyyy-MM-dd HH:mm"), 36, 168, 190, 22, 10.5, FontWeights.Normal, Colors.Muted));
        }

        /// <summary>
        /// Scans rows in order and returns the first Sku that is not null or whitespace. It returns
        /// an empty string when the draft, its Rows or every Sku is missing, and that empty string
        /// becomes a blank value cell.
        /// </summary>
        private static string FirstSku(PhysicalImageDraft draft)
        {
            if (draft == null || draft.Rows == null) return string.Empty;
            foreach (PhysicalImageRowDraft row in draft.Rows)
            {
                if (row != null && !string.IsNullOrWhiteSpace(row.Sku)) return row.Sku;
            }
            return string.Empty;
        }

        /// <summary>
        /// One expected image per non-null row. It returns 0 when draft or Rows is null.
        /// </summary>
        private static int CountImages(PhysicalImageDraft draft)
        {
            int n = 0;
            if (draft == null || draft.Rows == null) return 0;
            foreach (PhysicalImageRowDraft row in draft.Rows)
            {
                if (row == null) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Same column geometry as the other 206-tall cards: the value spans x 106 to 238 when x is
        /// 36.
        /// </summary>
        private static void AddPair(Canvas canvas, string key, string value, double x, double y)
        {
            canvas.Children.Add(Label(key, x, y, 62, 22, 12.5, FontWeights.SemiBold, Colors.Muted));
            canvas.Children.Add(Label(value, x + 70, y, 132, 22, 12.5, FontWeights.Normal, Colors.Text));
        }

        /// <summary>
        /// Same behavior as the other 206-tall cards' Label: null text becomes empty and overflow
        /// ends in an ellipsis.
        /// </summary>
        private static TextBlock Label(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color)
        {
            TextBlock label = new TextBlock();
            label.Text = text ?? string.Empty;
            label.Width = w;
            label.Height = h;
            label.FontSize = size;
            label.FontWeight = weight;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.FontFamily = new FontFamily("Microsoft YaHei UI");
            label.Foreground = new SolidColorBrush(color);
            Canvas.SetLeft(label, x);
            Canvas.SetTop(label, y);
            return label;
        }
    }
}
