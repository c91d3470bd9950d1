/*
 * Builds and drives the window's usage page, page switching, generator tabs, autosave hooks,
 * settings saving and draft creation, as one part of the MainWindow partial class. Usage data is
 * loaded on a background task through AccountClient, and the result goes back to the UI thread.
 * There it is either applied directly or replaced by locally stored billing records when the call
 * throws. The applied records then feed a ten-per-page table that RenderUsageRows draws. A lock on
 * _tasks guards a shared counter of running API calls, and the last call to finish can trigger a
 * deferred window close or a pending update download. The draft methods capture the current inputs
 * into a card, then clear the inputs and persist the operation state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfClipboard = System.Windows.Clipboard;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Places a rectangle with 2-pixel rounded corners at (x, y) on the given canvas; the
        /// caller owns the canvas and supplies the brush.
        /// </summary>
        private static void AddIconRect(Canvas canvas, double x, double y, double w, double h, Brush brush)
        {
            Rectangle rect = new Rectangle();
            rect.Width = w;
            rect.Height = h;
            rect.RadiusX = 2;
            rect.RadiusY = 2;
            rect.Fill = brush;
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        /// <summary>
        /// Draws a thin divider on the usage page; the fill has alpha 34 of 255, so it shows as a
        /// faint gray over whatever is behind it.
        /// </summary>
        private void AddUsageLine(double x, double y, double w, double h)
        {
            Border line = new Border();
            line.Width = w;
            line.Height = h;
            line.Background = new SolidColorBrush(Color.FromArgb(34, 120, 120, 120));
            Canvas.SetLeft(line, x);
            Canvas.SetTop(line, y);
            _usagePage.Children.Add(line);
        }

        /// <summary>
        /// Uses the key type chosen in the usage combo when that combo exists, and otherwise falls
        /// back to the default key type label.
        /// </summary>
        private void RefreshUsageFromSettings()
        {
            string keyType = _usageKeyTypeBox == null
                ? Tx.Txt(UiText.DefaultKeyType)
                : Convert.ToString(_usageKeyTypeBox.SelectedItem);
            RefreshUsageAsync(Tx.T65536(), keyType);
        }

        /// <summary>
        /// Single-argument overload that always queries with the default key type label.
        /// </summary>
        private void RefreshUsageAsync(string apiKey)
        {
            RefreshUsageAsync(apiKey, Tx.Txt(UiText.DefaultKeyType));
        }

        /// <summary>
        /// Starts one usage query at a time; a second call while _usageLoading is set returns at
        /// once, and the flag is cleared only after a result or fallback has been applied on the UI
        /// thread.
        /// </summary>
        private void RefreshUsageAsync(string apiKey, string keyLabel)
        {
            if (_usageLoading)
            {
                return;
            }
            // Without a login token nothing is queried, and the metrics are left as they are
            // because resetMetrics is false.
            if (string.IsNullOrWhiteSpace(_config.AuthToken))
            {
                SetUsageLoadingText(Tx.Txt(UiText.PleaseLoginFirst), false);
                return;
            }
            _usageLoading = true;
            SetUsageLoadingText(Tx.Txt(UiText.UsageLoading), true);
            // The balance type depends only on whether the label equals the video key type; any
            // other label, including the default, selects the other balance type.
            string balanceType = keyLabel == Tx.Txt(UiText.VideoKeyType) ? Tx.T327680() : Tx.T393216();
            // The token is copied before Task.Run so the background work does not read _config off
            // the UI thread.
            string token = _config.AuthToken;
            Task.Run(async () =>
            {
                try
                {
                    AccountUsageResult result = await AccountClient.QueryUsageAsync(token, balanceType, vg.abn.Rw());
                    // UI controls may only be touched on the dispatcher thread, so the result is
                    // applied through BeginInvoke and the loading flag is cleared in that same
                    // callback.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        ApplyAccountUsageResult(keyLabel, result);
                        _usageLoading = false;
                    }));
                }
                catch
                {
                    // Any exception from the query falls back to the locally stored billing
                    // records instead of showing an error.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        ApplyBillingUsageResult(keyLabel);
                        _usageLoading = false;
                    }));
                }
            });
        }

        /// <summary>
        /// Fallback view built from locally stored billing records: the used amount is the sum of
        /// their Amount values, and the balance comes from the cached config only when account
        /// balances were loaded at some earlier point.
        /// </summary>
        private void ApplyBillingUsageResult(string keyLabel)
        {
            string balanceType = keyLabel == Tx.Txt(UiText.VideoKeyType) ? Tx.T327680() : Tx.T393216();
            List<BillingUsageRecord> records = BillingUsageRecordStore.Load(balanceType);
            double used = 0;
            for (int i = 0; i < records.Count; i++)
            {
                used += records[i].Amount;
            }
            _usageTokenName.Text = Tx.T65536();
            _usageTotal.Text = Tx.T65536();
            _usageBalance.Text = _config.HasAccountBalances
                ? CurrentBalance(balanceType).ToString("0.000#") + Tx.Txt(UiText.YuanUnit)
                : Tx.T65536();
            _usageUsed.Text = used.ToString("0.000#") + Tx.Txt(UiText.YuanUnit);

            _usageRecords.Clear();
            for (int i = 0; i < records.Count; i++)
            {
                _usageRecords.Add(records[i].ToUsageRecord());
            }

            // Paging restarts at page 1 with ten rows per page; 23 records give ceil(2.3) = 3
            // pages, and 0 records still give 1 page because of Math.Max.
            _usagePageIndex = 1;
            _usagePageCount = Math.Max(1, (int)Math.Ceiling(_usageRecords.Count / 10.0));
            SetUsageLoadingText(Tx.T131072() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false);
            RenderUsageRows();
        }

        /// <summary>
        /// Applies a server usage result; a null result is treated the same as a failed call and
        /// falls back to the local billing records.
        /// </summary>
        private void ApplyAccountUsageResult(string keyLabel, AccountUsageResult result)
        {
            string balanceType = keyLabel == Tx.Txt(UiText.VideoKeyType) ? Tx.T327680() : Tx.T393216();
            if (result == null)
            {
                ApplyBillingUsageResult(keyLabel);
                return;
            }
            // Balances are copied into _config and saved to disk only when the server sent them. A
            // result without balances keeps the previously cached values, and the balance cell
            // still shows them if HasAccountBalances was set earlier.
            if (result.HasBalances)
            {
                _config.ImageBalance = result.ImageBalance;
                _config.VideoBalance = result.VideoBalance;
                _config.HasAccountBalances = true;
                ConfigStore.Save(_config);
                UpdateAccountBadge();
            }
            _usageTokenName.Text = Tx.T65536();
            _usageTotal.Text = Tx.T65536();
            _usageBalance.Text = _config.HasAccountBalances
                ? CurrentBalance(balanceType).ToString("0.000#") + Tx.Txt(UiText.YuanUnit)
                : Tx.T65536();
            _usageUsed.Text = result.UsedAmount.ToString("0.000#") + Tx.Txt(UiText.YuanUnit);
            // The server records replace the current list entirely rather than being merged with
            // it.
            _usageRecords.Clear();
            for (int i = 0; i < result.Records.Count; i++)
            {
                _usageRecords.Add(result.Records[i]);
            }
            _usagePageIndex = 1;
            _usagePageCount = Math.Max(1, (int)Math.Ceiling(_usageRecords.Count / 10.0));
            SetUsageLoadingText(Tx.Txt(UiText.TokenUpdateTime) + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false);
            RenderUsageRows();
        }

        /// <summary>
        /// Shows video usage from locally stored video records and switches the key-type combo to
        /// the video type so the selection matches what is displayed.
        /// </summary>
        private void ApplyVideoUsageResult()
        {
            if (_usageKeyTypeBox != null)
            {
                _usageKeyTypeBox.SelectedItem = Tx.Txt(UiText.VideoKeyType);
            }
            List<VideoUsageRecord> records = VideoUsageRecordStore.Load();
            double used = 0;
            bool hasRemainingBalance = false;
            double remainingBalance = 0;
            // The used total is the sum of CostYuan over every record.
            for (int i = 0; i < records.Count; i++)
            {
                used += records[i].CostYuan;
            }
            // The balance shown is taken from the first record in list order that carries a
            // remaining balance; if none does, the balance cell gets the fixed fallback text.
            for (int i = 0; i < records.Count; i++)
            {
                if (!records[i].HasRemainingBalance)
                {
                    continue;
                }
                remainingBalance = records[i].RemainingBalance;
                hasRemainingBalance = true;
                break;
            }
            _usageTokenName.Text = Tx.T65536();
            _usageTotal.Text = Tx.T65536();
            _usageBalance.Text = hasRemainingBalance
                ? remainingBalance.ToString("0.000#") + Tx.Txt(UiText.YuanUnit)
                : Tx.T65536();
            _usageUsed.Text = used.ToString("0.000#") + Tx.Txt(UiText.YuanUnit);

            _usageRecords.Clear();
            for (int i = 0; i < records.Count; i++)
            {
                _usageRecords.Add(records[i].ToUsageRecord());
            }

            _usagePageIndex = 1;
            _usagePageCount = Math.Max(1, (int)Math.Ceiling(_usageRecords.Count / 10.0));
            SetUsageLoadingText(Tx.T262144() + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), false);
            RenderUsageRows();
        }

        /// <summary>
        /// Sets the status line and, only when resetMetrics is true, puts placeholders in every
        /// metric cell. Each control is null-checked because this can run before the usage page has
        /// been built.
        /// </summary>
        private void SetUsageLoadingText(string text, bool resetMetrics)
        {
            if (_usageStatus != null)
            {
                _usageStatus.Text = text;
            }
            if (!resetMetrics)
            {
                return;
            }
            if (_usageMaskedKey != null)
            {
                _usageMaskedKey.Text = Tx.Txt(UiText.MetricPlaceholder);
            }
            if (_usageTokenName != null)
            {
                _usageTokenName.Text = Tx.Txt(UiText.MetricPlaceholder);
            }
            if (_usageTotal != null)
            {
                _usageTotal.Text = Tx.Txt(UiText.MetricPlaceholder);
            }
            if (_usageBalance != null)
            {
                _usageBalance.Text = Tx.Txt(UiText.MetricPlaceholder);
            }
            if (_usageUsed != null)
            {
                // The used cell gets its own placeholder text, distinct from the one used for the
                // other metrics.
                _usageUsed.Text = Tx.Txt(UiText.UsedPlaceholder);
            }
        }

        /// <summary>
        /// Rebuilds the visible rows for the current page from _usageRecords. Page N covers indices
        /// (N-1)*10 up to but not including min(Count, N*10); for example, page 3 of 23 records
        /// shows indices 20 to 22.
        /// </summary>
        private void RenderUsageRows()
        {
            if (_usageRows == null)
            {
                return;
            }
            _usageRows.Children.Clear();
            int start = (_usagePageIndex - 1) * 10;
            int end = Math.Min(_usageRecords.Count, start + 10);
            // An empty list shows a single centered message row in place of records; the loop
            // below then runs zero times.
            if (_usageRecords.Count == 0)
            {
                TextBlock empty = UsageCell(Tx.Txt(UiText.NoRecords), 0, 20, 1248, 46, 17.0, Colors.Muted, TextAlignment.Center);
                _usageRows.Children.Add(empty);
            }
            for (int i = start; i < end; i++)
            {
                UsageRecordRow row = new UsageRecordRow(_usageRecords[i]);
                _usageRows.Children.Add(row);
            }
            // The page count is recomputed and the index clamped here, so the page label and arrow
            // buttons stay within range even if records changed after the index was set.
            _usagePageCount = Math.Max(1, (int)Math.Ceiling(_usageRecords.Count / 10.0));
            if (_usagePageIndex > _usagePageCount)
            {
                _usagePageIndex = _usagePageCount;
            }
            if (_usagePageText != null)
            {
                _usagePageText.Text = Tx.T458752() + _usagePageIndex + Tx.T524288() + _usagePageCount + Tx.T589824();
            }
            if (_usagePrevButton != null)
            {
                // The arrows are dimmed to 0.55 opacity at the first and last page rather than
                // disabled, so their click handlers must check the bounds themselves.
                _usagePrevButton.Opacity = _usagePageIndex > 1 ? 1.0 : 0.55;
            }
            if (_usageNextButton != null)
            {
                _usageNextButton.Opacity = _usagePageIndex < _usagePageCount ? 1.0 : 0.55;
            }
        }

        /// <summary>
        /// Wraps CreateText with normal weight and adds the requested horizontal alignment.
        /// </summary>
        private static TextBlock UsageCell(string text, double x, double y, double w, double h, double size, Color color, TextAlignment align)
        {
            TextBlock cell = CreateText(text, x, y, w, h, size, FontWeights.Normal, color);
            cell.TextAlignment = align;
            return cell;
        }

        /// <summary>
        /// Shows the extra controls only while the model side slot holds an image, and then pushes
        /// every control below them down by 50 pixels so nothing overlaps.
        /// </summary>
        private void UpdateDynamicLayout()
        {
            bool hasSideImage = HasVisibleImage(_modelSideSlot);
            foreach (FrameworkElement control in _dynamicControls)
            {
                control.Visibility = hasSideImage ? Visibility.Visible : Visibility.Collapsed;
            }

            int shift = hasSideImage ? 50 : 0;
            MoveY(_whiteLabel, 724 + shift);
            MoveY(_whiteFrontBox, 722 + shift);
            MoveY(_whiteBackBox, 722 + shift);
            MoveY(_detailLabel, 754 + shift);
            // Detail checkboxes form a grid of five columns, 136 pixels apart, with rows 31 pixels
            // apart; for example, box 7 lands in column 2 at left 636 and in row 1 at 811 plus the
            // shift.
            for (int i = 0; i < _detailBoxes.Count; i++)
            {
                Canvas.SetLeft(_detailBoxes[i], 364 + (i % 5) * 136);
                MoveY(_detailBoxes[i], 780 + shift + (i / 5) * 31);
            }
            MoveY(_clothingLabel, 888 + shift);
            MoveY(_extraLabel, 888 + shift);
            MoveY(_clothingText, 916 + shift);
            MoveY(_extraText, 916 + shift);
            MoveY(_clothingCounter, 1018 + shift);
            MoveY(_extraCounter, 1018 + shift);
            MoveY(_startButton, 1148 + shift);
            MoveY(_newTaskButton, 1148 + shift);
        }

        private static bool HasVisibleImage(ImageSlot slot)
        {
            return slot != null && slot.HasImage;
        }

        /// <summary>
        /// Hooks every operation-page input so that any edit persists the operation state at once.
        /// The hooks are added on each call, so this should be called only once per control set;
        /// missing controls are skipped.
        /// </summary>
        private void AttachOperationStateAutosave()
        {
            AttachTextSave(_ageBox);
            AttachTextSave(_age2Box);
            AttachTextSave(_modelSkuBox);
            AttachTextSave(_countBox);
            AttachTextSave(_backCountBox);
            AttachTextSave(_clothingText);
            AttachTextSave(_extraText);
            AttachComboSave(_genderBox);
            AttachComboSave(_gender2Box);
            AttachComboSave(_ratioBox);
            AttachComboSave(_apiBox);
            AttachComboSave(_styleBox);
            AttachCheckSave(_whiteFrontBox);
            AttachCheckSave(_whiteBackBox);
            foreach (CheckBox check in _detailBoxes)
            {
                AttachCheckSave(check);
            }
        }

        private void AttachVideoStateAutosave()
        {
            AttachTextSave(_videoRequirementText);
            AttachTextSave(_videoSkuBox);
            AttachTextSave(_videoScriptText);
            AttachTextSave(_videoScriptImproveText);
            AttachTextSave(_videoGridImproveText);
            AttachComboSave(_videoRatioBox);
            AttachComboSave(_videoResolutionBox);
        }

        /// <summary>
        /// Saves on every keystroke, because TextChanged fires for each edit and also for
        /// programmatic changes to Text.
        /// </summary>
        private void AttachTextSave(TextBox box)
        {
            if (box == null)
            {
                return;
            }
            box.TextChanged += delegate
            {
                SaveOperationStateSafe();
            };
        }

        private void AttachComboSave(ComboBox box)
        {
            if (box == null)
            {
                return;
            }
            box.SelectionChanged += delegate
            {
                SaveOperationStateSafe();
            };
        }

        /// <summary>
        /// WPF raises Checked and Unchecked as separate events, so both are hooked to catch each
        /// toggle direction.
        /// </summary>
        private void AttachCheckSave(CheckBox box)
        {
            if (box == null)
            {
                return;
            }
            box.Checked += delegate
            {
                SaveOperationStateSafe();
            };
            box.Unchecked += delegate
            {
                SaveOperationStateSafe();
            };
        }

        /// <summary>
        /// Builds a vertical-only scroller with its scrollbar hidden. It handles the mouse wheel
        /// itself: a positive Delta (wheel rolled away from the user) lowers the offset by that
        /// amount, for example 120 pixels per standard notch.
        /// </summary>
        private static ScrollViewer HiddenScroller(double width, double height)
        {
            ScrollViewer scroller = new ScrollViewer();
            scroller.Width = width;
            scroller.Height = height;
            scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scroller.PanningMode = PanningMode.VerticalOnly;
            scroller.PreviewMouseWheel += delegate(object sender, MouseWheelEventArgs e)
            {
                ScrollViewer viewer = sender as ScrollViewer;
                if (viewer == null)
                {
                    return;
                }
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
                // Marking the wheel event handled stops the default ScrollViewer scrolling from
                // moving the content a second time.
                e.Handled = true;
            };
            return scroller;
        }

        /// <summary>
        /// Moves the scroller down by a fixed 180 pixels; a null scroller is ignored.
        /// </summary>
        private static void ScrollDown(ScrollViewer scroller)
        {
            if (scroller != null)
            {
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset + 180);
            }
        }

        /// <summary>
        /// _runningApiCalls is read and written only under the lock on _tasks, so the counter stays
        /// consistent across the threads that start and finish calls.
        /// </summary>
        private bool HasRunningApiCalls()
        {
            lock (_tasks)
            {
                return _runningApiCalls > 0;
            }
        }

        /// <summary>
        /// Adds count calls in one step; zero or negative counts are ignored, so the counter never
        /// decreases here.
        /// </summary>
        private void BeginApiCalls(int count)
        {
            if (count <= 0)
            {
                return;
            }
            lock (_tasks)
            {
                _runningApiCalls += count;
            }
        }

        /// <summary>
        /// Marks one call finished, and the counter never drops below zero. The decisions are taken
        /// under the lock but acted on through the dispatcher after it is released.
        /// </summary>
        private void EndApiCall()
        {
            bool closeNow;
            bool downloadUpdate;
            lock (_tasks)
            {
                if (_runningApiCalls > 0)
                {
                    _runningApiCalls--;
                }
                // A pending close takes priority: when both a close and an update are pending,
                // only the close runs once the counter reaches zero.
                closeNow = _runningApiCalls == 0 && _closeAfterRunningTasks;
                downloadUpdate = _runningApiCalls == 0 && !closeNow && _pendingUpdateManifest != null;
            }
            if (closeNow)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // State is saved and _allowClose is set before Close so the closing handler
                    // lets the window close this time.
                    SaveOperationStateSafe();
                    _allowClose = true;
                    Close();
                }));
            }
            else if (downloadUpdate)
            {
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // The manifest is read and cleared on the UI thread, so the download is
                    // started for it at most once.
                    UpdateManifest manifest = _pendingUpdateManifest;
                    _pendingUpdateManifest = null;
                    BeginUpdateDownload(manifest);
                }));
            }
        }

        /// <summary>
        /// Toggles between the settings page and the operation page: true shows settings, false
        /// returns to the operation page. The usage and recharge pages are always hidden, and the
        /// three header buttons get their fixed captions back.
        /// </summary>
        private void ShowSettings(bool show)
        {
            _settingsPage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _operationPage.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            _usagePage.Visibility = Visibility.Collapsed;
            _rechargePage.Visibility = Visibility.Collapsed;
            _settingsButton.Content = Tx.T655360();
            _usageButton.Content = Tx.T720896();
            _rechargeButton.Content = Tx.T786432();
        }

        private void ShowUsage(bool show)
        {
            _usagePage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _operationPage.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            _settingsPage.Visibility = Visibility.Collapsed;
            _rechargePage.Visibility = Visibility.Collapsed;
            _usageButton.Content = Tx.T720896();
            _settingsButton.Content = Tx.T655360();
            _rechargeButton.Content = Tx.T786432();
            // Opening the usage page queries automatically only while no records are loaded; after
            // that, refreshing is left to an explicit call.
            if (show && _usageRecords.Count == 0)
            {
                RefreshUsageFromSettings();
            }
        }

        private void ShowRecharge(bool show)
        {
            _rechargePage.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _operationPage.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            _settingsPage.Visibility = Visibility.Collapsed;
            _usagePage.Visibility = Visibility.Collapsed;
            _rechargeButton.Content = Tx.T786432();
            _usageButton.Content = Tx.T720896();
            _settingsButton.Content = Tx.T655360();
        }

        /// <summary>
        /// Shows only the operation page and resets the three header captions, without changing
        /// which generator is active.
        /// </summary>
        private void ShowOperationPage()
        {
            _operationPage.Visibility = Visibility.Visible;
            _settingsPage.Visibility = Visibility.Collapsed;
            _usagePage.Visibility = Visibility.Collapsed;
            _rechargePage.Visibility = Visibility.Collapsed;
            _settingsButton.Content = Tx.T655360();
            _usageButton.Content = Tx.T720896();
            _rechargeButton.Content = Tx.T786432();
        }

        /// <summary>
        /// Each generator switch follows the same order: show the operation page, record the active
        /// mode, swap the sidebar lists, show only that generator's center content, then restyle
        /// the tab buttons.
        /// </summary>
        private void ShowModelGenerator()
        {
            ShowOperationPage();
            _detailGeneratorActive = false;
            _activeGenerator = Tx.Txt(UiText.ModelGenerator);
            SwitchOperationSidebars(Tx.Txt(UiText.ModelGenerator));
            for (int i = 0; i < _modelGeneratorCenterElements.Count; i++)
            {
                if (_modelGeneratorCenterElements[i] != null)
                {
                    _modelGeneratorCenterElements[i].Visibility = Visibility.Visible;
                }
            }
            // Only the model generator recomputes the dynamic layout, because its centre elements
            // are the ones that move with the side image.
            UpdateDynamicLayout();
            if (_mainImageGeneratorCenter != null)
            {
                _mainImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_physicalImageGeneratorCenter != null)
            {
                _physicalImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_detailGeneratorCenter != null)
            {
                _detailGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_videoGeneratorCenter != null)
            {
                _videoGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            SetGeneratorNavState();
        }

        private void ShowDetailGenerator()
        {
            ShowOperationPage();
            // _detailGeneratorActive is set to true only by the detail generator; every other
            // generator switch sets it back to false.
            _detailGeneratorActive = true;
            _activeGenerator = Tx.T917504();
            SwitchOperationSidebars(Tx.T917504());
            for (int i = 0; i < _modelGeneratorCenterElements.Count; i++)
            {
                if (_modelGeneratorCenterElements[i] != null)
                {
                    _modelGeneratorCenterElements[i].Visibility = Visibility.Collapsed;
                }
            }
            if (_mainImageGeneratorCenter != null)
            {
                _mainImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_physicalImageGeneratorCenter != null)
            {
                _physicalImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_detailGeneratorCenter != null)
            {
                _detailGeneratorCenter.Visibility = Visibility.Visible;
            }
            if (_videoGeneratorCenter != null)
            {
                _videoGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            SetGeneratorNavState();
        }

        private void ShowMainImageGenerator()
        {
            ShowOperationPage();
            _detailGeneratorActive = false;
            _activeGenerator = Tx.T983040();
            SwitchOperationSidebars(Tx.T983040());
            for (int i = 0; i < _modelGeneratorCenterElements.Count; i++)
            {
                if (_modelGeneratorCenterElements[i] != null)
                {
                    _modelGeneratorCenterElements[i].Visibility = Visibility.Collapsed;
                }
            }
            if (_mainImageGeneratorCenter != null)
            {
                _mainImageGeneratorCenter.Visibility = Visibility.Visible;
            }
            if (_physicalImageGeneratorCenter != null)
            {
                _physicalImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_detailGeneratorCenter != null)
            {
                _detailGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_videoGeneratorCenter != null)
            {
                _videoGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            SetGeneratorNavState();
        }

        private void ShowPhysicalImageGenerator()
        {
            ShowOperationPage();
            _detailGeneratorActive = false;
            _activeGenerator = Tx.Txt(UiText.PhysicalImageGenerator);
            SwitchOperationSidebars(Tx.Txt(UiText.PhysicalImageGenerator));
            for (int i = 0; i < _modelGeneratorCenterElements.Count; i++)
            {
                if (_modelGeneratorCenterElements[i] != null)
                {
                    _modelGeneratorCenterElements[i].Visibility = Visibility.Collapsed;
                }
            }
            if (_mainImageGeneratorCenter != null)
            {
                _mainImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_physicalImageGeneratorCenter != null)
            {
                _physicalImageGeneratorCenter.Visibility = Visibility.Visible;
            }
            if (_detailGeneratorCenter != null)
            {
                _detailGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_videoGeneratorCenter != null)
            {
                _videoGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            SetGeneratorNavState();
        }

        private void ShowVideoGenerator()
        {
            ShowOperationPage();
            _detailGeneratorActive = false;
            _activeGenerator = Tx.T327680();
            SwitchOperationSidebars(Tx.T327680());
            for (int i = 0; i < _modelGeneratorCenterElements.Count; i++)
            {
                if (_modelGeneratorCenterElements[i] != null)
                {
                    _modelGeneratorCenterElements[i].Visibility = Visibility.Collapsed;
                }
            }
            if (_mainImageGeneratorCenter != null)
            {
                _mainImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_physicalImageGeneratorCenter != null)
            {
                _physicalImageGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_detailGeneratorCenter != null)
            {
                _detailGeneratorCenter.Visibility = Visibility.Collapsed;
            }
            if (_videoGeneratorCenter != null)
            {
                _videoGeneratorCenter.Visibility = Visibility.Visible;
            }
            SetGeneratorNavState();
        }

        /// <summary>
        /// Bool form: true selects the detail mode and false selects the model mode.
        /// </summary>
        private void SwitchOperationSidebars(bool detail)
        {
            SwitchOperationSidebars(detail ? Tx.T917504() : Tx.Txt(UiText.ModelGenerator));
        }

        /// <summary>
        /// Points the draft and task scrollers at the lists for the given mode. Any mode string
        /// that matches none of the video, detail, physical or main-image labels falls back to the
        /// model lists.
        /// </summary>
        private void SwitchOperationSidebars(string mode)
        {
            if (_draftScroller != null)
            {
                _draftList = mode == Tx.T327680() ? _videoDraftList : (mode == Tx.T917504() ? _detailDraftList : (mode == Tx.Txt(UiText.PhysicalImageGenerator) ? _physicalImageDraftList : (mode == Tx.T983040() ? _mainImageDraftList : _modelDraftList)));
                // The content is replaced and scrolled to the top only when it actually changes,
                // so re-selecting the current mode keeps the scroll position.
                if (_draftList != null && _draftScroller.Content != _draftList)
                {
                    _draftScroller.Content = _draftList;
                    _draftScroller.ScrollToTop();
                }
            }
            if (_taskScroller != null)
            {
                _taskList = mode == Tx.T327680() ? _videoTaskList : (mode == Tx.T917504() ? _detailTaskList : (mode == Tx.Txt(UiText.PhysicalImageGenerator) ? _physicalImageTaskList : (mode == Tx.T983040() ? _mainImageTaskList : _modelTaskList)));
                if (_taskList != null && _taskScroller.Content != _taskList)
                {
                    _taskScroller.Content = _taskList;
                    _taskScroller.ScrollToTop();
                }
            }
            // The query-all button is visible only in video mode.
            if (_videoQueryAllButton != null)
            {
                _videoQueryAllButton.Visibility = mode == Tx.T327680() ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The tab whose label equals _activeGenerator is drawn at full opacity in bold, and the
        /// others at 0.78 opacity in semibold.
        /// </summary>
        private void SetGeneratorNavState()
        {
            if (_modelGeneratorButton != null)
            {
                bool active = _activeGenerator == Tx.Txt(UiText.ModelGenerator);
                _modelGeneratorButton.Opacity = active ? 1.0 : 0.78;
                _modelGeneratorButton.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
            }
            if (_detailGeneratorButton != null)
            {
                bool active = _activeGenerator == Tx.T917504();
                _detailGeneratorButton.Opacity = active ? 1.0 : 0.78;
                _detailGeneratorButton.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
            }
            if (_mainImageGeneratorButton != null)
            {
                bool active = _activeGenerator == Tx.T983040();
                _mainImageGeneratorButton.Opacity = active ? 1.0 : 0.78;
                _mainImageGeneratorButton.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
            }
            if (_physicalImageGeneratorButton != null)
            {
                bool active = _activeGenerator == Tx.Txt(UiText.PhysicalImageGenerator);
                _physicalImageGeneratorButton.Opacity = active ? 1.0 : 0.78;
                _physicalImageGeneratorButton.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
            }
            if (_videoGeneratorButton != null)
            {
                bool active = _activeGenerator == Tx.T327680();
                _videoGeneratorButton.Opacity = active ? 1.0 : 0.78;
                _videoGeneratorButton.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
            }
        }

        /// <summary>
        /// Only a confirmed dialog changes the box text. The new path reaches the config only when
        /// SaveSettings later reads the box, and the using block disposes the dialog.
        /// </summary>
        private void ChooseSaveDir()
        {
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    _saveDirBox.Text = dialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// CurrentConfig carries the API keys, login fields and cached balances over from _config,
        /// so saving settings never changes them. Only the settings fields are copied back, and
        /// other _config fields keep their in-memory values.
        /// </summary>
        private void SaveSettings()
        {
            AppConfig config = CurrentConfig();
            ConfigStore.Save(config);
            _config.ApiKey = config.ApiKey;
            _config.VideoApiKey = config.VideoApiKey;
            _config.SaveDir = config.SaveDir;
            _config.DefaultApi = config.DefaultApi;
            _config.DefaultRatio = config.DefaultRatio;
            _config.DefaultCount = config.DefaultCount;
            _config.RememberConfig = config.RememberConfig;
            _config.EnableSound = config.EnableSound;
            // After saving, the operation page's API and ratio combos are reset to the new
            // defaults, which overwrites whatever the user had picked there.
            SelectCombo(_apiBox, Convert.ToString(_defaultApiBox.SelectedItem));
            SelectCombo(_ratioBox, DefaultOperationRatio());
            MessageBox.Show(Tx.Txt(UiText.SettingsSaved), Tx.Txt(UiText.AppTitle));
        }

        /// <summary>
        /// The operation page's ratio combo holds the "W:H" that leads the saved settings item,
        /// such as "9:16" of "9:16 竖版".
        /// </summary>
        private string DefaultOperationRatio()
        {
            return (_config.DefaultRatio ?? "").Split(' ')[0];
        }

        /// <summary>
        /// Reads the settings controls into a new config object. A count that is not an integer
        /// becomes 1, and zero or negative counts are raised to 1. A toggle that does not exist
        /// counts as enabled.
        /// </summary>
        private AppConfig CurrentConfig()
        {
            int count;
            if (!int.TryParse(_defaultCountBox.Text.Trim(), out count))
            {
                count = 1;
            }
            return new AppConfig
            {
                ApiKey = _config.ApiKey,
                VideoApiKey = _config.VideoApiKey,
                SaveDir = _saveDirBox.Text.Trim(),
                DefaultApi = Convert.ToString(_defaultApiBox.SelectedItem),
                DefaultRatio = Convert.ToString(_defaultRatioBox.SelectedItem),
                DefaultCount = Math.Max(1, count),
                RememberConfig = _rememberToggle == null || _rememberToggle.IsChecked == true,
                EnableSound = _soundToggle == null || _soundToggle.IsChecked == true,
                AuthToken = _config.AuthToken,
                AuthUsername = _config.AuthUsername,
                AuthDeviceId = _config.AuthDeviceId,
                AuthRememberLogin = _config.AuthRememberLogin,
                HasAccountBalances = _config.HasAccountBalances,
                ImageBalance = _config.ImageBalance,
                VideoBalance = _config.VideoBalance
            };
        }

        /// <summary>
        /// Adds a model draft card from the current inputs after validation, or updates an existing
        /// card when FindMatchingModelDraftCard finds a match. Either way the inputs are cleared
        /// and the state is saved.
        /// </summary>
        private void NewDraftTask()
        {
            ApiDebugLogger.Log(Tx.Txt(UiText.ClickAddTask), Tx.Txt(UiText.CreateModelTask) + OperationStateSummary());
            if (!ValidateGenerationInputs(false))
            {
                return;
            }
            DraftTask draft = CaptureDraft();
            // The title uses the serial before it is incremented; with _draftSerial at 7, the
            // title ends in 007 and the serial becomes 8.
            draft.Title = Tx.Txt(UiText.ModelDraftTitle) + _draftSerial.ToString("000");
            DraftCard card = null;
            StackPanel list = _modelDraftList ?? _draftList;
            DraftCard existingCard = FindMatchingModelDraftCard(draft);
            if (existingCard != null)
            {
                // When a matching card is updated, it keeps its own non-blank title and the serial
                // is not consumed.
                draft.Title = existingCard.Draft != null && !string.IsNullOrWhiteSpace(existingCard.Draft.Title)
                    ? existingCard.Draft.Title
                    : draft.Title;
                existingCard.UpdateDraft(draft);
                ClearOperationInputs();
                SaveOperationStateSafe();
                return;
            }
            _draftSerial++;
            // The removal delegate captures the card variable, which is assigned on this line and
            // so is already set by the time the delegate can be invoked.
            card = new DraftCard(draft, RestoreDraftFromCard, delegate { new DraftCardRemoval { list = list, card = card, owner = this }.RemoveCard(); });
            if (list != null)
            {
                list.Children.Add(card);
            }
            ClearOperationInputs();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Builds an id from the trimmed prefix (or a default prefix when the prefix is blank), the
        /// time of day to the millisecond, and the first 6 hex digits of a new GUID. The GUID part
        /// keeps two ids created in the same millisecond apart.
        /// </summary>
        private static string NewTaskId(string prefix)
        {
            return (string.IsNullOrWhiteSpace(prefix) ? Tx.Txt(UiText.DefaultTaskPrefix) : prefix.Trim()) + Tx.T65537() + DateTime.Now.ToString("HHmmssfff") + Tx.T65538() + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Same flow as the model draft, but the only validation is a non-blank detail SKU. A
        /// missing SKU box is checked against a fixed fallback text instead of throwing.
        /// </summary>
        private void NewDetailDraftTask()
        {
            ApiDebugLogger.Log(Tx.Txt(UiText.ClickAddDetailTask), Tx.Txt(UiText.CreateDetailTask) + OperationStateSummary());
            if (string.IsNullOrWhiteSpace(_detailSkuBox == null ? Tx.T65536() : _detailSkuBox.Text))
            {
                MessageBox.Show(Tx.Txt(UiText.EnterSkuFirst), Tx.Txt(UiText.PromptTitle));
                return;
            }
            DetailDraft draft = CaptureDetailDraft();
            draft.Title = Tx.Txt(UiText.DetailGeneratorTitle) + _draftSerial.ToString("000");
            // The creation time is stamped here, at capture, and is not changed when an existing
            // card is updated.
            draft.CreatedAt = DateTime.Now;
            DetailDraftCard card = null;
            StackPanel list = _detailDraftList ?? _draftList;
            DetailDraftCard existingCard = FindMatchingDetailDraftCard(draft);
            if (existingCard != null)
            {
                draft.Title = existingCard.Draft != null && !string.IsNullOrWhiteSpace(existingCard.Draft.Title)
                    ? existingCard.Draft.Title
                    : draft.Title;
                existingCard.UpdateDraft(draft);
                ClearDetailInputs();
                SaveOperationStateSafe();
                return;
            }
            _draftSerial++;
            card = new DetailDraftCard(draft, RestoreDetailDraftFromCard, delegate { new DetailDraftCardRemoval { list = list, card = card, owner = this }.RemoveCard(); });
            if (list != null)
            {
                list.Children.Add(card);
            }
            ClearDetailInputs();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Unlike the model and detail flows, this one does no lookup for a matching card, so every
        /// call that passes the SKU check adds a new card and consumes a serial number.
        /// </summary>
        private void NewMainImageDraftTask()
        {
            ApiDebugLogger.Log(Tx.Txt(UiText.ClickAddMainImageTask), Tx.Txt(UiText.CreateMainImageTask) + OperationStateSummary());
            if (string.IsNullOrWhiteSpace(_mainImageSkuBox == null ? Tx.T65536() : _mainImageSkuBox.Text))
            {
                MessageBox.Show(Tx.Txt(UiText.EnterSkuFirst), Tx.Txt(UiText.PromptTitle));
                return;
            }
            MainImageDraft draft = CaptureMainImageDraft();
            draft.Title = Tx.Txt(UiText.MainImageDraftTitle) + _draftSerial.ToString("000");
            draft.CreatedAt = DateTime.Now;
            MainImageDraftCard card = null;
            StackPanel list = _mainImageDraftList ?? _draftList;
            _draftSerial++;
            card = new MainImageDraftCard(draft, RestoreMainImageDraftFromCard, delegate { new MainImageDraftCardRemoval { list = list, card = card, owner = this }.RemoveCard(); });
            if (list != null)
            {
                list.Children.Add(card);
            }
            ClearMainImageInputs();
            SaveOperationStateSafe();
        }
    }
}
