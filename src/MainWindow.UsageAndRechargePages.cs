/*
 * Builds two pages of the main window: a usage-query page and a recharge page. Both are laid out
 * by placing glass panels, text, icons and buttons at fixed absolute coordinates on the
 * `_usagePage` and `_rechargePage` canvases, so those canvases must exist before either build
 * method runs. The usage page stores its value text blocks, row panel and paging controls in
 * fields that the refresh and render code later writes into. Its previous and next buttons move
 * `_usagePageIndex` and call `RenderUsageRows`. The recharge page shows a QR image loaded from an
 * embedded resource, or a drawn placeholder if that fails, next to a fixed pricing table built
 * from localized strings. Every icon is drawn from small vector primitives through the shared
 * `AddIcon*` helpers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Path = System.Windows.Shapes.Path;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Assigns the fields that later refresh and render calls update: the metric values,
        /// key-type combo box, `_usageRows`, `_usageStatus`, `_usagePageText` and the paging
        /// buttons. It must therefore run before any of those calls.
        /// </summary>
        private void BuildUsagePage()
        {
            Border summary = Glass(68, 136, 1310, 258, 42);
            _usagePage.Children.Add(summary);

            // The key metric gets a value text like the others, but that text is collapsed at
            // once. The key-type combo box placed at 306,178 takes its place in the row; the value
            // would otherwise start at 146+230 = 376.
            AddUsageMetric(146, 182, Localization.UsageKeyIcon, Color.FromRgb(245, 191, 42), Localization.UsageKeyKind, out _usageMaskedKey);
            _usageMaskedKey.Visibility = Visibility.Collapsed;
            _usageKeyTypeBox = Combo(new[] { Localization.UsageKeyOptionToken, Localization.UsageKeyOptionSession }, Localization.UsageKeyOptionToken);
            Place(_usagePage, _usageKeyTypeBox, 306, 178, 220, 42);
            // Changing the key type does not query anything. It only resets the loading text to a
            // click-to-query prompt, so new data arrives only through the query button.
            _usageKeyTypeBox.SelectionChanged += delegate
            {
                SetUsageLoadingText(Localization.UsageClickQuery, true);
            };
            AddUsageMetric(746, 182, Localization.UsageTokenIcon, Color.FromRgb(142, 174, 232), Localization.UsageTokenName, out _usageTokenName);
            AddUsageMetric(146, 278, Localization.UsageTotalIcon, Color.FromRgb(142, 174, 232), Localization.UsageTotalCall, out _usageTotal);
            AddUsageMetric(564, 278, Localization.UsageBalanceIcon, Color.FromRgb(105, 190, 142), Localization.UsageRemain, out _usageBalance);
            AddUsageMetric(968, 278, Localization.UsageUsedIcon, Color.FromRgb(162, 131, 230), Localization.UsageUsed, out _usageUsed);

            // A 50-high header strip sits across the detail panel. Four vertical separators at x
            // 406, 654, 950 and 1134 split it into five columns, whose titles are drawn at 150,
            // 452, 706, 994 and 1184. The separators run 586 down from y 440 to 1026.
            Border detail = Glass(66, 416, 1312, 634, 34);
            _usagePage.Children.Add(detail);
            Border header = new Border { Width = 1248, Height = 50, CornerRadius = new CornerRadius(18), Background = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)) };
            Canvas.SetLeft(header, 98);
            Canvas.SetTop(header, 440);
            _usagePage.Children.Add(header);
            Text(_usagePage, Localization.UsageModelName, 150, 452, 210, 30, 19, FontWeights.SemiBold, Colors.Text);
            Text(_usagePage, Localization.UsageCount, 452, 452, 170, 30, 19, FontWeights.SemiBold, Colors.Text);
            Text(_usagePage, Localization.UsageQuota, 706, 452, 210, 30, 19, FontWeights.SemiBold, Colors.Text);
            Text(_usagePage, Localization.UsageCost, 994, 452, 120, 30, 19, FontWeights.SemiBold, Colors.Text);
            Text(_usagePage, Localization.UsageTime, 1184, 452, 120, 30, 19, FontWeights.SemiBold, Colors.Text);
            AddUsageLine(406, 440, 1, 586);
            AddUsageLine(654, 440, 1, 586);
            AddUsageLine(950, 440, 1, 586);
            AddUsageLine(1134, 440, 1, 586);

            // Uses the same left edge (98) and width (1248) as the header strip and starts at 492,
            // just below the header's 440 + 50. `RenderUsageRows` fills this panel.
            _usageRows = new StackPanel { Width = 1248 };
            Canvas.SetLeft(_usageRows, 98);
            Canvas.SetTop(_usageRows, 492);
            _usagePage.Children.Add(_usageRows);

            _usageStatus = CreateText(Localization.UsageNotQueried, 104, 1060, 600, 32, 15, FontWeights.Normal, Colors.Muted);
            _usagePage.Children.Add(_usageStatus);
            Button query = GlassButton(Localization.UsageQuery, 744, 1078, 148, 54, false);
            // The query button reloads through `RefreshUsageFromSettings`.
            query.Click += delegate { RefreshUsageFromSettings(); };
            _usagePage.Children.Add(query);
            _usagePageText = CreateText(Localization.UsagePageInitial, 866, 1090, 160, 36, 17, FontWeights.Normal, Colors.Text);
            _usagePageText.TextAlignment = TextAlignment.Center;
            _usagePage.Children.Add(_usagePageText);
            _usagePrevButton = GlassButton(Localization.UsagePrevious, 1028, 1078, 156, 54, false);
            // Previous only steps down while the index is above 1, and next only steps up while it
            // is below `_usagePageCount`. An index that starts inside 1..`_usagePageCount`
            // therefore stays there, and every step re-renders the rows.
            _usagePrevButton.Click += delegate
            {
                if (_usagePageIndex > 1) { _usagePageIndex--; RenderUsageRows(); }
            };
            _usagePage.Children.Add(_usagePrevButton);
            _usageNextButton = GlassButton(Localization.UsageNext, 1208, 1078, 156, 54, false);
            _usageNextButton.Click += delegate
            {
                if (_usagePageIndex < _usagePageCount) { _usagePageIndex++; RenderUsageRows(); }
            };
            _usagePage.Children.Add(_usageNextButton);
            // Shows the initial hint and renders once, so the table and page label show their
            // empty state before any query.
            SetUsageLoadingText(Localization.UsageInitialHint, true);
            RenderUsageRows();
        }

        /// <summary>
        /// Draws a large shadowed backdrop, a QR panel on the left, a pricing table panel on the
        /// right and a guarantee strip below. The 360-square QR canvas at x 90 sits 40 px inside
        /// the 440-wide QR panel at x 50, leaving 40 px on each side.
        /// </summary>
        private void BuildRechargePage()
        {
            Border panel = Glass(52, 90, 1344, 1058, 34);
            panel.Effect = PanelShadow();
            _rechargePage.Children.Add(panel);

            Border qrPanel = Glass(50, 230, 440, 570, 38);
            _rechargePage.Children.Add(qrPanel);
            Canvas qr = BuildQrVisual(360);
            Canvas.SetLeft(qr, 90);
            Canvas.SetTop(qr, 292);
            _rechargePage.Children.Add(qr);
            Text(_rechargePage, Localization.WechatScanHint, 102, 705, 335, 44, 25, FontWeights.SemiBold, Color.FromRgb(32, 62, 88), TextAlignment.Center);

            Border tablePanel = Glass(514, 166, 890, 658, 38);
            _rechargePage.Children.Add(tablePanel);
            // The table origin (534,196) is 20 px right of and 30 px below the table panel's
            // corner (514,166).
            BuildRechargeTable(534, 196);

            Border guarantee = Glass(304, 894, 842, 86, 28);
            _rechargePage.Children.Add(guarantee);
            AddShieldIcon(390, 922, Color.FromRgb(25, 166, 139));
            Text(_rechargePage, Localization.RechargeGuarantee, 410, 918, 650, 44, 25, FontWeights.SemiBold, Color.FromRgb(54, 83, 108), TextAlignment.Center);
        }

        /// <summary>
        /// Draws a 6-column table with one header row and five data rows. Widths sum to
        /// 168+118+128+130+140+168 = 852, and heights to 122 + 5×94 = 592. That fits inside the
        /// 890-wide table panel, ending at 1386 against the panel's 1404. Icons, labels and cells
        /// are added as separate canvas children on top of one background border.
        /// </summary>
        private void BuildRechargeTable(double x, double y)
        {
            double[] columnWidths = { 168, 118, 128, 130, 140, 168 };
            string[] headers = { Localization.RatioModelName, Localization.RatioGroup, Localization.RatioGroupRatio, Localization.RatioInputPrice, Localization.RatioOutputPrice, Localization.RatioCallPrice };
            // Element [r,c] lines up with `headers[c]`. Several rows reuse the same localized
            // group and price strings.
            string[,] rows =
            {
                { Localization.RatioModel13F5F11, Localization.RatioDefaultGroup, Localization.RatioGroupRatio1, Localization.RatioInputPrice1, Localization.RatioOutputPrice1, Localization.RatioCallPrice1 },
                { Localization.RatioModel36F5F18, Localization.RatioDefaultGroup, Localization.RatioGroupRatio2, Localization.RatioInputPrice2, Localization.RatioOutputPrice2, Localization.RatioCallPrice2 },
                { Localization.RatioModel36F0F18, Localization.RatioDefaultGroup, Localization.RatioGroupRatio3, Localization.RatioInputPrice2, Localization.RatioOutputPrice2, Localization.RatioCallPrice3 },
                { Localization.RatioModel36F5F28, Localization.RatioDefaultGroup, Localization.RatioGroupRatio4, Localization.RatioInputPrice2, Localization.RatioOutputPrice2, Localization.RatioCallPrice4 },
                { Localization.RatioModelSora, Localization.RatioGroup5, Localization.RatioGroupRatio5, Localization.RatioInputPrice5, Localization.RatioOutputPrice5, Localization.RatioCallPrice5 }
            };
            // `rowHeights[0]` is the header row, which holds an icon and a label. Entries 1 to 5
            // belong to the five data rows, so data row r uses `rowHeights[r + 1]`.
            double[] rowHeights = { 122, 94, 94, 94, 94, 94 };
            double tableWidth = 0, tableHeight = 0;
            foreach (double w in columnWidths) tableWidth += w;
            foreach (double h in rowHeights) tableHeight += h;

            // The clip uses the same rectangle and 22 radius as `CornerRadius`, so nothing this
            // border draws extends past its rounded outline.
            Border table = new Border
            {
                Width = tableWidth,
                Height = tableHeight,
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(96, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Clip = new RectangleGeometry(new Rect(0, 0, tableWidth, tableHeight), 22, 22)
            };
            Canvas.SetLeft(table, x);
            Canvas.SetTop(table, y);
            _rechargePage.Children.Add(table);

            // For each column, the header icon goes at the column middle minus 12 and 28 below the
            // top, and the label at y+70 with a 4 px inset on each side. A vertical line follows
            // every column except the last, giving five lines; the outer edges come from the table
            // border.
            double cx = x;
            for (int c = 0; c < columnWidths.Length; c++)
            {
                AddRechargeIcon(cx + columnWidths[c] / 2 - 12, y + 28, c);
                Text(_rechargePage, headers[c], cx + 4, y + 70, columnWidths[c] - 8, 30, 16, FontWeights.Bold,
                    Color.FromRgb(31, 62, 88), TextAlignment.Center);
                cx += columnWidths[c];
                if (c < columnWidths.Length - 1)
                    AddRechargeGridLine(cx, y, 1, tableHeight);
            }

            // One horizontal line closes the header at y+122. After each data row, cy advances by
            // that row's height, and lines are drawn only after rows 0 to 3, so the last row's
            // bottom is the table border. For example, row 0's text sits at cy+25 = y+147, then cy
            // becomes y+216.
            double cy = y + rowHeights[0];
            AddRechargeGridLine(x, cy, tableWidth, 1);
            // The count of 5 matches the first dimension of `rows` and `rowHeights.Length - 1`.
            // Changing the number of rows means changing all three.
            for (int r = 0; r < 5; r++)
            {
                cx = x;
                for (int c = 0; c < columnWidths.Length; c++)
                {
                    TextBlock cell = CreateText(rows[r, c], cx + 6, cy + 25, columnWidths[c] - 12, 48, 17, FontWeights.Normal,
                        Color.FromRgb(31, 62, 88));
                    cell.TextAlignment = TextAlignment.Center;
                    cell.TextWrapping = TextWrapping.Wrap;
                    _rechargePage.Children.Add(cell);
                    cx += columnWidths[c];
                }
                cy += rowHeights[r + 1];
                if (r < 4) AddRechargeGridLine(x, cy, tableWidth, 1);
            }
        }

        /// <summary>
        /// A grid line is a thin filled Border: vertical lines pass w = 1 and horizontal lines pass
        /// h = 1.
        /// </summary>
        private void AddRechargeGridLine(double x, double y, double w, double h)
        {
            Border line = new Border { Width = w, Height = h, Background = new SolidColorBrush(Color.FromArgb(58, 106, 132, 150)) };
            Canvas.SetLeft(line, x);
            Canvas.SetTop(line, y);
            _rechargePage.Children.Add(line);
        }

        /// <summary>
        /// Draws a 28×28 teal header icon picked by column index 0 to 5; any other value falls into
        /// the final branch. Hit testing is off so the icon never takes mouse input.
        /// </summary>
        private void AddRechargeIcon(double x, double y, int kind)
        {
            Canvas c = new Canvas { Width = 28, Height = 28, IsHitTestVisible = false };
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(24, 162, 137));
            if (kind == 0)
            {
                // Only this head is filled; every other shape in these icons is a stroke outline.
                Ellipse head = new Ellipse { Width = 8, Height = 8, Fill = brush };
                Canvas.SetLeft(head, 10); Canvas.SetTop(head, 3);
                c.Children.Add(head);
                AddIconPath(c, Localization.IconPersonBody, brush, 2.2);
            }
            else if (kind == 1)
            {
                AddIconPath(c, Localization.IconSquareLines, brush, 2.2);
                AddIconLine(c, 14, 14, 14, 25, brush, 1.8);
                AddIconLine(c, 5, 9, 14, 14, brush, 1.8);
                AddIconLine(c, 23, 9, 14, 14, brush, 1.8);
            }
            else if (kind == 2)
            {
                AddIconEllipse(c, 3, 3, 22, 22, brush, 2.2);
                AddIconLine(c, 9, 11, 19, 11, brush, 1.9);
                AddIconLine(c, 10, 16, 18, 16, brush, 1.9);
                AddIconLine(c, 14, 11, 14, 22, brush, 1.9);
                AddIconLine(c, 10, 6, 14, 11, brush, 1.8);
                AddIconLine(c, 18, 6, 14, 11, brush, 1.8);
            }
            else if (kind == 3)
            {
                AddIconRoundedRect(c, 8, 8, 12, 12, 1.8, brush, 2.1);
                // Draws ticks on all four sides of the central 12×12 square at positions 4, 14 and
                // 24. For example, i = 1 gives a top tick from (14,2) to (14,6) and a left tick
                // from (2,14) to (6,14).
                for (int i = 0; i < 3; i++)
                {
                    AddIconLine(c, 4 + i * 10, 2, 4 + i * 10, 6, brush, 1.7);
                    AddIconLine(c, 4 + i * 10, 22, 4 + i * 10, 26, brush, 1.7);
                    AddIconLine(c, 2, 4 + i * 10, 6, 4 + i * 10, brush, 1.7);
                    AddIconLine(c, 22, 4 + i * 10, 26, 4 + i * 10, brush, 1.7);
                }
            }
            else if (kind == 4)
            {
                AddIconPath(c, Localization.IconRecord, brush, 2.1);
                AddIconEllipse(c, 13, 9, 3, 3, brush, 1.5);
                AddIconLine(c, 10, 17, 16, 11, brush, 1.8);
                AddIconLine(c, 15, 20, 21, 14, brush, 1.8);
            }
            else if (kind == 5)
            {
                AddIconPath(c, Localization.IconBadge, brush, 2.0);
                AddIconLine(c, 10, 18, 18, 10, brush, 2.0);
                AddIconEllipse(c, 9, 9, 3, 3, brush, 1.5);
                AddIconEllipse(c, 17, 17, 3, 3, brush, 1.5);
            }
            else
            {
                AddIconRoundedRect(c, 4, 6, 20, 17, 3, brush, 2.1);
                AddIconPath(c, Localization.IconCameraLens, brush, 1.9);
                AddIconEllipse(c, 17, 9, 3, 3, brush, 1.4);
            }
            Canvas.SetLeft(c, x); Canvas.SetTop(c, y);
            _rechargePage.Children.Add(c);
        }

        /// <summary>
        /// Draws a 44×44 translucent rounded badge with a shadow, then strokes two shield paths
        /// over it in the given color.
        /// </summary>
        private void AddShieldIcon(double x, double y, Color color)
        {
            Canvas c = new Canvas { Width = 44, Height = 44, IsHitTestVisible = false };
            Border badge = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
                BorderBrush = EdgeBrush(),
                BorderThickness = new Thickness(1),
                Effect = PanelShadow()
            };
            c.Children.Add(badge);
            SolidColorBrush brush = new SolidColorBrush(color);
            AddIconPath(c, Localization.IconShield, brush, 2.2);
            AddIconPath(c, Localization.IconShieldCheck, brush, 2.4);
            Canvas.SetLeft(c, x); Canvas.SetTop(c, y);
            _rechargePage.Children.Add(c);
        }

        /// <summary>
        /// Returns the drawn placeholder at the same size when the embedded image cannot be loaded.
        /// Otherwise a white wash sits under the image, and the image's clip matches the wash's 16
        /// radius. `UniformToFill` fills the square, and the clip trims any overflow from a
        /// non-square image.
        /// </summary>
        private Canvas BuildQrVisual(double size)
        {
            BitmapImage qr = LoadEmbeddedImage(Localization.RechargeQrResource);
            if (qr == null) return BuildQrPlaceholder(size);
            Canvas c = new Canvas { Width = size, Height = size };
            Border wash = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(16),
                Background = new SolidColorBrush(Color.FromArgb(136, 255, 255, 255))
            };
            c.Children.Add(wash);
            Image img = new Image
            {
                Width = size,
                Height = size,
                Stretch = Stretch.UniformToFill,
                Clip = new RectangleGeometry(new Rect(0, 0, size, size), 16, 16),
                Source = qr
            };
            c.Children.Add(img);
            return c;
        }

        /// <summary>
        /// Returns null when the resource is absent or anything throws while decoding. `OnLoad`
        /// makes `EndInit` read the whole stream, which is why the stream can be disposed when the
        /// using block ends. `Freeze` makes the bitmap read-only and usable from other threads.
        /// </summary>
        private static BitmapImage LoadEmbeddedImage(string resourceName)
        {
            try
            {
                Stream s = typeof(MainWindow).Assembly.GetManifestResourceStream(resourceName);
                if (s == null) return null;
                using (s)
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = s;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Unlike the embedded loader, this one has no catch, so a relative path, a missing file or
        /// bad image data throws to the caller. `OnLoad` reads the file fully during `EndInit`, and
        /// the bitmap is frozen before it is returned.
        /// </summary>
        internal static BitmapImage LoadFileImage(string path)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        private Canvas BuildQrPlaceholder(double size)
        {
            Canvas c = new Canvas { Width = size, Height = size };
            Border bg = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)) };
            c.Children.Add(bg);
            SolidColorBrush green = new SolidColorBrush(Color.FromRgb(23, 166, 91));
            AddQrCorner(c, 28, 28, green); AddQrCorner(c, size - 92, 28, green); AddQrCorner(c, 28, size - 92, green);
            for (int row = 0; row < 25; row++)
            {
                for (int col = 0; col < 25; col++)
                {
                    bool corner = (row < 7 && col < 7) || (row < 7 && col > 17) || (row > 17 && col < 7);
                    if (corner) continue;
                    int noise = (row * 17 + col * 31 + row * col) % 7;
                    if (noise == 0 || noise == 2 || noise == 5)
                    {
                        Rectangle dot = new Rectangle { Width = 8, Height = 8, RadiusX = 2, RadiusY = 2, Fill = green };
                        Canvas.SetLeft(dot, 72 + col * 10);
                        Canvas.SetTop(dot, 72 + row * 10);
                        c.Children.Add(dot);
                    }
                }
            }
            // The 82-square logo is centered at size/2 − 41. The mark text uses the same left, but
            // its top is 14 px lower (size/2 − 27), since a canvas ignores `VerticalAlignment`.
            Border logo = new Border { Width = 82, Height = 82, CornerRadius = new CornerRadius(14), Background = new LinearGradientBrush(Color.FromRgb(19, 181, 95), Color.FromRgb(20, 143, 80), 135) };
            Canvas.SetLeft(logo, size / 2.0 - 41); Canvas.SetTop(logo, size / 2.0 - 41);
            c.Children.Add(logo);
            TextBlock mark = new TextBlock { Text = Localization.RechargeQrMark, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White, FontFamily = AppleChineseFont, Width = 82, Height = 82, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Canvas.SetLeft(mark, size / 2.0 - 41); Canvas.SetTop(mark, size / 2.0 - 27);
            c.Children.Add(mark);
            return c;
        }

        /// <summary>
        /// Draws three nested squares of 64, 38 and 22 px. The offsets 13 = (64−38)/2 and 21 =
        /// (64−22)/2 center each square in the one around it.
        /// </summary>
        private static void AddQrCorner(Canvas canvas, double x, double y, Brush brush)
        {
            Border outer = new Border { Width = 64, Height = 64, CornerRadius = new CornerRadius(8), Background = brush };
            Canvas.SetLeft(outer, x); Canvas.SetTop(outer, y); canvas.Children.Add(outer);
            Border mid = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(4), Background = Brushes.White };
            Canvas.SetLeft(mid, x + 13); Canvas.SetTop(mid, y + 13); canvas.Children.Add(mid);
            Border inner = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(3), Background = brush };
            Canvas.SetLeft(inner, x + 21); Canvas.SetTop(inner, y + 21); canvas.Children.Add(inner);
        }

        /// <summary>
        /// Draws a 68-square glass box with its icon at the same origin and the label 88 px to the
        /// right. It returns the bold value text, which starts as a dash, through `value` so the
        /// caller can update it later.
        /// </summary>
        private void AddUsageMetric(double x, double y, string iconKind, Color iconColor, string label, out TextBlock value)
        {
            Border box = Glass(x, y, 68, 68, 18);
            box.Effect = PanelShadow();
            _usagePage.Children.Add(box);
            AddUsageIcon(x, y, iconKind, iconColor);
            Text(_usagePage, label, x + 88, y + 19, 150, 34, 21, FontWeights.Normal, Colors.Text);
            // For x above 900 the value column is narrower: x = 968 gives 1188 + 190 = 1378, which
            // is the summary panel's right edge (68 + 1310). Smaller x values get x+230 and width
            // 280, so x = 564 gives 794 to 1074.
            double valueX = x > 900 ? x + 220 : x + 230;
            int valueWidth = x > 900 ? 190 : 280;
            value = CreateText(Localization.UsageDash, valueX, y + 19, valueWidth, 34, 21, FontWeights.Bold, Colors.Text);
            _usagePage.Children.Add(value);
        }

        /// <summary>
        /// Picks the drawing by comparing `kind` against the localized icon keys with string
        /// equality. Anything matching none of the first four, including `UsageUsedIcon`, gets the
        /// bar-chart drawing in the final branch.
        /// </summary>
        private void AddUsageIcon(double x, double y, string kind, Color color)
        {
            Canvas c = new Canvas { Width = 68, Height = 68, IsHitTestVisible = false };
            SolidColorBrush brush = new SolidColorBrush(color);
            if (kind == Localization.UsageKeyIcon)
            {
                AddIconEllipse(c, 18, 22, 17, 17, brush, 2.8);
                AddIconLine(c, 31, 35, 48, 18, brush, 3.2);
                AddIconLine(c, 43, 23, 50, 30, brush, 2.6);
                AddIconLine(c, 38, 28, 44, 34, brush, 2.6);
            }
            else if (kind == Localization.UsageTokenIcon)
            {
                AddIconPath(c, Localization.IconUsageUserBody, brush, 2.6);
                AddIconEllipse(c, 34, 25, 7, 7, brush, 2.2);
            }
            else if (kind == Localization.UsageTotalIcon)
            {
                AddIconPath(c, Localization.IconUsageChatLeft, brush, 2.5);
                AddIconPath(c, Localization.IconUsageChatRight, brush, 2.5);
                AddIconPath(c, Localization.IconUsageChatBottom, brush, 2.5);
            }
            else if (kind == Localization.UsageBalanceIcon)
            {
                AddIconRoundedRect(c, 17, 22, 36, 27, 5, brush, 2.6);
                AddIconPath(c, Localization.IconUsageWallet, brush, 2.3);
                AddIconRoundedRect(c, 36, 32, 17, 12, 4, brush, 2.4);
                // This small circle sits inside the 17×12 rounded rectangle at (36,32).
                AddIconEllipse(c, 43, 37, 3.5, 3.5, brush, 1.5);
            }
            else
            {
                AddIconRoundedRect(c, 18, 21, 32, 31, 5, brush, 2.5);
                AddIconRect(c, 24, 39, 5, 8, brush);
                AddIconRect(c, 32, 32, 5, 15, brush);
                AddIconRect(c, 40, 26, 5, 21, brush);
            }
            Canvas.SetLeft(c, x); Canvas.SetTop(c, y);
            _usagePage.Children.Add(c);
        }

        /// <summary>
        /// Round caps on both ends keep short strokes from looking clipped at these small sizes.
        /// </summary>
        private static void AddIconLine(Canvas canvas, double x1, double y1, double x2, double y2, Brush brush, double thickness)
        {
            Line line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            canvas.Children.Add(line);
        }

        private static void AddIconEllipse(Canvas canvas, double x, double y, double w, double h, Brush brush, double thickness)
        {
            Ellipse e = new Ellipse { Width = w, Height = h, Stroke = brush, StrokeThickness = thickness };
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y);
            canvas.Children.Add(e);
        }

        /// <summary>
        /// `Geometry.Parse` throws on malformed path data, so each localized icon string must be
        /// valid path markup. The transparent fill keeps paths as outlines only.
        /// </summary>
        private static void AddIconPath(Canvas canvas, string data, Brush brush, double thickness)
        {
            Path path = new Path
            {
                Data = Geometry.Parse(data),
                Stroke = brush,
                StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = Brushes.Transparent
            };
            canvas.Children.Add(path);
        }

        /// <summary>
        /// Draws an outline only, with no fill, so shapes placed inside it stay visible.
        /// </summary>
        private static void AddIconRoundedRect(Canvas canvas, double x, double y, double w, double h, double radius, Brush brush, double thickness)
        {
            Rectangle rect = new Rectangle { Width = w, Height = h, RadiusX = radius, RadiusY = radius, Stroke = brush, StrokeThickness = thickness };
            Canvas.SetLeft(rect, x); Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }
    }
}
