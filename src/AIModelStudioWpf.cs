/*
 * Builds parts of a WPF client for generation sub-tasks, their output files and video key charges.
 * SubTaskRow is a card for one sub-task: its owner pushes status, error and output path in through
 * Update, reads them back with Snapshot, and gets retry requests through the callback passed to
 * the constructor. VideoKeyParts splits a user-entered video key into two halves. VideoKeyManager
 * posts the second half and an amount to a configured endpoint and gets back a one-time access key
 * with balance figures. VideoUsageRecordStore keeps a newest-first JSON list of video charges
 * under the config directory, and VideoUsageRecord turns an entry into the UsageRecord that
 * UsageRecordRow draws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Fixed 222×112 card laid out on a Canvas with absolute coordinates. It starts in the queued
    /// state, shown as "等待中" with warning colours, and its preview button stays disabled until
    /// Update supplies a path to a file that exists.
    /// </summary>
    internal sealed class SubTaskRow : Border
    {
        /// <summary>
        /// Index given at construction. The retry callback always receives this value, whatever
        /// index a caller later passes to Snapshot.
        /// </summary>
        private readonly int _index;
        private readonly Border _statusPill;
        private readonly TextBlock _title;
        private readonly TextBlock _status;
        private readonly TextBlock _error;
        private readonly TextBox _append;
        private readonly Button _viewButton;
        /// <summary>
        /// Holds a path only if the file existed at the last Update; otherwise it is "", which
        /// keeps the preview button disabled.
        /// </summary>
        private string _path = "";
        /// <summary>
        /// Raw error text as last passed to Update, with null stored as "". Snapshot reports this
        /// value.
        /// </summary>
        private string _errorText = "";

        public SubTaskRow(int index, Action<int, string> retry)
        {
            _index = index;
            Width = 222;
            Height = 112;
            Margin = new Thickness(0, 0, 0, 10);
            CornerRadius = new CornerRadius(10);
            BorderThickness = new Thickness(1);
            BorderBrush = new SolidColorBrush(Colors.Border);
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();

            var c = new Canvas();
            Child = c;
            _title = Label("任务" + index.ToString(), 12, 10, 92, 22, 13, FontWeights.Bold, Colors.Text);
            c.Children.Add(_title);
            // The pill is added before the status text and sits under it, so Update's background
            // colour shows behind the label.
            _statusPill = new Border { Width = 66, Height = 26, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Colors.Border) };
            Canvas.SetLeft(_statusPill, 92); Canvas.SetTop(_statusPill, 7); c.Children.Add(_statusPill);
            _status = new TextBlock { Width = 74, Height = 22, FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Microsoft YaHei UI"), Foreground = new SolidColorBrush(Colors.Muted), TextAlignment = TextAlignment.Center };
            Canvas.SetLeft(_status, 88); Canvas.SetTop(_status, 10); c.Children.Add(_status);
            _error = Label("", 12, 42, 198, 14, 10, FontWeights.Normal, Colors.Danger);
            _error.ToolTip = null;
            _error.Visibility = Visibility.Hidden;
            c.Children.Add(_error);

            _append = new TextBox
            {
                Width = 132,
                Height = 34,
                FontSize = 13,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                Text = "补充动作描述",
                Foreground = new SolidColorBrush(Colors.Muted),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Colors.SurfaceSubtle),
                Padding = new Thickness(10, 0, 10, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Template = RoundedSubTaskTextBoxTemplate(),
                Effect = null
            };
            // The placeholder is ordinary text in the box. Focus clears it only while it is still
            // the placeholder, so text the user has typed stays.
            _append.GotKeyboardFocus += (s, e) => { if (_append.Text == "补充动作描述") { _append.Text = ""; _append.Foreground = new SolidColorBrush(Colors.Text); } };
            // An empty or whitespace-only box gets the muted placeholder back when focus leaves
            // it.
            _append.LostKeyboardFocus += (s, e) => { if (String.IsNullOrWhiteSpace(_append.Text)) { _append.Text = "补充动作描述"; _append.Foreground = new SolidColorBrush(Colors.Muted); } };
            Canvas.SetLeft(_append, 12); Canvas.SetTop(_append, 60); c.Children.Add(_append);
            _viewButton = MainWindow.GlassButton("紧急预览", 148, 40, 68, 30, false);
            _viewButton.FontSize = 12.5;
            // The button acts only on the path stored by the last Update, and OpenOutputFile
            // checks again that the file exists.
            _viewButton.Click += (s, e) => { if (!String.IsNullOrWhiteSpace(_path)) OpenOutputFile(_path); };
            _viewButton.IsEnabled = false;
            _viewButton.Opacity = 0.45;
            c.Children.Add(_viewButton);

            var retryButton = MainWindow.GlassButton("重新生成", 148, 76, 68, 30, false);
            retryButton.FontSize = 12;
            // The placeholder is sent as "", so a user who types exactly the placeholder text also
            // sends an empty description.
            retryButton.Click += (s, e) => retry(_index, _append.Text == "补充动作描述" ? "" : _append.Text);
            c.Children.Add(retryButton);
            // Sets the starting state: "排队" is shown as "等待中", gets warning colours, and leaves
            // the preview disabled because the path is empty.
            Update("排队", "", "");
        }

        public void SetTitle(string title)
        {
            _title.Text = title;
            // Widens the title from the constructor's 92 to 106 so a longer title has room.
            _title.Width = 106;
        }

        /// <summary>
        /// Colours are chosen from the raw status before DisplayStatus maps it: the row's own words
        /// and the texts TaskProgressCard writes. Unknown statuses fall to the muted style. A null
        /// error is stored as "".
        /// </summary>
        public void Update(string status, string error, string path)
        {
            _status.Text = DisplayStatus(status);
            _errorText = error ?? "";
            _error.Text = String.IsNullOrWhiteSpace(error) ? "" : error;
            if (status == "成功" || status == "生成成功")
            {
                _status.Foreground = new SolidColorBrush(Colors.Success);
                _statusPill.Background = new SolidColorBrush(Color.FromRgb(220, 252, 231));
            }
            else if (status == "失败" || status == "取消" || status == "生成失败" || status == "重试失败")
            {
                _status.Foreground = new SolidColorBrush(Colors.Danger);
                _statusPill.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
            }
            else if (status == "运行" || status == "提交" || status == "排队" || status == "生成中..." || status == "提交成功..." || status == "等待生成..." || status == "等待重试下载...")
            {
                _status.Foreground = new SolidColorBrush(Colors.Warning);
                _statusPill.Background = new SolidColorBrush(Color.FromRgb(254, 249, 195));
            }
            else
            {
                _status.Foreground = new SolidColorBrush(Colors.Muted);
                _statusPill.Background = new SolidColorBrush(Colors.SurfaceSubtle);
            }
            // The path is kept only if the file exists right now. Any other value clears the
            // stored path and disables preview, so a row that once had output loses it when
            // updated with an empty path.
            if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                _path = path;
                _viewButton.IsEnabled = true;
                _viewButton.Opacity = 1;
            }
            else
            {
                _path = "";
                _viewButton.IsEnabled = false;
                _viewButton.Opacity = 0.45;
            }
        }

        /// <summary>
        /// Only two raw statuses are renamed, for example "取消" becomes "已取消"; every other status is
        /// shown as given.
        /// </summary>
        private static string DisplayStatus(string status)
        {
            if (status == "排队") return "等待中";
            if (status == "取消") return "已取消";
            return status;
        }

        /// <summary>
        /// Status comes from the displayed text after DisplayStatus, so a queued row reports "等待中"
        /// rather than "排队". Error and Path are the stored values, not the control text.
        /// </summary>
        public SubTaskSnapshot Snapshot(int index)
        {
            return new SubTaskSnapshot
            {
                Index = index,
                Status = _status.Text,
                Error = _errorText,
                Path = _path
            };
        }

        /// <summary>
        /// Replaces the TextBox's look with a rounded border. The ScrollViewer must be named
        /// PART_ContentHost because a WPF TextBox shows and edits its text inside the template part
        /// with that name.
        /// </summary>
        private static ControlTemplate RoundedSubTaskTextBoxTemplate()
        {
            var template = new ControlTemplate(typeof(TextBox));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, MainWindow.EdgeBrush());
            // Binding Background to the templated parent lets the TextBox's own Background
            // (SurfaceSubtle) fill the rounded border, while the border brush stays fixed.
            border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            var host = new FrameworkElementFactory(typeof(ScrollViewer));
            host.Name = "PART_ContentHost";
            host.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 10, 0));
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // A fixed 20-pixel host, centred in the 34-pixel box, keeps one line of text
            // vertically centred.
            host.SetValue(FrameworkElement.HeightProperty, 20.0);
            border.AppendChild(host);
            template.VisualTree = border;
            return template;
        }

        private static TextBlock Label(string text, double x, double y, double w, double h, double size, FontWeight weight, Color color)
        {
            var t = new TextBlock { Text = text, Width = w, Height = h, FontSize = size, FontWeight = weight, FontFamily = new FontFamily("Microsoft YaHei UI"), Foreground = new SolidColorBrush(color) };
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y);
            return t;
        }

        /// <summary>
        /// Files whose extension looks like an image open in an in-app viewer, and all other files
        /// open in the shell's default program. An error from either path is shown in a message box
        /// instead of being thrown, and a file that has disappeared is ignored without notice.
        /// </summary>
        private static void OpenOutputFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                if (IsImageFile(path))
                {
                    ShowLargeImage(path);
                    return;
                }

                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开文件失败：" + ex.Message, "AI模型镜像工作室");
            }
        }

        private static bool IsImageFile(string path)
        {
            // The extension is compared in lower case, so "A.PNG" and "a.png" both count as
            // images. The check uses only the name, not the file contents.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".gif" || ext == ".webp";
        }

        /// <summary>
        /// Opens a non-modal 900×900 window, centred on screen, in which the image is scaled
        /// uniformly to fit.
        /// </summary>
        private static void ShowLargeImage(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var win = new Window();
            win.Title = Path.GetFileName(path);
            win.Width = 900;
            win.Height = 900;
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var image = new System.Windows.Controls.Image();
            image.Stretch = System.Windows.Media.Stretch.Uniform;
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the window does not keep the file
            // open afterwards.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // new Uri needs an absolute path. A relative path throws here, and OpenOutputFile's
            // catch reports it.
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            image.Source = bitmap;
            win.Content = image;
            win.Show();
        }
    }

    /// <summary>
    /// One 1248×54 table line with five columns at fixed x positions, plus a 1-pixel divider along
    /// the bottom edge at y = 53.
    /// </summary>
    internal sealed class UsageRecordRow : System.Windows.Controls.Canvas
    {
        public UsageRecordRow(UsageRecord record)
        {
            Width = 1248;
            Height = 54;
            Children.Add(Cell(record.TimeText, 34, 10, 250, 30, TextAlignment.Left));
            Children.Add(Cell(record.TokenName, 354, 10, 170, 30, TextAlignment.Left));
            // The model column uses font size 15 instead of the default 17, which fits more of a
            // long model name in its 250-pixel width.
            Children.Add(Cell(record.ModelName, 602, 10, 250, 30, TextAlignment.Left, 15));
            Children.Add(Cell(record.DurationText, 884, 10, 130, 30, TextAlignment.Left));
            Children.Add(Cell(record.CostText, 1086, 10, 140, 30, TextAlignment.Left));

            var line = new Border
            {
                Width = 1248,
                Height = 1.0,
                Background = new SolidColorBrush(Color.FromArgb(30, 120, 120, 120))
            };
            Canvas.SetLeft(line, 0);
            Canvas.SetTop(line, 53);
            Children.Add(line);
        }

        private static TextBlock Cell(string text, double x, double y, double w, double h, TextAlignment alignment)
        {
            return Cell(text, x, y, w, h, alignment, 17);
        }

        /// <summary>
        /// Text that is too long is cut with an ellipsis, and the tooltip shows the full value.
        /// </summary>
        private static TextBlock Cell(string text, double x, double y, double w, double h, TextAlignment alignment, double fontSize)
        {
            var t = new TextBlock
            {
                Text = text,
                Width = w,
                Height = h,
                FontSize = fontSize,
                FontFamily = new FontFamily("Microsoft YaHei UI"),
                Foreground = new SolidColorBrush(Colors.Text),
                TextAlignment = alignment,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = text
            };
            Canvas.SetLeft(t, x);
            Canvas.SetTop(t, y);
            return t;
        }
    }

    internal sealed class UsageRecord
    {
        public string TimeText = "";
        public string TokenName = "";
        public string ModelName = "";
        public string DurationText = "";
        public string CostText = "";
    }

    internal sealed class VideoKeyParts
    {
        public string KeyA = "";
        public string KeyB = "";

        /// <summary>
        /// Tries "---" first, and that form needs exactly two pieces: "abc---def" gives KeyA "abc"
        /// and KeyB "def". Otherwise it splits at the last full-width comma, so "x，y，z" gives KeyA
        /// "x，y" and KeyB "z". Both halves are trimmed and must be non-empty, or the method returns
        /// false with parts null.
        /// </summary>
        public static bool TryParse(string value, out VideoKeyParts parts)
        {
            parts = null;
            if (String.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string keyA = "";
            string keyB = "";
            string[] split = value.Split(new string[] { "---" }, StringSplitOptions.None);
            // A value such as "a---b---c" has three pieces and falls through to the comma rule.
            if (split.Length == 2)
            {
                keyA = (split[0] ?? "").Trim();
                keyB = (split[1] ?? "").Trim();
            }
            else
            {
                string separator = "，";
                int index = value.LastIndexOf(separator, StringComparison.Ordinal);
                // index is -1 when there is no comma and 0 when the comma comes first, and the
                // second test rejects a comma at the very end. All three cases leave one half
                // empty.
                if (index <= 0 || index + separator.Length >= value.Length)
                {
                    return false;
                }
                keyA = value.Substring(0, index).Trim();
                keyB = value.Substring(index + separator.Length).Trim();
            }

            if (String.IsNullOrWhiteSpace(keyA) || String.IsNullOrWhiteSpace(keyB))
            {
                return false;
            }

            parts = new VideoKeyParts { KeyA = keyA, KeyB = keyB };
            return true;
        }
    }

    internal sealed class VideoKeyManagerResult
    {
        public string AccessKey = "";
        public double Deducted;
        public double RemainingBalance;
        public bool HasRemainingBalance;
    }

    internal static class VideoKeyManager
    {
        /// <summary>
        /// One shared client with a 30-second timeout is used for every verify request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Read from the template store on every access, so the URL logged and the URL posted to
        /// are both looked up when the request is made.
        /// </summary>
        private static string VerifyUrl
        {
            get { return PromptTemplateStore.GetRequired("video-key-verify-endpoint").Trim(); }
        }

        private static string Hidden(params int[] values)
        {
            char[] chars = new char[values.Length];
            for (int i = 0; i < values.Length; i++) chars[i] = (char)values[i];
            return new string(chars);
        }

        /// <summary>
        /// Posts {"token": keyB, "amount": amount} as JSON and returns the one-time key along with
        /// the deducted amount and remaining balance. The method throws on an empty keyB, a non-2xx
        /// status, a body that is not a JSON object, any "error" field, or a missing key.
        /// </summary>
        public static async Task<VideoKeyManagerResult> RequestOneTimeKeyAsync(string keyB, double amount)
        {
            if (String.IsNullOrWhiteSpace(keyB))
            {
                throw new Exception("视频 Key 后半段为空");
            }

            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "token", keyB },
                { "amount", amount }
            });
            // The amount is logged to four decimals, for example 1.5 as "1.5000". The body is not
            // logged because it contains keyB.
            ApiDebugLogger.Log("Key2 验证请求", "URL=" + VerifyUrl + "；金额=" + amount.ToString("0.0000") + "；请求体已隐藏");

            using (var request = new HttpRequestMessage(HttpMethod.Post, VerifyUrl))
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using (var response = await Client.SendAsync(request))
                {
                    string content = await response.Content.ReadAsStringAsync();
                    // The raw response is logged only after the oneTimeKey and accessKey values
                    // are masked.
                    ApiDebugLogger.Log("Key2 验证原始返回", "HTTP " + (int)response.StatusCode + "；响应=" + MaskOneTimeKey(content));
                    if (!response.IsSuccessStatusCode)
                    {
                        // Only the first 180 characters of the response are included in the
                        // exception message.
                        throw new Exception("验证地址返回 HTTP " + (int)response.StatusCode + ": " + Shorten(content));
                    }

                    Dictionary<string, object> dict = Json.DeserializeObject(content) as Dictionary<string, object>;
                    if (dict == null)
                    {
                        throw new Exception("验证地址返回的 JSON 格式不正确");
                    }

                    string error = GetString(dict, "error");
                    // "not_found" in any letter case is reported as insufficient Key2 quota, and
                    // every other non-blank error is passed on as a business error.
                    if (String.Equals(error, "not_found", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Key2 额度不足");
                    }
                    if (!String.IsNullOrWhiteSpace(error))
                    {
                        throw new Exception("验证地址返回业务错误：" + error);
                    }

                    string oneTimeKey = GetString(dict, "oneTimeKey");
                    if (String.IsNullOrWhiteSpace(oneTimeKey))
                    {
                        // The exact-case key is tried first, then the all-lower-case spelling.
                        oneTimeKey = GetString(dict, "onetimekey");
                    }
                    if (String.IsNullOrWhiteSpace(oneTimeKey))
                    {
                        throw new Exception("验证成功，但返回 JSON 中没有 oneTimeKey");
                    }

                    return new VideoKeyManagerResult
                    {
                        AccessKey = oneTimeKey,
                        Deducted = GetDouble(dict, "deducted"),
                        RemainingBalance = GetDouble(dict, "remainingBalance"),
                        HasRemainingBalance = dict.ContainsKey("remainingBalance")
                    };
                }
            }
        }

        private static string GetString(Dictionary<string, object> dict, string key)
        {
            object value;
            return dict != null && dict.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value)
                : "";
        }

        /// <summary>
        /// A missing or null field gives 0, and so does a value whose text does not parse as a
        /// number, such as a non-numeric string.
        /// </summary>
        private static double GetDouble(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null) return 0;
            double n;
            return Double.TryParse(Convert.ToString(value), out n) ? n : 0;
        }

        private static string MaskOneTimeKey(string text)
        {
            if (String.IsNullOrWhiteSpace(text)) return "";
            // Matches only quoted string values, with any key case and any spacing around the
            // colon: {"oneTimeKey":"abc"} becomes {"oneTimeKey":"<hidden>"}.
            string masked = Regex.Replace(text, "(?i)(\"oneTimeKey\"\\s*:\\s*\")[^\"]*\"", "$1<hidden>\"");
            masked = Regex.Replace(masked, "(?i)(\"accessKey\"\\s*:\\s*\")[^\"]*\"", "$1<hidden>\"");
            return masked;
        }

        private static string Shorten(string text)
        {
            if (String.IsNullOrWhiteSpace(text)) return "";
            // Cuts at 180 characters with no ellipsis added.
            return text.Length <= 180 ? text : text.Substring(0, 180);
        }
    }

    internal sealed class VideoUsageRecord
    {
        public DateTime Time;
        public string LocalTimeText = "";
        public string ModelName = "";
        public double CostYuan;
        public double RemainingBalance;
        public bool HasRemainingBalance;

        /// <summary>
        /// Token and duration columns stay blank. The cost is shown to four decimals, so 0.5
        /// becomes "0.5000 元".
        /// </summary>
        public UsageRecord ToUsageRecord()
        {
            return new UsageRecord
            {
                TimeText = !String.IsNullOrWhiteSpace(LocalTimeText) ? LocalTimeText : (Time <= DateTime.MinValue ? "" : Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
                TokenName = "",
                ModelName = ModelName,
                DurationText = "",
                CostText = CostYuan.ToString("0.0000") + " 元"
            };
        }
    }

    internal static class VideoUsageRecordStore
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// One lock for both reads and the read-modify-write in Add, so two Add calls in this
        /// process cannot drop each other's record.
        /// </summary>
        private static readonly object SaveLock = new object();

        private static string PathName
        {
            get
            {
                // Stored under ConfigStore.ConfigDir, which Add creates if it does not exist
                // before writing.
                return System.IO.Path.Combine(ConfigStore.ConfigDir, "video-usage-records.json");
            }
        }

        /// <summary>
        /// Reads the whole list, puts the new record at index 0 so the list stays newest first, and
        /// rewrites the whole file as UTF-8 JSON.
        /// </summary>
        public static void Add(string modelName, double costYuan, double remainingBalance, bool hasRemainingBalance)
        {
            lock (SaveLock)
            {
                DateTime now = DateTime.Now;
                List<VideoUsageRecord> records = LoadUnsafe();
                // A file that cannot be read now is left as it is rather than rewritten with the
                // new record alone.
                if (records == null) return;
                records.Insert(0, new VideoUsageRecord
                {
                    Time = now,
                    LocalTimeText = now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ModelName = modelName,
                    CostYuan = costYuan,
                    RemainingBalance = remainingBalance,
                    HasRemainingBalance = hasRemainingBalance
                });
                Directory.CreateDirectory(ConfigStore.ConfigDir);
                File.WriteAllText(PathName, Json.Serialize(records), System.Text.Encoding.UTF8);
            }
        }

        /// <summary>
        /// Unlike Add, a read failure here is shown to the caller as an empty list, so callers
        /// cannot tell a broken file from no records.
        /// </summary>
        public static List<VideoUsageRecord> Load()
        {
            lock (SaveLock)
            {
                return LoadUnsafe() ?? new List<VideoUsageRecord>();
            }
        }

        /// <summary>
        /// Callers must hold SaveLock. A missing file yields an empty list, and an unreadable or
        /// malformed one null.
        /// </summary>
        private static List<VideoUsageRecord> LoadUnsafe()
        {
            try
            {
                if (!File.Exists(PathName)) return new List<VideoUsageRecord>();
                string text = File.ReadAllText(PathName, System.Text.Encoding.UTF8);
                var records = Json.Deserialize<List<VideoUsageRecord>>(text);
                return records ?? new List<VideoUsageRecord>();
            }
            catch
            {
                return null;
            }
        }
    }
}
