/*
 * Shows a saved video draft as a card summing up its title, image count, ratio, script and shot
 * count. UpdateDraft throws away the old canvas and builds a new one from the draft, so the owner
 * can call it again to refresh the same card. Clicking the card hands the current Draft to the
 * restore callback; the × button opens a menu offering restore or the delete callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AIModelStudioWpf
{
    internal sealed class VideoDraftCard : Border
    {
        private readonly Action<VideoDraft> _restore;
        private readonly Action _delete;

        /// <summary>
        /// The draft last passed to UpdateDraft; restore always receives this value, not the one
        /// from construction.
        /// </summary>
        public VideoDraft Draft { get; private set; }

        public VideoDraftCard(VideoDraft draft, Action<VideoDraft> restore, Action delete)
        {
            _restore = restore;
            _delete = delete;
            UpdateDraft(draft);
            // Attached once here, as UpdateDraft may run again.
            MouseLeftButtonUp += (_, __) => _restore?.Invoke(Draft);
        }

        public void UpdateDraft(VideoDraft draft)
        {
            Draft = draft;
            // The previous canvas and its menu are dropped before a fresh one is built, so repeat
            // calls do not stack content.
            Child = null;
            Width = 240;
            Height = 206;
            Margin = new Thickness(0, 0, 0, 18);
            CornerRadius = new CornerRadius(12);
            BorderBrush = new SolidColorBrush(Colors.Border);
            BorderThickness = new Thickness(1);
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            Cursor = System.Windows.Input.Cursors.Hand;
            Canvas canvas = new Canvas();
            Child = canvas;

            Ellipse dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(Colors.Primary), Effect = null };
            Canvas.SetLeft(dot, 22);
            Canvas.SetTop(dot, 24);
            canvas.Children.Add(dot);
            // A blank or missing title shows a placeholder name instead.
            canvas.Children.Add(Label(string.IsNullOrWhiteSpace(draft.Title) ? "未命名视频草稿" : draft.Title, 42, 17, 150, 26, 15, FontWeights.Bold, Colors.Text));

            Button close = new Button
            {
                Content = "×",
                Width = 30,
                Height = 24,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.Muted),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FocusVisualStyle = null
            };
            Canvas.SetLeft(close, 198);
            Canvas.SetTop(close, 16);
            canvas.Children.Add(close);

            ContextMenu menu = new ContextMenu();
            MenuItem restoreItem = new MenuItem { Header = "恢复" };
            restoreItem.Click += (_, __) => _restore?.Invoke(Draft);
            MenuItem deleteItem = new MenuItem { Header = "删除" };
            // Delete takes no argument; the owner must already know which draft this card stands
            // for.
            deleteItem.Click += (_, __) => _delete?.Invoke();
            menu.Items.Add(restoreItem);
            menu.Items.Add(deleteItem);
            close.ContextMenu = menu;
            // Clicking × only opens the menu; marking Click handled keeps it from bubbling further
            // up.
            close.Click += (_, e) =>
            {
                e.Handled = true;
                menu.IsOpen = true;
            };

            AddPair(canvas, "目标模型：", "视频生成", 36, 58);
            // Counts only non-blank paths: ["a", "", null] shows 1.
            AddPair(canvas, "数量：", CountPaths(draft.MaterialImages) + " 张", 36, 84);
            // A draft with no ratio is shown as 16:9.
            AddPair(canvas, "尺寸：", draft.Ratio ?? "16:9", 36, 110);
            // The script counts as set if either its text or its JSON is non-blank.
            AddPair(canvas, "脚本：", !string.IsNullOrWhiteSpace(draft.ScriptText) || !string.IsNullOrWhiteSpace(draft.ScriptJson) ? "已设置" : "无", 36, 136);
            AddPair(canvas, "分镜数量：", CountPaths(draft.ShotPaths) + " 张", 36, 162);
        }

        private static int CountPaths(List<string> paths)
        {
            if (paths == null) return 0;
            int n = 0;
            foreach (string p in paths) if (!string.IsNullOrWhiteSpace(p)) n++;
            return n;
        }

        /// <summary>
        /// Key in a 62-wide muted column, value starting 70 pixels to its right.
        /// </summary>
        private static void AddPair(Canvas canvas, string key, string value, double x, double y)
        {
            canvas.Children.Add(Label(key, x, y, 62, 22, 12.5, FontWeights.SemiBold, Colors.Muted));
            canvas.Children.Add(Label(value, x + 70, y, 132, 22, 12.5, FontWeights.Normal, Colors.Text));
        }

        /// <summary>
        /// Builds a trimmed label at a position but leaves adding it to the caller; null text
        /// becomes empty.
        /// </summary>
        private static TextBlock Label(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color)
        {
            TextBlock tb = new TextBlock { Text = text ?? string.Empty, Width = w, Height = h, FontSize = size, FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = new FontFamily(FontNames.Ui()), Foreground = new SolidColorBrush(color) };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            return tb;
        }
    }
}
