/*
 * Submits a paid video-generation task and later polls the pending ones. SubmitVideoAsync checks
 * its inputs, charges the account, and then stores the reference grid and a JSON copy of the
 * submission in a product folder. It registers a progress card and a GenerationState in _tasks,
 * then uploads six reference images and submits the remote task on a thread-pool thread, refunding
 * the charge if anything fails after charging. RefreshVideoTaskQueriesAsync walks the pending
 * VideoTaskRecords, queries each remote task, downloads finished videos, refunds failed or
 * canceled ones, and reports the tallies. Background work reaches the UI only through
 * Dispatcher.BeginInvoke, and each BeginApiCalls(1) is paired with an EndApiCall in a finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;

namespace AIModelStudioWpf
{
	internal sealed partial class MainWindow : Window
	{
		/// <summary>
		/// Runs on the UI thread up to its first await. The checks run in order, and the first that
		/// fails shows a message and returns before any money is charged.
		/// </summary>
		private async void SubmitVideoAsync()
		{
			// A nonzero counter means a single-shot regeneration is still running.
			if (this._videoShotEditRunning > 0)
			{
				System.Windows.MessageBox.Show("单片重新生成完成后再生成视频。", "请稍候");
				return;
			}
			AppConfig appConfig = this.CurrentConfig();
			if (string.IsNullOrWhiteSpace(this._config.AuthToken))
			{
				System.Windows.MessageBox.Show("请填写模型权限 Token", "错误");
				return;
			}
			// The SKU names the product folder that ProductRoot builds below, so submission stops
			// without it.
			if (string.IsNullOrWhiteSpace(this._videoSkuBox == null ? "" : this._videoSkuBox.Text))
			{
				System.Windows.MessageBox.Show("请填写商品 SKU，用于创建本次产品文件夹。", "提示");
				return;
			}
			if (string.IsNullOrWhiteSpace(this._videoGridPath) || !File.Exists(this._videoGridPath))
			{
				System.Windows.MessageBox.Show("当前没有可用的 3x2 拼图参考图，请先在图像 Prompt 生成视频中生成拼图。", "缺少拼图");
				return;
			}
			string script = this.CurrentVideoScriptForSubmit();
			if (string.IsNullOrWhiteSpace(script))
			{
				System.Windows.MessageBox.Show("当前产品文案为空，请先输入或保留产品文案。", "缺少文案");
				return;
			}
			// Refuses a grid that no longer matches the current script, even when the grid file
			// exists.
			if (!this.IsVideoGridForCurrentScript())
			{
				this.SetVideoStatus("当前拼图已失效，请先重新生成拼图");
				System.Windows.MessageBox.Show("当前拼图已失效，请先重新生成拼图", "当前拼图已失效");
				return;
			}
			this.SetVideoStatus("正在检查并扣费...");
			// When the box is missing the value defaults to 720P. A null SelectedItem becomes an
			// empty string through Convert.ToString, which the next line maps to 1080P.
			string effectiveResolution = this._videoResolutionBox == null ? "720P" : Convert.ToString(this._videoResolutionBox.SelectedItem);
			// Normalizes to exactly two values. For example, "720p" becomes "720P", while "",
			// "1080P" or any other text becomes "1080P".
			effectiveResolution = (string.Equals(effectiveResolution, "720P", StringComparison.OrdinalIgnoreCase) || string.Equals(effectiveResolution, "720p", StringComparison.OrdinalIgnoreCase)) ? "720P" : "1080P";
			// 720P is charged 22.5 and 1080P is charged 37.5.
			double videoCost = string.Equals(effectiveResolution, "720P", StringComparison.OrdinalIgnoreCase) ? 22.5 : 37.5;
			AccountChargeResult videoCharge = null;
			// The finally below calls EndApiCall even when charging throws. A failed charge
			// returns before any folder, stash or task is created.
			this.BeginApiCalls(1);
			try
			{
				videoCharge = await this.ChargeForFeatureAsync(FixedPricingModel.FeatureVideoGenerate, "生成图片", videoCost, FixedPricingModel.TypeVideoGenerate);
			}
			catch (Exception ex)
			{
				this.SetVideoStatus(FixedPricingModel.MsgChargeFailedPrefix + ex.Message);
				System.Windows.MessageBox.Show(ex.Message, FixedPricingModel.MsgChargeFailedTitle);
				return;
			}
			finally
			{
				this.EndApiCall();
			}
			// The account is charged from here on, so every failure path below must refund: the
			// registration's catch through the else branch, and background failures through their
			// own catch.
			string taskId = MainWindow.NewTaskId("视频");
			// These defaults remain if registration throws partway, so the refund path below can
			// still read them.
			string folder = "";
			List<string> shotPaths = null;
			string savedGridPath = "";
			string ratio = "9:16";
			VideoSubmitStash submitStash = null;
			string submitStashDir = "";
			Exception submitError = null;
			try
			{
				ApiDebugLogger.Log("视频生成-接口入队", "任务ID=" + taskId);
				string productRoot = MainWindow.ProductRoot(appConfig.SaveDir, this._videoSkuBox == null ? "" : this._videoSkuBox.Text);
				folder = MainWindow.ProductSubfolder(productRoot, "视频");
				Directory.CreateDirectory(folder);
				shotPaths = this.CurrentVideoShotPaths();
				// With a complete shot set, a fresh grid is built from the shots into 拼图.jpg.
				// Otherwise the current grid file is copied into the folder.
				savedGridPath = MainWindow.HasCompleteVideoShotSet(shotPaths, VideoReferenceShotCount) ? MainWindow.BuildVideoGridFromShots(shotPaths, Path.Combine(folder, "拼图.jpg")) : MainWindow.CopyVideoGridToOutput(this._videoGridPath, folder);
				ratio = this._videoRatioBox == null ? "9:16" : Convert.ToString(this._videoRatioBox.SelectedItem);
				submitStash = new VideoSubmitStash
				{
					TaskId = taskId,
					Folder = folder,
					GridPath = savedGridPath,
					Ratio = ratio,
					Resolution = effectiveResolution,
					Mode = "图生视频",
					Script = script,
					ShotPaths = new List<string>(shotPaths)
				};
				// The submission is written to disk before any upload so it can be recovered if
				// the upload or submit is interrupted. The directory is deleted in the background task once
				// the attempt ends, whether it succeeded or failed.
				submitStashDir = MainWindow.CreateVideoTempDir("提交兜底");
				string stashPath = Path.Combine(submitStashDir, "submission.json");
				// Raising MaxJsonLength stops JavaScriptSerializer from throwing when the
				// serialized stash is longer than its default limit.
				File.WriteAllText(stashPath, new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				}.Serialize(submitStash), Encoding.UTF8);
				ApiDebugLogger.Log("视频生成-提交兜底登记", string.Concat(new object[]
				{
					"任务ID=",
					taskId,
					" 已写入图片上传前提交兜底 分片上传=",
					MainWindow.HasCompleteVideoShotSet(shotPaths, VideoReferenceShotCount)
				}));
			}
			catch (Exception ex)
			{
				ApiDebugLogger.Log("视频生成-提交前登记失败", string.Concat(new object[]
				{
					"任务ID=",
					taskId,
					" 错误=",
					ex
				}));
				// The exception is kept rather than handled here, and the else branch at the end
				// refunds the charge and reports it.
				submitError = ex;
			}
			if (submitError == null)
			{
				// Row titles 1 to 4 match the PromptItem indexes set below.
				TaskProgressCard card = new TaskProgressCard(taskId, "视频生成", 4, folder, delegate(string unused)
				{
				}, delegate(string unusedTask, int unusedIndex, string unusedPrompt)
				{
				});
				card.SetRowTitle(1, "预览");
				card.SetRowTitle(2, "分析语音");
				card.SetRowTitle(3, "生成图片");
				card.SetRowTitle(4, "视频生成");
				// Without a task list the card is never shown, but the task is still registered
				// and saved.
				if (this._videoTaskList != null)
				{
					this._videoTaskList.Children.Add(card);
				}
				GenerationState generationState = new GenerationState();
				generationState.TaskId = taskId;
				generationState.Folder = folder;
				generationState.OutputDir = folder;
				generationState.ApiName = "视频生成";
				generationState.Sku = (this._videoSkuBox == null ? "" : this._videoSkuBox.Text);
				generationState.ApiKey = "";
				generationState.Ratio = ratio;
				generationState.ImagePaths = new List<string>
				{
					savedGridPath
				};
				generationState.Prompts = new List<PromptItem>
				{
					new PromptItem { Index = 1, Prompt = "预览", Title = "预览" },
					new PromptItem { Index = 2, Prompt = "分析语音", Title = "分析语音" },
					new PromptItem { Index = 3, Prompt = "生成图片", Title = "生成图片" },
					new PromptItem { Index = 4, Prompt = "视频生成", Title = "视频生成" }
				};
				generationState.Card = card;
				generationState.HasPromptPlan = false;
				generationState.IsDetail = false;
				generationState.IsVideo = true;
				// Registers under the new task id and persists the operation state before the
				// background attempt starts.
				this._tasks[taskId] = generationState;
				this.SaveOperationStateSafe();
				// The closures in MainWindow.BackgroundJobs.cs move the card rows, save the
				// task record and show a failure.
				VideoSubmission submission = new VideoSubmission { videoCharge = videoCharge, taskId = taskId, folder = folder, savedGridPath = savedGridPath, submitStash = submitStash, submitStashDir = submitStashDir, card = card, owner = this };
				VideoSubmission.VideoSubmitProgress stage = new VideoSubmission.VideoSubmitProgress { submission = submission };
				// Not awaited. SubmitVideoAsync returns once the work is queued, and the work
				// catches its own failures and refunds the charge itself.
				Task.Run(async delegate
				{
					// The background attempt holds its own API-call slot, which the outer finally
					// releases.
					this.BeginApiCalls(1);
					// Tracks how far the attempt reached: 1 while preparing images, 2 while
					// uploading, 3 while submitting. It is copied into stage on failure so the
					// failure view can tell which step broke.
					int videoStage = 1;
					try
					{
						Exception submissionError = null;
						bool refundSucceeded;
						try
						{
							string videoTempDir = MainWindow.CreateVideoTempDir("视频上传");
							List<string> urls;
							try
							{
								ApiDebugLogger.Log("视频生成-图片上传", "任务ID=" + taskId + " 开始上传前六张图片");
								// Posted with BeginInvoke, so the card and status updates run
								// later on the UI thread without blocking this thread.
								this.Dispatcher.BeginInvoke(new Action(stage.ShowPreparing), new object[0]);
								this.Dispatcher.BeginInvoke(new Action(delegate
								{
									this.SetVideoStatus("正在上传前六张图片...");
								}), new object[0]);
								// Makes the same choice as the grid above. A complete shot set is copied
								// for upload, and otherwise the saved grid is split into six.
								List<string> videoShotPaths = MainWindow.HasCompleteVideoShotSet(submitStash.ShotPaths, VideoReferenceShotCount) ? MainWindow.CopyVideoShotsForUpload(submitStash.ShotPaths, videoTempDir, VideoReferenceShotCount) : this.SplitVideoGrid(submitStash.GridPath, videoTempDir, VideoReferenceShotCount);
								// A short or oversized list throws into the catch below, which
								// leads to a refund.
								if (videoShotPaths == null || videoShotPaths.Count != VideoReferenceShotCount)
								{
									throw new Exception("未能获取完整的 6 张视频图片");
								}
								ApiDebugLogger.Log("视频生成-图片上传", "任务ID=" + taskId + " 前六张图片已准备 数量=" + videoShotPaths.Count.ToString());
								videoStage = 2;
								this.Dispatcher.BeginInvoke(new Action(stage.ShowUploading), new object[0]);
								this.Dispatcher.BeginInvoke(new Action(delegate
								{
									this.SetVideoStatus("前六张图片上传完成，正在准备视频生成...");
								}), new object[0]);
								ApiDebugLogger.Log("视频生成-图片上传", "任务ID=" + taskId + " 开始清理COS临时文件");
								// CancellationToken.None means the upload cannot be cancelled once
								// it starts.
								urls = await ApiClient.UploadImagesToAccountUrlsAsync(this._config.AuthToken, taskId, videoShotPaths, vg.abn.Rw(), System.Threading.CancellationToken.None);
								ApiDebugLogger.Log("视频生成-图片上传", "任务ID=" + taskId + " COS上传完成 数量=" + urls.Count.ToString());
							}
							finally
							{
								// The temporary upload copies are deleted whether the upload
								// succeeds or throws.
								MainWindow.CleanupDirectoryQuiet(videoTempDir);
							}
							videoStage = 3;
							this.Dispatcher.BeginInvoke(new Action(stage.ShowSubmitting), new object[0]);
							this.Dispatcher.BeginInvoke(new Action(delegate
							{
								this.SetVideoStatus("前六张图片上传完成，正在调用视频生成接口...此过程时间较长，请耐心等待");
							}), new object[0]);
							ApiDebugLogger.Log("视频生成-图片上传", "任务ID=" + taskId + " 开始调用视频生成接口");
							// Uses the ApiKey returned by the charge together with the stashed
							// script, ratio and resolution.
							VideoTaskResult submitResult = await ApiClient.SubmitVideoTaskAsync(videoCharge.ApiKey, urls, submitStash.Script, submitStash.Ratio, submitStash.Resolution);
							// Without a remote task id the query loop could never track the video,
							// so this case is treated as a failure and refunded.
							if (string.IsNullOrWhiteSpace(submitResult.TaskId))
							{
								throw new Exception("未能获取千问任务ID，视频任务未进入查询队列");
							}
							ApiDebugLogger.Log("视频生成-图片上传", "任务ID=" + taskId + " 提交成功 阿里任务ID=" + submitResult.TaskId);
							this.Dispatcher.BeginInvoke(new Action(delegate
							{
								// RecordSubmitted runs on the UI thread from the captured
								// progress, submission and result.
								new VideoSubmission.VideoSubmitSuccess { progress = stage, submission = submission, result = submitResult }.RecordSubmitted();
							}), new object[0]);
						}
						catch (Exception ex)
						{
							submissionError = ex;
						}
						// Runs for a failure at any step from image preparation through
						// submission. refundSucceeded is passed to the failure view so it can say
						// whether money came back.
						if (submissionError != null)
						{
							refundSucceeded = false;
							try
							{
								await this.RefundChargeAsync(videoCharge, "生成图片", submissionError.Message);
								refundSucceeded = true;
							}
							catch (Exception refundEx)
							{
								ApiDebugLogger.Log("退款失败-视频提交", "任务ID=" + taskId + " 错误=" + refundEx);
							}
							this.Dispatcher.BeginInvoke(new Action(delegate
							{
								MainWindow.CleanupDirectoryQuiet(submitStashDir);
								// The stage number is copied in on the UI thread just before the
								// failure is shown.
								stage.videoStage = videoStage;
								new VideoSubmission.VideoSubmitFailure { progress = stage, submission = submission, submissionError = submissionError, refundSucceeded = refundSucceeded }.Show();
							}), new object[0]);
						}
					}
					finally
					{
						this.EndApiCall();
						// Runs after success or failure alike, so a finished attempt leaves no
						// stash to recover.
						MainWindow.CleanupDirectoryQuiet(submitStashDir);
					}
				});
			}
			else
			{
				// Registration failed before any background work started. The charge is refunded
				// here, and the status and the dialog both say whether the refund worked.
				bool refunded = false;
				try
				{
					await this.RefundChargeAsync(videoCharge, "生成图片", submitError.Message);
					refunded = true;
				}
				catch (Exception refundEx)
				{
					ApiDebugLogger.Log("退款失败-视频提交", "任务ID=" + taskId + " 错误=" + refundEx);
				}
				MainWindow.CleanupDirectoryQuiet(submitStashDir);
				this.SetVideoStatus("视频生成任务登记失败：" + submitError.Message + (refunded ? "，已退款" : "，退款失败"));
				System.Windows.MessageBox.Show("视频生成任务登记失败：" + submitError.Message + (refunded ? "，已退款。" : "，退款失败。"), FixedPricingModel.MsgChargeFailedTitle);
			}
		}

		/// <summary>
		/// Refunds the charge a video task record keeps.
		/// </summary>
		private Task RefundGenerationEntryAsync(VideoTaskRecord record, string reason)
		{
			// Builds a charge result from the billing id and amount stored on the record, always
			// using the video-generation feature as the balance type.
			return this.RefundChargeAsync(new AccountChargeResult { ChargeId = record.BillingChargeId, Amount = record.BillingAmount, BalanceType = FixedPricingModel.FeatureVideoGenerate }, FixedPricingModel.FeatureVideoGenerate, reason);
		}

		private async Task RefreshVideoTaskQueriesAsync()
		{
			// With no pending records the method shows a notice and returns before the token check
			// and before touching the button.
			List<VideoTaskRecord> records = VideoTaskRecordStore.LoadPending();
			if (records.Count == 0)
			{
				System.Windows.MessageBox.Show("当前没有可查询的视频任务。", "提示");
				return;
			}
			AppConfig config = this.CurrentConfig();
			if (string.IsNullOrWhiteSpace(this._config.AuthToken))
			{
				System.Windows.MessageBox.Show("请填写模型权限 Token");
				return;
			}
			// Disabled to stop overlapping refreshes. The finally below re-enables it even if the
			// query throws.
			if (this._videoQueryAllButton != null)
			{
				this._videoQueryAllButton.IsEnabled = false;
			}
			try
			{
				// Records are queried one at a time on a thread-pool thread, and each query and
				// download is awaited before the next record starts.
				await Task.Run(async delegate
				{
					// The loop is the only writer of these counters. updateStatus is posted after
					// the loop, so it reads the final totals.
					int delivered = 0;
					int pending = 0;
					int generationFailed = 0;
					int downloadFailed = 0;
					int queryFailed = 0;
					Action updateStatus = delegate
					{
						this.SetVideoStatus(string.Concat(new string[]
						{
							"视频队列查询完成：已回执=",
							delivered.ToString(),
							"，生成中/待回执=",
							pending.ToString(),
							"，下载失败=",
							downloadFailed.ToString(),
							"，生成失败=",
							generationFailed.ToString(),
							"，查询失败=",
							queryFailed.ToString()
						}));
						this.SaveOperationStateSafe();
					};
					try
					{
						foreach (VideoTaskRecord currentRecord in records)
						{
							// A record without a remote id is counted as pending and shown as not
							// yet confirmed by the backend, with no query sent.
							if (string.IsNullOrWhiteSpace(currentRecord.RemoteTaskId))
							{
								pending++;
								Action action = delegate
								{
									this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusQueued, FixedPricingModel.ValueBackendNotConfirmed, "");
								};
								this.Dispatcher.BeginInvoke(action, new object[0]);
							}
							else
							{
								try
								{
									VideoTaskResult result = await ApiClient.QueryVideoTaskAsync(config.ApiKey, currentRecord.RemoteTaskId);
									// There are four outcomes: succeeded, failed, canceled, and
									// any other status, which counts as pending.
									if (result.IsSucceeded)
									{
										try
										{
											// The file is saved in the record's folder and named
											// after the remote task id.
											string outputPath = await ApiClient.DownloadFileAsync(result.VideoUrl, currentRecord.Folder, "模型视频_" + result.TaskId + ".mp4");
											delivered++;
											Action action2 = delegate
											{
												this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusSucceeded, "任务ID=" + FixedPricingModel.ValueNotAvailable, outputPath);
												// The record is marked delivered and saved only
												// after the download succeeds. A failed download
												// leaves it unmarked.
												currentRecord.Delivered = true; currentRecord.DeliveredAt = DateTime.Now; currentRecord.VideoPath = outputPath; VideoTaskRecordStore.Save(currentRecord);
											};
											this.Dispatcher.BeginInvoke(action2, new object[0]);
										}
										catch (Exception ex)
										{
											// The remote task succeeded but the file was not
											// saved. This is counted separately from generation
											// failures, and the user is told in a dialog.
											downloadFailed++;
											Action action3 = delegate
											{
												this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusSucceeded, "任务ID=" + currentRecord.LocalTaskId + "；未下载成功", "");
											};
											this.Dispatcher.BeginInvoke(action3, new object[0]);
											Action action4 = delegate
											{
												System.Windows.MessageBox.Show("视频生成成功，但下载视频失败：" + ex.Message, "视频下载失败");
											};
											this.Dispatcher.BeginInvoke(action4, new object[0]);
										}
									}
									else if (result.IsFailed)
									{
										// Failed and canceled tasks both add to generationFailed.
										generationFailed++;
										bool refunded = false;
										// Only records that keep the charge of their submission
										// are refunded. Refund errors are swallowed and show up
										// only through the refunded flag.
										if (!string.IsNullOrWhiteSpace(currentRecord.BillingChargeId))
										{
											try
											{
												await this.RefundGenerationEntryAsync(currentRecord, "视频生成失败：" + result.ErrorMessage);
												refunded = true;
											}
											catch
											{
											}
										}
										Action action5 = delegate
										{
											this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusFailed, "生成失败：" + result.ErrorMessage, "");
											this.ApplyBillingUsageResult(vg.abn.dr());
											System.Windows.MessageBox.Show("视频生成失败：" + result.ErrorMessage + (refunded ? "\n已退款。" : "\n退款未执行或退款失败。"), "视频生成失败");
										};
										this.Dispatcher.BeginInvoke(action5, new object[0]);
									}
									else if (result.IsCanceled)
									{
										// Cancellation follows the same rule as failure: a refund
										// only when a charge id is kept, and refund errors are
										// swallowed.
										generationFailed++;
										bool cancelRefunded = false;
										if (!string.IsNullOrWhiteSpace(currentRecord.BillingChargeId))
										{
											try
											{
												await this.RefundGenerationEntryAsync(currentRecord, "视频生成任务已取消");
												cancelRefunded = true;
											}
											catch
											{
											}
										}
										Action action5c = delegate
										{
											this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusFailed, FixedPricingModel.ValueTaskCanceled, "");
											this.ApplyBillingUsageResult(vg.abn.dr());
											System.Windows.MessageBox.Show("视频生成任务已取消。" + (cancelRefunded ? "\n已退款。" : "\n退款未执行或退款失败。"), FixedPricingModel.ButtonQueryVideoRefresh);
										};
										this.Dispatcher.BeginInvoke(action5c, new object[0]);
									}
									else
									{
										// Still running or waiting. The remote status text is
										// shown on the row.
										pending++;
										Action action6 = delegate
										{
											this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusQueued, result.Status + "；任务ID=" + currentRecord.LocalTaskId, "");
										};
										this.Dispatcher.BeginInvoke(action6, new object[0]);
									}
								}
								catch (Exception ex)
								{
									// Only this record is counted as a query failure, and the loop
									// moves on. The row stays queued for the next refresh.
									queryFailed++;
									Action action7 = delegate
									{
										this.UpdateVideoTaskQueryRow(currentRecord, FixedPricingModel.QueryStatusQueued, "查询失败，段落任务ID=" + currentRecord.LocalTaskId + "；" + ex.Message + "；等待下次查询", "");
									};
									this.Dispatcher.BeginInvoke(action7, new object[0]);
								}
							}
						}
						// One summary is posted after every record has been handled. It also saves
						// the operation state.
						this.Dispatcher.BeginInvoke(updateStatus, new object[0]);
					}
					catch (Exception ex)
					{
						// Catches errors outside the per-record handlers, which stops the loop. No
						// summary is posted in that case.
						Action action8 = delegate
						{
							this.SetVideoStatus("视频队列查询失败：" + ex.Message);
							this.SaveOperationStateSafe();
							System.Windows.MessageBox.Show("视频队列查询失败：" + ex.Message, "视频队列查询失败");
						};
						this.Dispatcher.BeginInvoke(action8, new object[0]);
					}
				});
			}
			finally
			{
				// Runs after the awaited work and puts the button back even if the background task
				// threw.
				if (this._videoQueryAllButton != null)
				{
					this._videoQueryAllButton.IsEnabled = true;
				}
			}
		}
	}
}
