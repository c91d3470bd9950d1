/*
 * Polls stored video tasks and turns each into a downloaded file, a refunded failure or a pending
 * entry, and builds two overlay dialogs on the operation page: one edits a single shot image
 * through a charged image-edit call, the other edits the video script text. Polling and shot edits
 * do their work off the UI path, so every card, slot and status change is queued through the
 * Dispatcher. Each unit of remote work opens with BeginApiCalls and must close with exactly one
 * EndApiCall. The dialogs share window state: _videoShotPaths, _videoPreviewSlots, _videoSlots,
 * _videoShotEditRunning, _videoPreviewTempDir, _videoScriptJson and _videoGridPrompt.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Data;
using System.Drawing.Imaging;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfOrientation = System.Windows.Controls.Orientation;
namespace AIModelStudioWpf {
    internal sealed partial class MainWindow : Window {
        /// <summary>
        /// Polls every pending video task once, in sequence. Each record is closed as failed, left
        /// pending, or downloaded and closed, and the counters feed the summary shown at the end.
        /// </summary>
        private async Task PollVideoRecordsOnceAsync() {
            // A store that cannot be read ends the poll with no status message. BeginApiCalls has
            // not run yet, so there is no call count to balance.
            List<VideoTaskRecord> records;
            try {
                records = VideoTaskRecordStore.LoadPending();
            } catch (Exception) {
                return;
            }

            // These five counters only feed the summary line. Every record with a usable remote id
            // lands in at most one of them, and a record without one counts as a query failure.
            int delivered = 0;
            int pending = 0;
            int generationFailed = 0;
            int downloadFailed = 0;
            int queryFailed = 0;

            // This reserves one API call per loaded record, blank ones included. Each loop pass
            // has to end exactly one of them, or the pending-call count never returns to zero.
            BeginApiCalls(records.Count);
            try {
                foreach (VideoTaskRecord currentRecord in records) {
                    // This check sits outside the try whose finally ends the call, so it ends its
                    // own call before skipping the record.
                    if (currentRecord == null || string.IsNullOrWhiteSpace(currentRecord.RemoteTaskId)) {
                        queryFailed++;
                        EndApiCall();
                        continue;
                    }

                    // This is declared outside the try so the catch can tell whether this poll had
                    // already obtained a video URL.
                    string videoUrl = "";
                    try {
                        // The UI update is queued and not awaited, so the query starts at once.
                        // The card may show "generating" slightly after the query has begun.
                        Dispatcher.BeginInvoke(new Action(delegate {
                            SetVideoQueryInProgress(currentRecord.LocalTaskId);
                        }));
                        // Only the ApiKey of the returned charge is used in this method; the
                        // refund below uses the billing data stored on the record.
                        AccountChargeResult charge = await AuthorizeForQueryAsync(
                            "video",
                            "video-generator-v1",
                            currentRecord.LocalTaskId
                        );
                        VideoTaskResult result = await ApiClient.QueryVideoTaskAsync(charge.ApiKey, currentRecord.RemoteTaskId);
                        // A remote failure refunds the charge saved with the record, if there is
                        // one. A refund that throws is only logged, so the record is still closed
                        // and counted as a generation failure.
                        if (result.Failed) {
                            bool generationRefunded = false;
                            if (!string.IsNullOrWhiteSpace(currentRecord.BillingChargeId)) {
                                try {
                                    await RefundChargeAsync(new AccountChargeResult {
                                        ChargeId = currentRecord.BillingChargeId,
                                        Amount = currentRecord.BillingAmount,
                                        BalanceType = "video"
                                    }, "video-generator-v1", result.ErrorMessage);
                                    generationRefunded = true;
                                } catch (Exception refundError) {
                                    ApiDebugLogger.Log("video-result-refund-failed", "local task " + currentRecord.LocalTaskId + ", remote task " + currentRecord.RemoteTaskId + ", error " + refundError);
                                }
                            }
                            // The record is closed whatever the refund outcome. An empty VideoPath
                            // is what distinguishes it from a successful delivery.
                            currentRecord.Delivered = true;
                            currentRecord.DeliveredAt = DateTime.Now;
                            currentRecord.VideoPath = "";
                            VideoTaskRecordStore.Save(currentRecord);
                            generationFailed++;
                            Dispatcher.BeginInvoke(new Action(delegate {
                                ShowVideoRecordFailure(currentRecord, result.ErrorMessage, generationRefunded);
                            }));
                            continue;
                        }

                        // If the query returns no URL, a URL saved by an earlier poll is reused.
                        // For example, an earlier poll got the URL and saved it, but the download
                        // threw; this poll retries the download even though the remote side now
                        // returns nothing. Only when neither URL exists is the task counted as
                        // pending.
                        videoUrl = result.VideoUrl;
                        if (string.IsNullOrWhiteSpace(videoUrl)) {
                            if (!string.IsNullOrWhiteSpace(currentRecord.VideoUrl)) {
                                videoUrl = currentRecord.VideoUrl;
                            } else {
                                pending++;
                                Dispatcher.BeginInvoke(new Action(delegate {
                                    SetVideoRecordPending(currentRecord, "还没生成完");
                                }));
                                continue;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(videoUrl)) {
                            // The record's own folder wins. Otherwise a new folder goes under
                            // SaveDir, named with a timestamp to the second plus the first seven
                            // hex digits of a new GUID, so two records handled in the same second
                            // still get different folders.
                            string savePath = string.IsNullOrWhiteSpace(currentRecord.Folder)
                                ? Path.Combine(_config.SaveDir, "模型视频_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 7))
                                : currentRecord.Folder;
                            // The URL is saved before downloading. If the download throws, the
                            // catch classifies the error as a download failure, and the next poll
                            // can fall back to this URL.
                            currentRecord.VideoUrl = videoUrl;
                            VideoTaskRecordStore.Save(currentRecord);
                            Dispatcher.BeginInvoke(new Action(delegate {
                                SetVideoRecordDownloading(currentRecord);
                            }));
                            // The file name comes from RemoteTaskId, so a retried download of the
                            // same task aims at the same file name inside the folder.
                            string outputPath = await ApiClient.DownloadFileAsync(
                                videoUrl,
                                savePath,
                                "模型视频_" + currentRecord.RemoteTaskId + ".mp4"
                            );
                            // The record is marked delivered only after DownloadFileAsync returns,
                            // so a throw anywhere earlier leaves it open for the next poll.
                            currentRecord.Delivered = true;
                            currentRecord.DeliveredAt = DateTime.Now;
                            currentRecord.VideoPath = outputPath;
                            VideoTaskRecordStore.Save(currentRecord);
                            delivered++;
                            Dispatcher.BeginInvoke(new Action(delegate {
                                ShowVideoRecordSuccess(currentRecord, outputPath);
                            }));
                        }
                    } catch (Exception ex) {
                        // Any known URL, whether from this poll or saved earlier, makes the error
                        // count as a download failure. For example, if AuthorizeForQueryAsync
                        // throws for a record that already holds a VideoUrl, it is still counted
                        // under downloadFailed. Without a URL it is a query failure.
                        bool isDownloadFailure = !string.IsNullOrWhiteSpace(videoUrl) || !string.IsNullOrWhiteSpace(currentRecord.VideoUrl);
                        if (isDownloadFailure) {
                            downloadFailed++;
                        } else {
                            queryFailed++;
                        }
                        Dispatcher.BeginInvoke(new Action(delegate {
                            ShowVideoRecordError(currentRecord, ex.Message, isDownloadFailure);
                        }));
                    } finally {
                        // This finally also runs on the continue paths for failed, pending and
                        // delivered records, so each record past the blank-id check ends exactly
                        // one call.
                        EndApiCall();
                    }
                }

                // The summary is queued only after every record has been tried; it also saves
                // operation state.
                Dispatcher.BeginInvoke(new Action(delegate {
                    ShowFeatureWorkSummary("视频任务", delivered, pending, generationFailed, downloadFailed, queryFailed);
                }));
            } catch (Exception ex) {
                // This catches anything that escapes the per-record handlers, such as a throw from
                // EndApiCall. The summary is then skipped and only the error text is shown.
                Dispatcher.BeginInvoke(new Action(delegate {
                    SetVideoStatus("视频任务查询失败：" + ex.Message);
                }));
            }
        }

        private void ShowVideoShotEditDialog(string currentShot, int shotIndex) {
            // The canvas is given the page's current size first, and the bindings below keep it
            // filling the page when the window is resized. The 170 alpha dims the page behind the
            // dialog.
            Canvas overlay = new Canvas();
            overlay.Width = _operationPage.ActualWidth;
            overlay.Height = _operationPage.ActualHeight;
            overlay.Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0));
            _operationPage.Children.Add(overlay);
            overlay.SetBinding(Canvas.WidthProperty, new Binding("ActualWidth") { Source = _operationPage });
            overlay.SetBinding(Canvas.HeightProperty, new Binding("ActualHeight") { Source = _operationPage });

            Border dialog = new Border();
            dialog.Width = 720;
            dialog.CornerRadius = new CornerRadius(16);
            dialog.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            dialog.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 237, 242));
            dialog.BorderThickness = new Thickness(1);
            // This is a provisional position. The dialog is re-centred at the end of the method,
            // once the overlay has been measured.
            Canvas.SetLeft(dialog, 360);
            Canvas.SetTop(dialog, 220);
            overlay.Children.Add(dialog);

            Grid box = new Grid();
            box.Margin = new Thickness(18);
            // Row 0 sizes to the title and row 1 takes the remaining height for the content.
            box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            box.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            dialog.Child = box;

            TextBlock title = new TextBlock();
            // shotIndex is zero-based, while the title, status text and file names show it
            // one-based, so index 0 appears as image 1.
            title.Text = "编辑图片 · 图" + (shotIndex + 1);
            title.FontSize = 18;
            title.FontWeight = FontWeights.SemiBold;
            title.Foreground = new SolidColorBrush(Color.FromRgb(21, 33, 45));
            box.Children.Add(title);

            StackPanel content = new StackPanel();
            content.Margin = new Thickness(0, 10, 0, 0);
            Grid.SetRow(content, 1);
            box.Children.Add(content);

            TextBlock previewLabel = new TextBlock();
            previewLabel.Text = "当前图片";
            previewLabel.Foreground = new SolidColorBrush(Color.FromRgb(128, 140, 154));
            previewLabel.Margin = new Thickness(0, 0, 0, 10);
            content.Children.Add(previewLabel);

            // With two columns, the four children flow row by row: current image and previous shot
            // on top, next shot and the prompt/action panel below.
            UniformGrid preview = new UniformGrid();
            preview.Columns = 2;
            preview.Margin = new Thickness(0, 0, 0, 12);
            content.Children.Add(preview);

            ImageSlot originalSlot = new ImageSlot("当前图片");
            originalSlot.Margin = new Thickness(0, 0, 8, 0);
            originalSlot.SetPath(currentShot);
            preview.Children.Add(originalSlot);

            ImageSlot ref1 = new ImageSlot("上一张镜头参考");
            ref1.Margin = new Thickness(8, 0, 0, 0);
            // For the first shot this passes -1, and for the last shot an index past the list.
            // SetPreviewSlotPath ignores both, so the slot stays empty and adds no image to the
            // request.
            SetPreviewSlotPath(ref1, currentShot, shotIndex - 1);
            preview.Children.Add(ref1);

            ImageSlot ref2 = new ImageSlot("下一张镜头参考");
            ref2.Margin = new Thickness(0, 0, 8, 0);
            SetPreviewSlotPath(ref2, currentShot, shotIndex + 1);
            preview.Children.Add(ref2);

            StackPanel right = new StackPanel();
            right.Margin = new Thickness(8, 0, 0, 0);
            preview.Children.Add(right);

            TextBlock label = new TextBlock();
            label.Text = "修改描述：会发送当前镜头 + 对应镜头描述（上一张和下一张镜头）。";
            label.Foreground = new SolidColorBrush(Color.FromRgb(128, 140, 154));
            label.Margin = new Thickness(0, 0, 0, 8);
            right.Children.Add(label);

            TextBox input = new TextBox();
            input.Height = 190;
            input.AcceptsReturn = true;
            input.TextWrapping = TextWrapping.Wrap;
            input.FontFamily = new WpfFontFamily("Microsoft YaHei UI");
            input.Foreground = new SolidColorBrush(Color.FromRgb(21, 33, 45));
            right.Children.Add(input);

            TextBlock status = new TextBlock();
            status.Text = "";
            status.Foreground = new SolidColorBrush(Color.FromRgb(104, 118, 133));
            status.Margin = new Thickness(0, 8, 0, 0);
            right.Children.Add(status);

            StackPanel actions = new StackPanel();
            actions.Orientation = WpfOrientation.Horizontal;
            actions.HorizontalAlignment = WpfHorizontalAlignment.Left;
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.Margin = new Thickness(8, 14, 0, 0);
            right.Children.Add(actions);

            Button cancel = MakeButton("取消", "secondary");
            cancel.Margin = new Thickness(0, 0, 8, 0);
            // Removing the overlay from the page is the only way this dialog closes. A successful
            // edit leaves it open with the run button disabled.
            cancel.Click += delegate {
                _operationPage.Children.Remove(overlay);
            };
            actions.Children.Add(cancel);

            Button run = MakeButton("修改并保存", "");
            run.Click += delegate {
                // The order of checks is login token, then a non-blank prompt; each stops with a
                // message box before anything is charged.
                AppConfig config = CurrentConfig();
                if (string.IsNullOrWhiteSpace(_config.AuthToken)) {
                    MessageBox.Show("请先登录后再编辑图片", "模特收视频");
                    return;
                }
                string prompt = GetInputText(input);
                if (string.IsNullOrWhiteSpace(prompt)) {
                    MessageBox.Show("请先输入修改内容", "模特收视频");
                    return;
                }

                // Images go to the model in this order: current shot, then previous, then next.
                // The reference slots' paths are read at click time.
                List<string> images = new List<string>();
                AddIfPresent(images, currentShot);
                AddIfPresent(images, ref1.PathValue);
                AddIfPresent(images, ref2.PathValue);
                // The temp folder is shared across edits and recreated only if it is unset or was
                // deleted.
                if (string.IsNullOrWhiteSpace(_videoPreviewTempDir) || !Directory.Exists(_videoPreviewTempDir)) {
                    _videoPreviewTempDir = CreateVideoTempDir("temp_video_edit");
                }
                // For example, shotIndex 2 gives "shot_3_edit_preview_<timestamp>.jpg" inside the
                // shared temp folder.
                string output = Path.Combine(_videoPreviewTempDir, "shot_" + (shotIndex + 1) + "_edit_preview_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
                string fullPrompt = BuildVideoShotEditPrompt(shotIndex + 1, prompt);
                // The counter is raised here on the UI thread and lowered in the finally through
                // the Dispatcher. All changes therefore happen on one thread, even when edits from
                // several dialogs overlap.
                _videoShotEditRunning += 1;
                run.IsEnabled = false;
                status.Text = "正在修改第 " + (shotIndex + 1) + " 张...";
                SetVideoStatus("正在修改视频镜头 " + (shotIndex + 1) + "...");
                // The charge and generation run on a pool thread. Every touch of controls or
                // window fields inside goes back through Dispatcher.BeginInvoke.
                Task.Run(async delegate {
                    BeginApiCalls(1);
                    // shotCharge starts null so the catch can pass whatever charge exists to
                    // RefundChargeQuiet, whether the failure came during charging or during
                    // generation.
                    AccountChargeResult shotCharge = null;
                    try {
                        shotCharge = await ChargeForFeatureAsync("video", "nano-banana-regular-edit", "video-generate-image-model", 1.2, "video_model_shot_" + (shotIndex + 1), 1);
                        string shotPath = await ApiClient.GeneratePoseImageToPathAsync(shotCharge.ApiKey, images, fullPrompt, output);
                        Dispatcher.BeginInvoke(new Action(delegate {
                            // The path list is checked again before the write, because the index
                            // was captured when the dialog opened. The new image replaces both the
                            // stored path and the preview slot.
                            EnsureVideoShotPathCount();
                            _videoShotPaths[shotIndex] = shotPath;
                            _videoPreviewSlots[shotIndex].SetPath(shotPath);
                            status.Text = "镜头 " + (shotIndex + 1) + " 已保存";
                            SetVideoStatus("镜头 " + (shotIndex + 1) + " 已保存");
                            SaveOperationStateSafe();
                        }));
                    } catch (Exception ex) {
                        RefundChargeQuiet(shotCharge, "video-generate-image-model", ex.Message);
                        Dispatcher.BeginInvoke(new Action(delegate {
                            status.Text = "编辑失败：" + ex.Message;
                            SetVideoStatus("镜头编辑失败：" + ex.Message);
                            // The button is re-enabled only on failure, so the user can retry with
                            // the same or a changed prompt.
                            run.IsEnabled = true;
                        }));
                    } finally {
                        EndApiCall();
                        Dispatcher.BeginInvoke(new Action(delegate {
                            // The Math.Max guard keeps the counter from going negative. The status
                            // line is reset only when no shot edit remains and the current status
                            // still contains the "上一张和下一张" wording.
                            _videoShotEditRunning = Math.Max(0, _videoShotEditRunning - 1);
                            if (_videoShotEditRunning == 0 && _videoStatusText != null && _videoStatusText.Text.Contains("上一张和下一张")) {
                                SetVideoStatus("可继续修改镜头，或重新生成");
                            }
                        }));
                    }
                });
            };
            actions.Children.Add(run);

            overlay.Visibility = Visibility.Visible;
            overlay.UpdateLayout();
            // This centres the dialog once the overlay has a real size. For example, a 1400-wide
            // overlay gives left (1400 − 720) / 2 = 340, and a 900-high one gives top (900 − 480)
            // / 2 = 210. In a 600-wide page the left margin clamps to 20.
            Canvas.SetLeft(dialog, Math.Max(20, (overlay.ActualWidth - dialog.Width) / 2));
            Canvas.SetTop(dialog, Math.Max(40, (overlay.ActualHeight - 480) / 2));
        }

        private void ShowVideoScriptEditDialog() {
            Canvas overlay = new Canvas();
            // The overlay is built the same way as the shot-edit dialog: initial size from the
            // page, then bound to the page's actual size.
            overlay.Width = _operationPage.ActualWidth;
            overlay.Height = _operationPage.ActualHeight;
            overlay.Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0));
            _operationPage.Children.Add(overlay);
            overlay.SetBinding(Canvas.WidthProperty, new Binding("ActualWidth") { Source = _operationPage });
            overlay.SetBinding(Canvas.HeightProperty, new Binding("ActualHeight") { Source = _operationPage });

            Border dialog = new Border();
            dialog.Width = 640;
            dialog.CornerRadius = new CornerRadius(16);
            dialog.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            dialog.BorderBrush = new SolidColorBrush(Color.FromRgb(229, 237, 242));
            dialog.BorderThickness = new Thickness(1);
            overlay.Children.Add(dialog);
            Canvas.SetLeft(dialog, 360);
            Canvas.SetTop(dialog, 220);

            StackPanel box = new StackPanel();
            box.Margin = new Thickness(18);
            dialog.Child = box;

            TextBlock title = new TextBlock();
            title.Text = "编辑视频描述";
            title.FontSize = 18;
            title.FontWeight = FontWeights.SemiBold;
            title.Foreground = new SolidColorBrush(Color.FromRgb(21, 33, 45));
            box.Children.Add(title);

            TextBlock hint = new TextBlock();
            hint.Text = "会重新供视频模型使用的内容，请保持 JSON 格式；点击“保存描述”后，当前操作界面的描述框会同步，重新生成视频模型时也会直接使用这里的描述。";
            hint.Margin = new Thickness(0, 8, 0, 12);
            hint.TextWrapping = TextWrapping.Wrap;
            hint.Foreground = new SolidColorBrush(Color.FromRgb(104, 118, 133));
            box.Children.Add(hint);

            TextBox editor = new TextBox();
            editor.Width = 600;
            editor.Height = 360;
            editor.AcceptsReturn = true;
            editor.TextWrapping = TextWrapping.NoWrap;
            editor.FontFamily = new WpfFontFamily("Consolas");
            // The editor starts from the operation page's script box, so both show the same text
            // until Save.
            editor.Text = GetTextOnUi(_videoScriptText);
            box.Children.Add(editor);

            UniformGrid actions = new UniformGrid();
            actions.Columns = 2;
            actions.Margin = new Thickness(0, 14, 0, 0);
            box.Children.Add(actions);

            Button cancel = MakeButton("放弃修改", "secondary");
            cancel.Margin = new Thickness(0, 0, 6, 0);
            cancel.Click += delegate {
                _operationPage.Children.Remove(overlay);
            };
            actions.Children.Add(cancel);

            Button save = MakeButton("保存描述", "");
            save.Margin = new Thickness(6, 0, 0, 0);
            save.Click += delegate {
                // The old text is read before it is overwritten so the comparison below can decide
                // whether the grid data must be reset.
                string oldScript = GetTextOnUi(_videoScriptText);
                SetInputText(_videoScriptText, editor.Text);
                // The cached JSON is cleared on every save. The grid prompt is cleared and the
                // change is marked only when the text differs by ordinal comparison, with null
                // treated as empty.
                _videoScriptJson = "";
                if (!string.Equals(oldScript ?? "", editor.Text ?? "", StringComparison.Ordinal)) {
                    _videoGridPrompt = "";
                    MarkVideoScriptChanged();
                }
                // A blank editor still saves, but the state message asks for the description to be
                // generated first.
                SetVideoScriptState(string.IsNullOrWhiteSpace(editor.Text) ? "保存描述：请先生成描述" : "保存描述已更新");
                SaveOperationStateSafe();
                _operationPage.Children.Remove(overlay);
            };
            actions.Children.Add(save);

            overlay.Visibility = Visibility.Visible;
            overlay.UpdateLayout();
            Canvas.SetLeft(dialog, Math.Max(20, (overlay.ActualWidth - dialog.Width) / 2));
            // This centres the dialog the same way as the shot dialog, assuming a height of 520.
            Canvas.SetTop(dialog, Math.Max(40, (overlay.ActualHeight - 520) / 2));
        }

        /// <summary>
        /// The poll's progress shows on row 4 of the task's card, when the task was started in this
        /// session (UpdateVideoTaskQueryRow).
        /// </summary>
        private void SetVideoQueryInProgress(string localTaskId) {
            UpdateVideoTaskQueryRow(new VideoTaskRecord { LocalTaskId = localTaskId }, FixedPricingModel.QueryStatusGenerating, "", "");
        }

        private void SetVideoRecordPending(VideoTaskRecord record, string message) {
            UpdateVideoTaskQueryRow(record, FixedPricingModel.QueryStatusQueued, message, "");
        }

        private void SetVideoRecordDownloading(VideoTaskRecord record) {
            // While downloading, the row's message slot carries the video URL.
            UpdateVideoTaskQueryRow(record, FixedPricingModel.QueryStatusGenerating, record.VideoUrl, "");
        }

        private void ShowVideoRecordSuccess(VideoTaskRecord record, string outputPath) {
            UpdateVideoTaskQueryRow(record, FixedPricingModel.QueryStatusSucceeded, "", outputPath);
        }

        /// <summary>
        /// The refund note is added only when the refund went through, and the usage page then shows
        /// the video balance.
        /// </summary>
        private void ShowVideoRecordFailure(VideoTaskRecord record, string error, bool refunded) {
            UpdateVideoTaskQueryRow(record, FixedPricingModel.QueryStatusFailed, error + (refunded ? vg.abn.rQ() : ""), "");
            ApplyBillingUsageResult(vg.abn.dr());
        }

        /// <summary>
        /// A failed download keeps the succeeded status, since the video was made; a failed query
        /// leaves the task waiting for the next poll.
        /// </summary>
        private void ShowVideoRecordError(VideoTaskRecord record, string error, bool downloadFailed) {
            UpdateVideoTaskQueryRow(record, downloadFailed ? FixedPricingModel.QueryStatusSucceeded : FixedPricingModel.QueryStatusQueued, error, "");
        }

        private void ShowFeatureWorkSummary(string feature, int delivered, int pending, int generationFailed, int downloadFailed, int queryFailed) {
            // The text lists download failures before generation failures, which is not the
            // parameter order. The summary also saves operation state.
            SetVideoStatus(feature + "：已回执=" + delivered + "，生成中/待回执=" + pending + "，下载失败=" + downloadFailed + "，生成失败=" + generationFailed + "，查询失败=" + queryFailed);
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Shows the shot next to the edited one, when there is one with a file on disk.
        /// </summary>
        private void SetPreviewSlotPath(ImageSlot slot, string currentShot, int shotIndex) {
            EnsureVideoShotPathCount();
            // The bounds check turns the neighbour indexes of the first and last shots into
            // no-ops.
            if (shotIndex >= 0 && shotIndex < _videoShotPaths.Count) slot.TrySetPath(_videoShotPaths[shotIndex]);
        }

        /// <summary>
        /// The dialogs' buttons: "secondary" gives the plain style, anything else the primary one.
        /// </summary>
        private static Button MakeButton(string text, string kind) {
            // Position 0,0 and a fixed 150×38 size are passed; the containing panel does the
            // placing.
            return GlassButton(text, 0, 0, 150, 38, kind != "secondary");
        }

        /// <summary>
        /// The select button of a shot. A shot of the current grid opens the edit dialog; an empty
        /// shot lets the user choose its image.
        /// </summary>
        private void SelectVideoShotImage(int shotIndex) {
            EnsureVideoShotPathCount();
            if (shotIndex < 0 || shotIndex >= _videoPreviewSlots.Count) return;
            string currentShot = _videoShotPaths[shotIndex];
            // A blank or missing file sends the user to the file picker, and only an existing file
            // opens the edit dialog.
            if (string.IsNullOrWhiteSpace(currentShot) || !File.Exists(currentShot)) {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif" };
                if (dialog.ShowDialog() != true) return;
                _videoPreviewSlots[shotIndex].SetPath(dialog.FileName);
                // Preview slots and reference slots are matched by position, so a shot image
                // picked here also becomes the reference image at the same index. There are five
                // reference slots and six preview slots, so the sixth shot has none.
                if (shotIndex < _videoSlots.Count) _videoSlots[shotIndex].SetPath(dialog.FileName);
                return;
            }
            // Editing is refused when the shot grid no longer matches the current script, so edits
            // are never made against an outdated grid.
            if (!IsVideoGridForCurrentScript()) {
                MessageBox.Show("当前拼图已失效，请先重新生成拼图", "当前拼图已失效");
                return;
            }
            ShowVideoShotEditDialog(currentShot, shotIndex);
        }

        /// <summary>
        /// One video of the engine's per-shot path, made with the task's key. The remote task id
        /// is added to taskPath when submitted. RunIndices counts one API call per video task
        /// index and leaves it to end here.
        /// </summary>
        private async Task DownloadVideoBackupAsync(SeedanceVideoService service, GenerationState state, int index, int duration, string prompt, string taskPath, string taskId, string target) {
            try {
                // Invoke waits for the row update, unlike the queued updates elsewhere, so the row
                // shows "generating" before submission starts.
                Dispatcher.Invoke(new Action(delegate { state.Card.UpdateRow(index, FixedPricingModel.QueryStatusGenerating, "", ""); }));
                string path = await service.GenerateAsync(state.ApiKey, state.ImagePaths, prompt, state.Ratio, taskId, target, delegate(string id) {
                    // Each submitted remote id is appended as one "index<TAB>id" line, for example
                    // "3\tabc123" for index 3.
                    File.AppendAllText(taskPath, index + "\t" + id + Environment.NewLine);
                });
                // If GenerateAsync throws, this success update is skipped and the exception
                // reaches the caller after EndApiCall.
                Dispatcher.Invoke(new Action(delegate { state.Card.UpdateRow(index, FixedPricingModel.QueryStatusSucceeded, "", path); }));
            } finally {
                EndApiCall();
            }
        }

        private static string VideoFileName(GenerationState state, int index, string extension) {
            // The index is shown one-based and padded to two digits: index 0 gives "_01" and index
            // 11 gives "_12". From index 99 on it gets three digits ("_100").
            return "模型视频_" + state.TaskId + "_" + (index + 1).ToString("00") + "." + extension;
        }

        /// <summary>
        /// Shows a video task's progress on the status line; callable from worker threads.
        /// </summary>
        private Task SetVideoTaskStatusAsync(string taskId, string text) {
            // The BeginInvoke operation's Task is returned so callers can await the status update
            // actually being applied.
            return Dispatcher.BeginInvoke(new Action(delegate { SetVideoStatus(text); })).Task;
        }

        private async Task<List<string>> UploadPublicImagePathsAsync(string taskId, List<string> paths) {
            if (paths == null || paths.Count == 0) throw new Exception("没有可上传的临时目录图片");
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) throw new Exception("请先登录后再上传参考图");
            // One signed upload slot is requested per path. Extra slots returned by the server are
            // ignored, and too few is an error.
            List<AccountUploadUrlItem> items = await AccountClient.CreateVideoShotUploadUrlsAsync(_config.AuthToken, taskId, paths.Count, "生成视频模型参考");
            if (items == null || items.Count < paths.Count) throw new Exception("参考图上传签名返回数量不足");
            List<string> uploaded = new List<string>();
            // Uploads run one at a time. The public URLs come back in the same order as the paths,
            // and any failed upload throws, so no partial list is returned. Every file is sent as
            // image/jpeg, whatever its extension.
            for (int i = 0; i < paths.Count; i++) {
                await AccountClient.UploadFileToSignedUrlAsync(items[i], paths[i], "image/jpeg");
                uploaded.Add(items[i].PublicUrl);
            }
            return uploaded;
        }
    }
}
