/*
 * Backs the product-detail poster form and the settings page of the main window. Color names are
 * normalized and matched by shared color roots. The size table is a canvas of editable text boxes,
 * 7 per row, kept in _detailSizeCells in row-major order with the header row first;
 * DetailSizeTableText writes that layout as tab-separated lines and RestoreDetailSizeTable reads
 * it back into a freshly rebuilt table. Each of the 12 board rows has a reference button whose Tag
 * holds a semicolon-joined selection, trimmed to the reference images currently loaded. AI
 * recognition checks the form on the UI thread, charges and calls the API on the thread pool,
 * refunds on failure, and posts the result back to fill the form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Treats two colors as similar when their normalized names are equal ignoring case, or
        /// when both contain the same color root. For example, "深蓝" and "浅蓝色" both contain "蓝", so
        /// they match even though the strings differ.
        /// </summary>
        private static bool IsSimilarDetailColor(string a, string b)
        {
            string left = NormalizeDetailColorName(a);
            string right = NormalizeDetailColorName(b);
            // A name that normalizes to blank never matches anything, not even another blank name.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase)) return true;
            // A plain substring test against these roots, so any two names that share one of them
            // count as similar, whatever else they contain; "卡其" needs both characters to be
            // present.
            string[] related = new[] { "黑", "白", "灰", "红", "粉", "橙", "黄", "绿", "青", "蓝", "紫", "棕", "咖", "卡其", "米", "奶", "杏" };
            foreach (string key in related)
                if (left.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0 && right.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Strips separators, the word "颜色" and parentheses, then folds doubled forms such as
        /// "白色/白" into a single root. The result feeds the equality and root tests in
        /// IsSimilarDetailColor.
        /// </summary>
        private static string NormalizeDetailColorName(string value)
        {
            string text = (value ?? "").Trim();
            // Spaces and commas are removed rather than replaced, so "藏 蓝" and "藏蓝" normalize to
            // the same text.
            text = text.Replace(" ", "").Replace("，", "");
            text = text.Replace(",", "").Replace("、", "").Replace("；", "");
            text = text.Replace(";", "").Replace("颜色", "").Replace("（", "").Replace("）", "").Replace("(", "");
            // These substring replacements run before the exact-match checks below, so the checks
            // see text that has already been rewritten here.
            text = text.Replace("黑/黑", "黑").Replace("黑色/黑", "黑").Replace("黑/黑色", "黑").Replace("黑色/黑色", "黑");
            text = text.Replace("白色/白", "白").Replace("本白/奶白", "奶").Replace("奶白/本白", "奶");
            text = text.Replace("青色/青", "青").Replace("米色/米", "米");
            // Each check needs the whole value to match exactly after the replacements above;
            // "蓝/蓝色" becomes "蓝", but "浅蓝/蓝色" is left unchanged.
            if (text == "黑/黑色") text = "黑";
            if (text == "白/白色") text = "白";
            if (text == "灰/灰色") text = "灰";
            if (text == "红/红色") text = "红";
            if (text == "粉/粉色") text = "粉";
            if (text == "橙/橙色") text = "橙";
            if (text == "黄/黄色") text = "黄";
            if (text == "绿/绿色") text = "绿";
            if (text == "蓝/蓝色") text = "蓝";
            if (text == "紫/紫色") text = "紫";
            if (text == "棕/棕色") text = "棕";
            if (text == "咖/咖色") text = "咖";
            return text;
        }

        /// <summary>
        /// Clears and redraws the size table on its canvas and refills _detailSizeCells: first the
        /// 7 header boxes, then 7 boxes for each data row. Every cell starts empty, so callers that
        /// need values must restore them afterwards, as RestoreDetailSizeTable does.
        /// </summary>
        private void RebuildDetailSizeTable()
        {
            if (_detailSizeTable == null) return;
            _detailSizeTable.Children.Clear();
            _detailSizeCells.Clear();
            int rowCount = ResolveDetailSizeRows(_detailSizeRangeBox == null ? "" : _detailSizeRangeBox.Text);
            // Both bounds are 8, so the table always has 8 data rows, whatever
            // ResolveDetailSizeRows returned.
            rowCount = Math.Max(8, Math.Min(8, rowCount));
            string[] headers = new string[] { "尺码", "衣长", "胸围", "肩宽", "袖长", "裤长", "裤脚" };
            // The header texts depend on the style name and highlights typed so far, so a rebuild
            // after those fields change can change the header row.
            headers = DetailDefaultSizeHeaders();
            // The widths add up to 366 (54 + 6 × 52), which is tableWidth. The height works out to
            // 32 + 8 × 29 = 264.
            double[] columnWidths = new double[] { 54, 52, 52, 52, 52, 52, 52 };
            double headerHeight = 32;
            double rowHeight = 29;
            double tableWidth = 366;
            double tableHeight = headerHeight + rowCount * rowHeight;
            Border outer = new Border();
            outer.Width = tableWidth;
            outer.Height = tableHeight;
            outer.CornerRadius = new CornerRadius(9);
            outer.BorderThickness = new Thickness(1);
            outer.BorderBrush = new SolidColorBrush(Colors.Border);
            outer.Background = new SolidColorBrush(Colors.SurfaceSubtle);
            outer.Effect = null;
            Canvas.SetLeft(outer, 0);
            Canvas.SetTop(outer, 0);
            _detailSizeTable.Children.Add(outer);

            double x = 0;
            // Header boxes are editable and are added to _detailSizeCells first, at indexes 0 to
            // 6, which is why the serialized text starts with a header line.
            for (int col = 0; col < headers.Length; col++)
            {
                TextBox head = new TextBox();
                head.Text = headers[col];
                head.FontSize = 12.5;
                head.FontWeight = FontWeights.SemiBold;
                head.FontFamily = AppleChineseFont;
                head.TextAlignment = TextAlignment.Center;
                head.Foreground = new SolidColorBrush(Colors.Text);
                head.Background = Brushes.Transparent;
                head.BorderThickness = new Thickness(0);
                head.Padding = new Thickness(0);
                head.VerticalContentAlignment = VerticalAlignment.Center;
                head.Template = PlainTextBoxTemplate();
                head.Effect = null;
                _detailSizeCells.Add(head);
                // Each box is inset by one pixel on both sides, so the one-pixel grid lines
                // between columns stay visible.
                Place(_detailSizeTable, head, x + 1, 2, columnWidths[col] - 2, headerHeight - 3);
                AttachTextSave(head);
                x += columnWidths[col];
                // A vertical divider is drawn after every column except the last, at x = 54, 106,
                // 158, 210, 262 and 314. The outer border closes the right edge.
                if (col < headers.Length - 1) AddTableLine(x, 0, 1, tableHeight);
            }
            // This line separates the header from the data rows. The loop below adds the lines
            // between data rows, and no line is drawn under the last row because the outer border
            // covers it.
            AddTableLine(0, headerHeight, tableWidth, 1);
            for (int row = 0; row < rowCount; row++)
            {
                x = 0;
                if (row > 0) AddTableLine(0, headerHeight + row * rowHeight, tableWidth, 1);
                for (int col = 0; col < headers.Length; col++)
                {
                    TextBox cell = new TextBox();
                    cell.Text = "";
                    cell.FontSize = 13;
                    cell.FontFamily = AppleChineseFont;
                    cell.TextAlignment = TextAlignment.Center;
                    cell.Foreground = new SolidColorBrush(Colors.Text);
                    cell.Background = Brushes.Transparent;
                    cell.BorderThickness = new Thickness(0);
                    cell.Padding = new Thickness(0);
                    cell.VerticalContentAlignment = VerticalAlignment.Center;
                    cell.Template = PlainTextBoxTemplate();
                    cell.Effect = null;
                    _detailSizeCells.Add(cell);
                    // A cell's top edge is headerHeight + row × rowHeight + 1. For row 2 that is
                    // 32 + 58 + 1 = 91.
                    Place(_detailSizeTable, cell, x + 1, headerHeight + row * rowHeight + 1, columnWidths[col] - 2, rowHeight - 2);
                    AttachTextSave(cell);
                    x += columnWidths[col];
                }
            }
        }

        /// <summary>
        /// Draws one grid line as a filled Border of the given size on _detailSizeTable. Vertical
        /// lines are 1 wide and horizontal lines are 1 high.
        /// </summary>
        private void AddTableLine(double x, double y, double w, double h)
        {
            Border line = new Border();
            line.Width = w;
            line.Height = h;
            line.Background = new SolidColorBrush(Colors.Border);
            Canvas.SetLeft(line, x);
            Canvas.SetTop(line, y);
            _detailSizeTable.Children.Add(line);
        }

        /// <summary>
        /// Picks 7 header labels by searching the combined style name and highlights text, first
        /// match wins. A style containing "T恤" is checked before "卫衣", "毛衣" or "衬衫", and those
        /// before any "裤".
        /// </summary>
        private string[] DetailDefaultSizeHeaders()
        {
            string style = ((_detailStyleNameBox == null ? "" : _detailStyleNameBox.Text) + " " + (_detailHighlightsBox == null ? "" : _detailHighlightsBox.Text)).Trim();
            // The test is ordinal and exact, so a style mentioning both "T恤" and "裤" gets the
            // T-shirt headers.
            if (style.IndexOf("T恤") >= 0) return new[] { "尺码", "衣长", "胸围", "肩宽", "袖长", "袖口", "下摆" };
            if (style.IndexOf("卫衣") >= 0 || style.IndexOf("毛衣") >= 0 || style.IndexOf("衬衫") >= 0) return new[] { "尺码", "肩宽", "袖长", "袖口", "摆围", "大腿围", "下摆" };
            if (style.IndexOf("裤") >= 0) return new[] { "尺码", "腰围", "胸围", "前裆", "臀围", "袖长", "脚口" };
            return new[] { "尺码", "衣长", "胸围", "前裆", "臀围", "脚口", "裙摆" };
        }

        /// <summary>
        /// Estimates a row count from the size-range text, clamped to 1 to 16; blank input gives 8.
        /// </summary>
        private static int ResolveDetailSizeRows(string sizeInfo)
        {
            string text = (sizeInfo ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text)) return 8;
            // Only the first "number-number" pair with two or three digits each is used, with an
            // optional unit after it.
            Match range = Regex.Match(text, @"(\d{2,3})\s*-\s*(\d{2,3})\s*(?:cm|CM|厘米)?");
            int min, max;
            if (range.Success && int.TryParse(range.Groups[1].Value, out min) && int.TryParse(range.Groups[2].Value, out max) && max >= min)
            {
                // A range from 80 up to 200 counts in steps of 10. For example, 160-190cm gives
                // (30 / 10) + 1 = 4 rows, while 40-46 uses step 1 and gives 7.
                int step = min >= 80 && max <= 200 ? 10 : 1;
                return Math.Max(1, Math.Min(16, ((max - min) / step) + 1));
            }
            // Without a numeric range, the row count is the number of tokens. "S/M/L/XL" gives 4,
            // but "S-XXL" has no listed separator and counts as 1.
            string[] parts = text.Split(new char[] { '/', ',', '，', ' ', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            return Math.Max(1, Math.Min(16, parts.Length));
        }

        /// <summary>
        /// Writes every cell, header row included, as tab-joined lines in grid order. With the
        /// usual 63 cells this gives 9 lines of 7 values each. With no cells the result is an empty
        /// string.
        /// </summary>
        private string DetailSizeTableText()
        {
            List<string> rows = new List<string>();
            int columnCount = 7;
            // Integer division drops any incomplete trailing row.
            int rowCount = _detailSizeCells.Count / columnCount;
            for (int r = 0; r < rowCount; r++)
            {
                List<string> values = new List<string>();
                for (int c = 0; c < columnCount; c++)
                {
                    TextBox box = _detailSizeCells[r * columnCount + c];
                    values.Add(box == null ? "" : box.Text.Trim());
                }
                rows.Add(string.Join("\t", values.ToArray()));
            }
            return string.Join("\n", rows.ToArray());
        }

        /// <summary>
        /// Rebuilds the table, then writes the text's rows into the cells. Tab, '|' and ',' all
        /// count as column separators. Each line fills at most 7 cells, and a short line leaves the
        /// rest of its row empty.
        /// </summary>
        private void RestoreDetailSizeTable(string text)
        {
            // Runs before the blank check, so restoring empty text still resets the table to empty
            // cells with fresh headers.
            RebuildDetailSizeTable();
            if (string.IsNullOrWhiteSpace(text)) return;
            string[] rows = text.Split(new char[] { '\n' }, StringSplitOptions.None);
            int columnCount = 7;
            int start = 0;
            int skip = 0;
            if (rows.Length > 0)
            {
                string[] first = rows[0].Split(new char[] { '\t', '|', ',' }, StringSplitOptions.None);
                // When the first field of the first line is a size label or a header word, writing
                // starts at index 7, the first data row, so the generated headers are kept.
                if (first.Length > 0 && LooksLikeSizeValue(first[0])) start = columnCount;
                // A header line, as DetailSizeTableText writes first, is not written again: the
                // data rows under it fill the table from its first data row.
                if (first.Length > 0 && Regex.IsMatch(first[0].Trim(), @"^(尺码|平铺测量|cm|CM)$")) skip = 1;
            }
            int index = start;
            // Writing stops once the cells run out. Lines beyond the 8 data rows are dropped.
            for (int r = skip; r < rows.Length && index < _detailSizeCells.Count; r++)
            {
                string[] cols = rows[r].Split(new char[] { '\t', '|', ',' }, StringSplitOptions.None);
                for (int c = 0; c < cols.Length && c < columnCount && index < _detailSizeCells.Count; c++)
                {
                    // Trim also removes a trailing '\r', since lines are split on '\n' only.
                    _detailSizeCells[index].Text = cols[c].Trim();
                    index++;
                }
                index = start + (r + 1 - skip) * columnCount;
            }
        }

        /// <summary>
        /// True for the header words ("尺码", "平铺测量", "cm" or "CM") and for a whole value that is an
        /// uppercase letter size or a number with two or three digits. Lowercase "m" or "2XL" do
        /// not match.
        /// </summary>
        private static bool LooksLikeSizeValue(string value)
        {
            string v = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v)) return false;
            if (v == "尺码" || Regex.IsMatch(v, @"^(平铺测量|cm|CM)$")) return true;
            return Regex.IsMatch(v, @"^(XS|S|M|L|XL|XXL|XXXL|[0-9]{2,3})$");
        }

        /// <summary>
        /// Lays out the 12 board rows as two columns of six, in the order the board numbers run.
        /// _detailBoardChecks and _detailBoardReferenceButtons get one entry per board, so board i
        /// sits at index i - 1.
        /// </summary>
        private void BuildDetailBoardSelectors()
        {
            _detailBoardChecks.Clear();
            _detailBoardImageBoxes.Clear();
            _detailBoardReferenceButtons.Clear();
            for (int i = 1; i <= 12; i++)
            {
                // Boards 1 to 6 go in the left column at x 354, and 7 to 12 in the right column at
                // x 714. For example, board 8 is in column 1, row 1, at (714, 1008).
                int column = i <= 6 ? 0 : 1;
                int row = (i - 1) % 6;
                double x = column == 0 ? 354 : 714;
                double y = 970 + row * 38;
                Text(_detailGeneratorCenter, i.ToString(CultureInfo.InvariantCulture), x, y + 1, 32, 26, 14, FontWeights.SemiBold, Colors.Muted);
                CheckBox check = OptionBox("");
                // Each board starts selected.
                check.IsChecked = true;
                _detailBoardChecks.Add(check);
                Place(_detailGeneratorCenter, check, x + 36, y, 42, 24);
                AttachCheckSave(check);
                Text(_detailGeneratorCenter, ProductDetailPromptBuilder.DisplayName(i), x + 92, y, 116, 26, 14.5, FontWeights.SemiBold, Colors.Text);
                Button reference = GlassButton("参考图", x + 214, y - 6, 106, 34, false);
                reference.FontSize = 12.8;
                // An empty Tag means no reference images are selected for this board.
                reference.Tag = "";
                // The handler reads the button from the sender, so one shared delegate body can
                // serve every row.
                reference.Click += delegate(object sender, RoutedEventArgs e) { Button b = sender as Button; if (b != null) OpenDetailReferenceMenu(b); };
                _detailBoardReferenceButtons.Add(reference);
                _detailGeneratorCenter.Children.Add(reference);
            }
        }

        /// <summary>
        /// Lists the reference choices that currently have images, in a fixed order: model photos 1
        /// to 4, then the garment front/back entry, then the detail entry. This order is what
        /// stored selections are sorted by.
        /// </summary>
        private string[] DetailReferenceOptions()
        {
            List<string> values = new List<string>();
            // Only the first 4 model slots are offered, and only those with a path set.
            for (int i = 0; i < _detailModelSlots.Count && i < 4; i++)
            {
                if (_detailModelSlots[i] != null && !string.IsNullOrWhiteSpace(_detailModelSlots[i].PathValue))
                    values.Add("模特实景图" + (i + 1).ToString());
            }
            // One entry covers both the front and back garment images; either one being present is
            // enough.
            if ((_detailClothingFrontSlot != null && !string.IsNullOrWhiteSpace(_detailClothingFrontSlot.PathValue))
                || (_detailClothingBackSlot != null && !string.IsNullOrWhiteSpace(_detailClothingBackSlot.PathValue)))
            {
                values.Add("服装正背图");
            }
            if (CountPresent(_detailClothingDetailSlots) > 0) values.Add("细节图");
            return values.ToArray();
        }

        /// <summary>
        /// Returns all six reference names as one semicolon-joined string, in the same order
        /// DetailReferenceOptions uses.
        /// </summary>
        private string DetailAllReferenceModes()
        {
            return "模特实景图1;模特实景图2;模特实景图3;模特实景图4;服装正背图;细节图";
        }

        /// <summary>
        /// Re-checks every board's selection against the images loaded now. Choices whose images
        /// are gone are dropped from the Tag, and the button label is updated.
        /// </summary>
        private void RefreshDetailReferenceOptions()
        {
            foreach (Button button in _detailBoardReferenceButtons)
            {
                button.Tag = NormalizeDetailReferenceTag(Convert.ToString(button.Tag));
                UpdateDetailReferenceButtonText(button);
            }
        }

        /// <summary>
        /// Builds a fresh checkable menu under the button each time it opens. Toggling an item
        /// rewrites the button's Tag at once, so nothing needs to happen when the menu closes.
        /// </summary>
        private void OpenDetailReferenceMenu(Button button)
        {
            if (button == null) return;
            button.Tag = NormalizeDetailReferenceTag(Convert.ToString(button.Tag));
            // This set is captured by every item's click handler. It holds the running selection
            // while the menu stays open.
            HashSet<string> selected = new HashSet<string>((Convert.ToString(button.Tag) ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            ContextMenu menu = new ContextMenu();
            string[] options = DetailReferenceOptions();
            // With no images loaded, the menu shows one disabled line instead of staying empty.
            if (options.Length == 0)
            {
                MenuItem empty = new MenuItem();
                empty.Header = "暂无可选参考图";
                empty.IsEnabled = false;
                menu.Items.Add(empty);
            }
            for (int i = 0; i < options.Length; i++)
            {
                string option = options[i];
                MenuItem item = new MenuItem();
                item.Header = option;
                item.IsCheckable = true;
                // StaysOpenOnClick lets several items be toggled in one opening of the menu.
                item.StaysOpenOnClick = true;
                item.IsChecked = selected.Contains(option);
                item.Click += delegate(object sender, RoutedEventArgs e)
                {
                    MenuItem source = sender as MenuItem;
                    if (source == null) return;
                    if (source.IsChecked) selected.Add(Convert.ToString(source.Header));
                    else selected.Remove(Convert.ToString(source.Header));
                    List<string> ordered = new List<string>();
                    // The Tag is rebuilt in canonical option order, not click order, and only from
                    // options still available when the click happens.
                    foreach (string opt in DetailReferenceOptions()) if (selected.Contains(opt)) ordered.Add(opt);
                    button.Tag = ordered.Count == 0 ? "" : string.Join(";", ordered.ToArray());
                    UpdateDetailReferenceButtonText(button);
                };
                menu.Items.Add(item);
            }
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Normalizes the button's Tag, stores it back, and sets the label: the plain "参考图" when
        /// nothing is selected, otherwise the item count. For example, "模特实景图1;细节图" becomes "参考图 2
        /// 项".
        /// </summary>
        private void UpdateDetailReferenceButtonText(Button button)
        {
            if (button == null) return;
            string value = NormalizeDetailReferenceTag(Convert.ToString(button.Tag));
            button.Tag = value;
            if (string.IsNullOrWhiteSpace(value)) button.Content = "参考图";
            else if (value == "all") button.Content = "全部图片";
            else
            {
                int count = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
                button.Content = "参考图 " + count.ToString() + " 项";
            }
        }

        /// <summary>
        /// Keeps only selected names that are current options, without duplicates, in
        /// DetailReferenceOptions order, joined with ';'. Blank input and "all" both return an
        /// empty string.
        /// </summary>
        private string NormalizeDetailReferenceTag(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text == "all") return "";
            HashSet<string> available = new HashSet<string>(DetailReferenceOptions());
            HashSet<string> selected = new HashSet<string>((text ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            List<string> ordered = new List<string>();
            foreach (string option in DetailReferenceOptions()) if (available.Contains(option) && selected.Contains(option)) ordered.Add(option);
            return ordered.Count == 0 ? "" : string.Join(";", ordered.ToArray());
        }

        /// <summary>
        /// Creates the hidden "AI 识别中…" overlay on the generator canvas once. SetDetailAiLoading
        /// then only toggles its visibility.
        /// </summary>
        private void BuildDetailAiOverlay()
        {
            _detailAiOverlay = new Border();
            _detailAiOverlay.Width = 762;
            _detailAiOverlay.Height = 1080;
            _detailAiOverlay.CornerRadius = new CornerRadius(22);
            // An alpha of 138 out of 255 keeps the form underneath visible but dimmed.
            _detailAiOverlay.Background = new SolidColorBrush(Color.FromArgb(138, 248, 245, 244));
            _detailAiOverlay.Visibility = Visibility.Collapsed;
            // A Z index of 200 places the overlay above the other children of the canvas while it
            // is shown.
            Panel.SetZIndex(_detailAiOverlay, 200);
            StackPanel box = new StackPanel();
            box.Width = 300;
            box.HorizontalAlignment = HorizontalAlignment.Center;
            box.VerticalAlignment = VerticalAlignment.Center;
            ProgressBar bar = new ProgressBar();
            bar.Width = 170;
            bar.Height = 10;
            bar.IsIndeterminate = true;
            bar.Foreground = new SolidColorBrush(Colors.Primary);
            bar.Background = new SolidColorBrush(Color.FromArgb(120, 240, 239, 239));
            TextBlock text = new TextBlock();
            text.Text = "AI 识别中…";
            text.Margin = new Thickness(0, 18, 0, 0);
            text.FontSize = 18;
            text.FontWeight = FontWeights.SemiBold;
            text.Foreground = new SolidColorBrush(Colors.Text);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            box.Children.Add(bar);
            box.Children.Add(text);
            _detailAiOverlay.Child = box;
            Canvas.SetLeft(_detailAiOverlay, 324);
            Canvas.SetTop(_detailAiOverlay, 136);
            _detailGeneratorCenter.Children.Add(_detailAiOverlay);
        }

        /// <summary>
        /// Does nothing if BuildDetailAiOverlay has not created the overlay yet.
        /// </summary>
        private void SetDetailAiLoading(bool loading)
        {
            if (_detailAiOverlay != null) _detailAiOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Checks the token, then the size range, then that at least one image exists, stopping at
        /// the first failure with a message. Only then does it show the overlay and run the request
        /// on the thread pool.
        /// </summary>
        private void StartDetailAiRecognition()
        {
            AppConfig cfg = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken))
            {
                MessageBox.Show("当前账号没有 AI 识别权限，请联系服务器管理员开通。", "产品细节海报生成器");
                return;
            }
            // Form values are read here on the UI thread, because the background task cannot touch
            // the controls.
            string sizeInfo = DetailSizeInfoValue();
            if (string.IsNullOrWhiteSpace(sizeInfo))
            {
                MessageBox.Show("请先补充尺码范围，例如 S-XXL。该字段是核心识别字段。", "AI 识别");
                return;
            }
            List<string> images = BuildDetailAllImages();
            if (images.Count == 0)
            {
                MessageBox.Show("请至少上传一张参考图。", "AI 识别");
                return;
            }
            SetDetailAiLoading(true);
            Task.Run(async delegate()
            {
                try
                {
                    DetailRecognitionResult result = await RequestDetailRecognition(cfg, images, sizeInfo);
                    // The result is applied, the overlay hidden and the state saved, in that
                    // order, in one UI-thread callback.
                    PostToUi(delegate() { ApplyDetailRecognition(result); SetDetailAiLoading(false); SaveOperationStateSafe(); });
                }
                catch (Exception ex)
                {
                    // Every failure of the request ends here. The overlay is hidden and the
                    // exception message is shown.
                    PostToUi(delegate() { SetDetailAiLoading(false); MessageBox.Show(ex.Message, "AI 识别失败"); });
                }
            });
        }

        /// <summary>
        /// Charges the recognition, then asks ApiClient with the key the charge gave. A failed
        /// request is refunded and its error passed on to the caller's message.
        /// </summary>
        private async Task<DetailRecognitionResult> RequestDetailRecognition(AppConfig cfg, List<string> images, string sizeInfo)
        {
            // Starts as null, so if ChargeForFeatureAsync itself throws, null is what gets passed
            // to RefundChargeQuiet.
            AccountChargeResult charge = null;
            try
            {
                // The "N" format gives a fresh 32-hex-digit identifier without hyphens for each
                // call.
                charge = await ChargeForFeatureAsync(Tx.T393216(), "详情页AI识别", 0.2, Guid.NewGuid().ToString("N"));
                return await ApiClient.RecognizeDetailProductAsync(charge.ApiKey, _config.AuthToken, vg.abn.Rw(), images, sizeInfo);
            }
            catch (Exception ex)
            {
                RefundChargeQuiet(charge, "详情页AI识别", ex.Message);
                // A bare throw keeps the original exception and stack, so StartDetailAiRecognition
                // shows the API's own message.
                throw;
            }
        }

        /// <summary>
        /// Copies only the non-blank fields of the result into the form, so fields the AI left
        /// empty keep what the user entered.
        /// </summary>
        private void ApplyDetailRecognition(DetailRecognitionResult result)
        {
            if (result == null) return;
            if (!string.IsNullOrWhiteSpace(result.StyleName)) _detailStyleNameBox.Text = result.StyleName;
            if (!string.IsNullOrWhiteSpace(result.Color)) RestoreDetailColors(result.Color);
            if (!string.IsNullOrWhiteSpace(result.Fabric)) _detailFabricBox.Text = result.Fabric;
            if (!string.IsNullOrWhiteSpace(result.Highlights)) SetInputText(_detailHighlightsBox, result.Highlights);
            // The typed flag is set first, so DetailSizeInfoValue returns this range even when it
            // has no letter size in it.
            if (!string.IsNullOrWhiteSpace(result.SizeInfo)) { _detailSizeRangeTyped = true; SetInputText(_detailSizeRangeBox, result.SizeInfo); }
            // Runs after the style name and highlights are set, because the rebuild inside
            // RestoreDetailSizeTable picks its headers from those two fields.
            if (!string.IsNullOrWhiteSpace(result.SizeDetail)) RestoreDetailSizeTable(result.SizeDetail);
        }

        /// <summary>
        /// Returns the size range only if it looks like a letter size or the user has marked it as
        /// typed, otherwise an empty string. For example, an untyped "160-190" gives an empty
        /// string, which stops recognition.
        /// </summary>
        private string DetailSizeInfoValue()
        {
            string value = GetInputText(_detailSizeRangeBox);
            if (IsDetailLetterSize(value)) return value.Trim();
            if (!_detailSizeRangeTyped) return "";
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// True when the text contains "码" or "尺寸", or the letter S in either case anywhere. "XS"
        /// and "S-XXL" pass, while "M-XL" and "XL" do not.
        /// </summary>
        private static bool IsDetailLetterSize(string value)
        {
            string text = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (text.IndexOf("码", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("尺寸", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("尺码", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return text.IndexOf("S", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Hooks the fixed text fields of the detail form for saving. The size-table cells get the
        /// same hook when RebuildDetailSizeTable creates them.
        /// </summary>
        private void AttachDetailStateAutosave()
        {
            AttachTextSave(_detailStyleNameBox);
            AttachTextSave(_detailSkuBox);
            AttachTextSave(_detailFabricBox);
            AttachTextSave(_detailHighlightsBox);
            AttachTextSave(_detailSizeRangeBox);
            AttachTextSave(_detailRequirementText);
        }

        /// <summary>
        /// Places the settings controls at fixed canvas positions. Fields step down by 84 pixels
        /// from y 244 to 664, and the two toggles by 80. Editing only changes the controls; values
        /// are written when the save button calls SaveSettings.
        /// </summary>
        private void BuildSettings()
        {
            Border card = Glass(202, 132, 1044, 960, 42);
            _settingsPage.Children.Add(card);
            Text(_settingsPage, "设置", 0, 170, W, 56, 34, FontWeights.Normal, Colors.Text, TextAlignment.Center);

            // The out parameter stores the value control in its field, for code that updates the
            // account text later.
            SettingsInfoField("账号", out _settingsAccountValue, 266, 244, 916);
            _logoutButton = GlassButton("退出登录", 1030, 264, 126, 44, false);
            _logoutButton.FontSize = 14;
            _logoutButton.Click += async delegate(object sender, RoutedEventArgs e) { await LogoutAndExit(); };
            _settingsPage.Children.Add(_logoutButton);

            SettingsInfoField("功能", out _settingsFeatureValue, 266, 328, 916);
            _saveDirBox = Input(_config.SaveDir);
            SettingsField("导出保存路径", _saveDirBox, 266, 412, 916, 590);
            Button browse = GlassButton("浏览", 1110, 432, 46, 36, false);
            browse.Click += delegate { ChooseSaveDir(); };
            _settingsPage.Children.Add(browse);
            // The choices are fixed texts; the saved DefaultApi value is handed to Combo along
            // with them.
            _defaultApiBox = Combo(new[] { "API1 / 套餐用量", "API2 / OpenAI", "API3 / 生图平台" }, _config.DefaultApi);
            SettingsField("默认接口", _defaultApiBox, 266, 496, 916);
            _defaultRatioBox = Combo(new[] { "9:16 竖版", "16:9 横版", "1:1 方图", "4:5 竖图", "3:4 竖图", "2:3 竖图", "3:2 横图" }, _config.DefaultRatio);
            SettingsField("默认比例", _defaultRatioBox, 266, 580, 916);
            _defaultCountBox = Input(_config.DefaultCount.ToString());
            SettingsField("默认生成数量", _defaultCountBox, 266, 664, 916);
            _rememberToggle = new ToggleBox("保存配置", _config.RememberConfig);
            Place(_settingsPage, _rememberToggle, 266, 748, 916, 64);
            _soundToggle = new ToggleBox("声音提示", _config.EnableSound);
            Place(_settingsPage, _soundToggle, 266, 828, 916, 64);
            Button save = GlassButton("保存设置", 590, 930, 270, 64, true);
            save.Click += delegate { SaveSettings(); };
            _settingsPage.Children.Add(save);
            // Runs last, after the account and feature value fields have been assigned above.
            UpdateAccountBadge();
        }

        /// <summary>
        /// The settings page's logout: the page closes, and LogoutAccountAsync ends the session
        /// and shows the login overlay.
        /// </summary>
        private async Task LogoutAndExit()
        {
            ShowSettings(false);
            await LogoutAccountAsync();
        }

        /// <summary>
        /// Runs the action on the UI thread without waiting for it; used by work that ends on the
        /// thread pool.
        /// </summary>
        private void PostToUi(Action action)
        {
            // The returned operation is not kept, so any exception thrown by the action surfaces
            // on the dispatcher thread, not to the caller.
            Dispatcher.BeginInvoke(action);
        }
    }
}
