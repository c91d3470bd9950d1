/*
 * Shows one task split into numbered subtasks 1 to total as a card with a done count, a progress
 * bar, a status pill and a collapsible list of SubTaskRow controls. Callers push status strings
 * through UpdateRow or its wrappers (SetWaiting, SetResult, RestoreRows, FailWaiting); each writes
 * _statuses, forwards to the matching row and then calls Refresh, which recounts all statuses to
 * redraw the summary and enable Retry. _statuses is what the queries FailedIndices, AllSuccess,
 * IsFinished and IsPromptPlanFailed read. SnapshotRows and RestoreRows let a caller save and
 * reload row states, and clicking the card or the details button grows it to show the rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AIModelStudioWpf
{
    internal sealed class TaskProgressCard : Border
    {
        private readonly Canvas _canvas;
        private readonly StackPanel _rowsPanel;
        private readonly TextBlock _progressText;
        private readonly TextBlock _statusText;
        private readonly Border _progressFill;
        private readonly Border _statusPill;
        private readonly Button _detailsButton;
        private readonly Button _retryButton;
        /// <summary>
        /// Status string per subtask index; it starts with keys 1 to _total, but UpdateRow also
        /// stores an index that has no row, and Refresh counts that entry too.
        /// </summary>
        private readonly Dictionary<int, string> _statuses = new Dictionary<int, string>();
        private readonly Dictionary<int, SubTaskRow> _rows = new Dictionary<int, SubTaskRow>();
        private readonly string _taskId;
        private readonly int _total;
        private bool _expanded;

        /// <summary>
        /// Lays everything out at fixed positions on one Canvas. The retry callback gets the task
        /// id; each row's retryOne call gets the task id, that row's index and the row's own append
        /// argument. With total 0 no rows are made, and Refresh shows 0/0 with the finished pill.
        /// </summary>
        public TaskProgressCard(string taskId, string api, int total, string folder, Action<string> retry, Action<string, int, string> retryOne)
        {
            _taskId = taskId;
            _total = total;
            Width = 260;
            Height = 185;
            Margin = new Thickness(0, 0, 0, 16);
            CornerRadius = new CornerRadius(12);
            BorderThickness = new Thickness(1);
            BorderBrush = new SolidColorBrush(Colors.Border);
            Background = MainWindow.SurfaceBrush();
            Effect = MainWindow.PanelShadow();
            _canvas = new Canvas();
            Child = _canvas;
            AddLabel(_canvas, taskId, 20, 18, 142, 22, 13, FontWeights.Bold, Colors.Text);
            AddLabel(_canvas, api, 184, 18, 56, 20, 11, FontWeights.Normal, Colors.Muted);
            _progressText = new TextBlock { FontSize = 28, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Colors.Primary) };
            Canvas.SetLeft(_progressText, 20); Canvas.SetTop(_progressText, 48); _canvas.Children.Add(_progressText);
            _statusPill = new Border { Width = 68, Height = 28, CornerRadius = new CornerRadius(8), BorderBrush = new SolidColorBrush(Colors.Border), BorderThickness = new Thickness(1), Effect = null };
            Canvas.SetLeft(_statusPill, 166); Canvas.SetTop(_statusPill, 54); _canvas.Children.Add(_statusPill);
            _statusText = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Width = 68, Height = 22 };
            Canvas.SetLeft(_statusText, 166); Canvas.SetTop(_statusText, 59); _canvas.Children.Add(_statusText);
            Border track = new Border { Width = 218, Height = 10, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromRgb(39, 42, 64)), Effect = null };
            Canvas.SetLeft(track, 20); Canvas.SetTop(track, 98); _canvas.Children.Add(track);
            _progressFill = new Border { Width = 0, Height = 10, CornerRadius = new CornerRadius(5), Background = MainWindow.DiagonalBrush(Color.FromRgb(241, 211, 143), Colors.Primary, Color.FromRgb(184, 135, 57)), Effect = null };
            Canvas.SetLeft(_progressFill, 20); Canvas.SetTop(_progressFill, 98); _canvas.Children.Add(_progressFill);
            // The folder is passed to Process.Start only if it exists on disk when clicked.
            Button openBtn = MainWindow.GlassButton("打开", 16, 128, 80, 36, false); openBtn.Click += (_, __) => { if (Directory.Exists(folder)) Process.Start(folder); }; _canvas.Children.Add(openBtn);
            _detailsButton = MainWindow.GlassButton("详情", 102, 128, 58, 36, false); _detailsButton.Click += (_, __) => ToggleExpanded(); _canvas.Children.Add(_detailsButton);
            // Retry starts disabled and dimmed; Refresh enables it once a row has failed.
            _retryButton = MainWindow.GlassButton("重试", 166, 128, 78, 36, false); _retryButton.Click += (_, __) => retry(_taskId); _retryButton.IsEnabled = false; _retryButton.Opacity = 0.55; _canvas.Children.Add(_retryButton);
            _rowsPanel = new StackPanel { Width = 222, Visibility = Visibility.Collapsed };
            // Rows sit just below the buttons and stay collapsed until ToggleExpanded shows them
            // and enlarges the card.
            Canvas.SetLeft(_rowsPanel, 19); Canvas.SetTop(_rowsPanel, 178); _canvas.Children.Add(_rowsPanel);
            for (int i = 1; i <= total; i++) { _statuses[i] = "等待生成..."; var row = new SubTaskRow(i, (index, append) => retryOne(_taskId, index, append)); _rows[i] = row; _rowsPanel.Children.Add(row); }
            // A click on a button, text box or image inside the card is left to that control, so
            // pressing Open or Retry does not also expand or collapse the card.
            MouseLeftButtonUp += (sender, e) => { if (IsInteractive(e.OriginalSource as DependencyObject)) return; ToggleExpanded(); };
            Refresh();
        }

        /// <summary>
        /// Walks up from the clicked element to the root, returning true at the first button, text
        /// box or image. VisualTreeHelper.GetParent throws InvalidOperationException for elements
        /// that are not visuals, such as text runs, so the logical parent is used there instead.
        /// </summary>
        private static bool IsInteractive(DependencyObject source)
        {
            while (source != null)
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase || source is System.Windows.Controls.Primitives.TextBoxBase || source is Image) return true;
                try { source = VisualTreeHelper.GetParent(source); }
                catch (InvalidOperationException) { source = LogicalTreeHelper.GetParent(source); }
            }
            return false;
        }
        private void ToggleExpanded()
        {
            _expanded = !_expanded;
            _rowsPanel.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
            // Each row gets 122 pixels under a 190 header; for 3 rows the card becomes 190 + 366 =
            // 556 high.
            Height = _expanded ? 190 + _total * 122 : 185;
            _detailsButton.Content = _expanded ? "收起" : "详情";
        }
        private static void AddLabel(Canvas canvas, string text, double x, double y, double w, double h, double size, FontWeight weight, Color color) { TextBlock tb = new TextBlock { Text = text, Width = w, Height = h, FontSize = size, FontWeight = weight, FontFamily = new FontFamily(FontNames.Ui()), Foreground = new SolidColorBrush(color) }; Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y); canvas.Children.Add(tb); }
        /// <summary>
        /// Every status change ends here so the summary is recounted after each single update.
        /// </summary>
        public void UpdateRow(int index, string status, string error, string path) { _statuses[index] = status; if (_rows.ContainsKey(index)) _rows[index].Update(status, error, path); Refresh(); }
        /// <summary>
        /// Only the row's title changes; the status is untouched, so no Refresh is needed.
        /// </summary>
        public void SetRowTitle(int index, string title) { if (_rows.ContainsKey(index)) _rows[index].SetTitle(title); }
        public void RestoreRows(List<SubTaskSnapshot> rows)
        {
            if (rows == null) return;
            foreach (SubTaskSnapshot row in rows)
            {
                // Null snapshots and indices outside 1.._total are ignored. A blank status, or
                // the "等待中" a row that never left its queue saves, falls back to waiting.
                if (row == null || row.Index < 1 || row.Index > _total) continue;
                string status = string.IsNullOrWhiteSpace(row.Status) || row.Status == "等待中" ? "等待生成..." : row.Status;
                _statuses[row.Index] = status;
                if (_rows.ContainsKey(row.Index)) _rows[row.Index].Update(status, row.Error, row.Path);
            }
            Refresh();
        }
        /// <summary>
        /// Returns exactly one snapshot per index 1 to _total, in order, letting RestoreRows reload
        /// them one for one. A row builds its own snapshot; an index without a row falls back to
        /// its stored status, or waiting.
        /// </summary>
        public List<SubTaskSnapshot> SnapshotRows()
        {
            List<SubTaskSnapshot> rows = new List<SubTaskSnapshot>();
            for (int i = 1; i <= _total; i++)
            {
                if (_rows.ContainsKey(i)) rows.Add(_rows[i].Snapshot(i));
                else rows.Add(new SubTaskSnapshot { Index = i, Status = _statuses.ContainsKey(i) ? _statuses[i] : "等待生成..." });
            }
            return rows;
        }
        /// <summary>
        /// Clears error and path for each index and recounts once at the end rather than once per
        /// index.
        /// </summary>
        public void SetWaiting(IEnumerable<int> indices) { foreach (int i in indices) { _statuses[i] = "等待生成..."; if (_rows.ContainsKey(i)) _rows[i].Update("等待生成...", "", ""); } Refresh(); }
        public void SetWaiting(int index) { SetWaiting(index, ""); }
        /// <summary>Puts one row back to waiting, with the message as its note.</summary>
        public void SetWaiting(int index, string message) { UpdateRow(index, "等待生成...", message, ""); }
        /// <summary>A success shows the result path; a failure shows the error and can be retried.</summary>
        public void SetResult(int index, bool success, string path, string error) { UpdateRow(index, success ? "生成成功" : "生成失败", success ? "" : error, success ? path : ""); }
        /// <summary>Row 1 is the prompt plan of a model task: ready shows the file the prompts went to.</summary>
        public void SetPromptPlanReady(bool ready, string path) { if (ready) SetResult(1, true, path, ""); else SetWaiting(1); }
        /// <summary>
        /// Marks row 1 failed, which IsPromptPlanFailed then reports.
        /// </summary>
        public void SetPromptPlanFailed(string error) { SetResult(1, false, "", error); }
        /// <summary>A task-wide note, shown when the pointer rests on the card.</summary>
        public void SetMessage(string message) { ToolTip = message; }
        /// <summary>Shows a word in the pill until the next row update recounts it.</summary>
        public void SetStatus(string status) { _statusText.Text = status; }
        /// <summary>Every row still waiting fails with the error, so Retry takes it up; running rows finish on their own.</summary>
        public void FailWaiting(string error) { foreach (int i in new List<int>(_statuses.Keys)) if (_statuses[i] == "等待生成...") SetResult(i, false, "", error); }
        /// <summary>
        /// Collects indices in either failure status, in the dictionary's enumeration order; Retry
        /// uses these.
        /// </summary>
        public List<int> FailedIndices() { List<int> values = new List<int>(); foreach (KeyValuePair<int,string> kv in _statuses) if (IsFailureStatus(kv.Value)) values.Add(kv.Key); return values; }
        /// <summary>
        /// Any waiting, running or failed row makes this false; with no statuses it is true.
        /// </summary>
        public bool AllSuccess() { foreach (string value in _statuses.Values) if (value != "生成成功") return false; return true; }
        /// <summary>
        /// Finished means every status is success or a failure; a row waiting to retry its download
        /// still counts as unfinished.
        /// </summary>
        public bool IsFinished() { foreach (string value in _statuses.Values) if (value != "生成成功" && !IsFailureStatus(value)) return false; return true; }
        /// <summary>
        /// Only the plain failure status counts here, not the retry failure status.
        /// </summary>
        public bool IsPromptPlanFailed() { string value; return _statuses.TryGetValue(1, out value) && value == "生成失败"; }
        /// <summary>
        /// Each status counts in the first class it matches: success, failure, download retry,
        /// running; waiting or unknown strings count as none. The pill then takes the first that
        /// holds: all done, any failure, running, download retry, else waiting. For success,
        /// failure and "生成中..." it reads 1/3 with the failure pill.
        /// </summary>
        private void Refresh()
        {
            int done = 0, failed = 0;
            bool running = false, downloadRetry = false;
            foreach (string v in _statuses.Values)
            {
                if (v == "生成成功") done++;
                else if (IsFailureStatus(v)) failed++;
                else if (IsDownloadRetryStatus(v)) downloadRetry = true;
                else if (v == "生成中..." || v == "提交成功...") running = true;
            }
            _progressText.Text = done + "/" + _total;
            // The 218-pixel track is filled in proportion, clamped to its width; 2 of 5 done gives
            // 87.2. A zero total skips the division.
            _progressFill.Width = _total <= 0 ? 0 : Math.Max(0, Math.Min(218, 218.0 * done / _total));
            if (done == _total) { _statusText.Text = "已完成"; _statusText.Foreground = new SolidColorBrush(Colors.Success); _statusPill.Background = new SolidColorBrush(Color.FromRgb(220,252,231)); }
            else if (failed > 0) { _statusText.Text = "失败"; _statusText.Foreground = new SolidColorBrush(Colors.Danger); _statusPill.Background = new SolidColorBrush(Color.FromRgb(254,226,226)); }
            else if (running) { _statusText.Text = "生成中..."; _statusText.Foreground = new SolidColorBrush(Colors.Warning); _statusPill.Background = new SolidColorBrush(Color.FromRgb(254,249,195)); }
            else if (downloadRetry) { _statusText.Text = "重试中"; _statusText.Foreground = new SolidColorBrush(Colors.Warning); _statusPill.Background = new SolidColorBrush(Color.FromRgb(254,249,195)); }
            else { _statusText.Text = "等待"; _statusText.Foreground = new SolidColorBrush(Colors.Muted); _statusPill.Background = new SolidColorBrush(Colors.SurfaceSubtle); }
            // Retry is offered only while something has failed and nothing is still running.
            _retryButton.IsEnabled = failed > 0 && !running; _retryButton.Opacity = failed > 0 && !running ? 1 : 0.55;
        }
        private static bool IsFailureStatus(string value)
        {
            // Ordinal equality, the same comparison == makes for strings.
            return value == "生成失败" || string.Equals(value, "重试失败", StringComparison.Ordinal);
        }
        private static bool IsDownloadRetryStatus(string value)
        {
            return string.Equals(value, "等待重试下载...", StringComparison.Ordinal);
        }
    }
}
