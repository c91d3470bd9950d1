/*
 * Background work for the main window: an account-usage refresh, callbacks that remove draft
 * cards, timer handlers that release the start-generation click guard, and the video script, grid
 * and submission jobs. Each job runs its network and billing calls asynchronously and queues its
 * window updates through Dispatcher.BeginInvoke. The video jobs pair BeginApiCalls(1) with one
 * EndApiCall on every path. The script and grid jobs charge before calling the service, and all
 * three video jobs refund when a step throws. The submission job moves a progress card through
 * preparing, uploading and submitting rows, and on failure marks the remaining rows, refunds, and
 * then deletes its temporary folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AIModelStudioWpf
{
internal sealed partial class MainWindow : Window {
private sealed partial class UsageRefresh
{
    internal partial struct UsageRefreshStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Runs the usage query as a resumable state machine: machineState 0 means it is resuming
        /// after QueryUsageAsync, and any other value is the first entry. A failed query lands in
        /// the inner catch and becomes a UsageRefreshFailure on the UI thread, so the builder's
        /// task still completes normally. Only an exception thrown outside that handling, for
        /// example while queuing the failure, faults the task through SetException.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                try
                {
                    UsageRefreshResult state;
                    TaskAwaiter<AccountUsageResult> awaiter;
                    if (machineState != 0)
                    {
                        // The result holder is created before the await, so the same object
                        // carries the refresh and later the query result across the suspension.
                        success = new UsageRefreshResult();
                        success.refresh = refresh;
                        state = success;
                        awaiter = AccountClient.QueryUsageAsync(refresh.token, refresh.balanceType, vg.abn.Rw()).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // Saving the holder and awaiter in fields and setting state 0 before
                            // AwaitUnsafeOnCompleted lets the next MoveNext call take the else
                            // branch. Returning here leaves the task pending.
                            pendingSuccess = state;
                            machineState = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Restores what was saved before suspending and clears the fields so the
                        // machine no longer holds them. State -1 marks it as running again.
                        state = (UsageRefreshResult)pendingSuccess;
                        pendingSuccess = null;
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter<AccountUsageResult>);
                        machineState = -1;
                    }
                    // The result must be stored on the state object before Show is queued, because
                    // Show runs later on the UI thread and reads it from there.
                    state.result = awaiter.GetResult();
                    refresh.owner.Dispatcher.BeginInvoke(new Action(success.Show));
                }
                catch (Exception ex)
                {
                    UsageRefreshFailure failure = new UsageRefreshFailure();
                    failure.refresh = refresh;
                    failure.ex = ex;
                    refresh.owner.Dispatcher.BeginInvoke(new Action(failure.Show));
                }
            }
            catch (Exception ex)
            {
                // State -2 marks the machine as finished, whether it faulted or completed.
                machineState = -2;
                builder.SetException(ex);
                return;
            }
            machineState = -2;
            builder.SetResult();
        }
        /// <summary>
        /// Hands the boxed machine to the builder.
        /// </summary>
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }
}

private sealed partial class UsageRefresh
{
    /// <summary>
    /// Passed unchanged to ApplyAccountUsageResult on success and to ApplyBillingUsageResult on
    /// failure.
    /// </summary>
    public string keyLabel;

    /// <summary>
    /// token and balanceType are the first two arguments of AccountClient.QueryUsageAsync.
    /// </summary>
    public string token;

    public string balanceType;

    /// <summary>
    /// The window whose dispatcher receives the outcome and whose _usageLoading flag is cleared
    /// when the refresh ends.
    /// </summary>
    public MainWindow owner;

    /// <summary>
    /// Carries one query result from the state machine to the UI thread.
    /// </summary>
    internal sealed class UsageRefreshResult
    {
        public UsageRefresh refresh;
        public AccountUsageResult result;
        /// <summary>
        /// Runs on the UI thread once the query has answered. The loading flag is cleared only
        /// after the result is shown, so a new refresh cannot start before it.
        /// </summary>
        public void Show()
        {
            refresh.owner.ApplyAccountUsageResult(refresh.keyLabel, result);
            refresh.owner._usageLoading = false;
        }
    }

    /// <summary>
    /// Carries the caught exception to the UI thread. Show does not read ex and only falls back to
    /// the billing records.
    /// </summary>
    internal sealed class UsageRefreshFailure
    {
        public UsageRefresh refresh;
        public Exception ex;
        /// <summary>
        /// A failed query shows the local billing records instead, as RefreshUsageAsync does.
        /// </summary>
        public void Show()
        {
            refresh.owner.ApplyBillingUsageResult(refresh.keyLabel);
            refresh.owner._usageLoading = false;
        }
    }

    internal partial struct UsageRefreshStateMachine
    {
        /// <summary>
        /// 0 while suspended on the query, -1 while running after a resume, -2 once finished. Any
        /// value other than 0 starts a new query.
        /// </summary>
        public int machineState;

        public AsyncTaskMethodBuilder builder;

        public UsageRefresh refresh;

        private UsageRefreshResult success;

        private TaskAwaiter<AccountUsageResult> pendingAwaiter;

        /// <summary>
        /// Held as object and cast back to UsageRefreshResult on resume.
        /// </summary>
        private object pendingSuccess;
    }
}

/// <summary>
/// Callback for removing a draft card. RemoveCard skips the removal when list is null but saves the
/// operation state in both cases, so a save follows every call.
/// </summary>
private sealed class DraftCardRemoval
{
    public StackPanel list;

    public DraftCard card;

    public MainWindow owner;

    public DraftCardRemoval()
    {
    }

    public void RemoveCard()
    {
        if (list != null) list.Children.Remove(card);
        owner.SaveOperationStateSafe();
    }
}

/// <summary>
/// Same removal pattern for detail draft cards: removal only with a list, save always.
/// </summary>
private sealed class DetailDraftCardRemoval
{
    public DetailDraftCard card;

    public StackPanel list;

    public MainWindow owner;

    public DetailDraftCardRemoval()
    {
    }

    public void RemoveCard()
    {
        if (list != null) list.Children.Remove(card);
        owner.SaveOperationStateSafe();
    }
}

/// <summary>
/// Same removal pattern for main-image draft cards.
/// </summary>
private sealed class MainImageDraftCardRemoval
{
    public MainImageDraftCard card;

    public StackPanel list;

    public MainWindow owner;

    public MainImageDraftCardRemoval()
    {
    }

    public void RemoveCard()
    {
        if (list != null) list.Children.Remove(card);
        owner.SaveOperationStateSafe();
    }
}

/// <summary>
/// Same removal pattern for physical-image draft cards.
/// </summary>
private sealed class PhysicalImageDraftCardRemoval
{
    public PhysicalImageDraftCard card;

    public StackPanel list;

    public MainWindow owner;

    public PhysicalImageDraftCardRemoval()
    {
    }

    public void RemoveCard()
    {
        if (list != null) list.Children.Remove(card);
        owner.SaveOperationStateSafe();
    }
}

/// <summary>
/// Same removal pattern for video draft cards.
/// </summary>
private sealed class VideoDraftCardRemoval
{
    public VideoDraftCard card;

    public StackPanel list;

    public MainWindow owner;

    public VideoDraftCardRemoval()
    {
    }

    public void RemoveCard()
    {
        if (list != null) list.Children.Remove(card);
        owner.SaveOperationStateSafe();
    }
}

/// <summary>
/// Tick handler that clears _startGenerationClickGuard. Stopping the timer first makes the reset
/// happen on one tick only, not on every interval.
/// </summary>
private sealed class ClickGuardResetFirst
{
    public DispatcherTimer guardTimer;

    public MainWindow owner;

    public ClickGuardResetFirst()
    {
    }

    public void OnGuardTimerTick(object sender, EventArgs e)
    {
        guardTimer.Stop();
        owner._startGenerationClickGuard = false;
    }
}
/// <summary>
/// Same one-shot reset of the click guard for another timer.
/// </summary>
private sealed class ClickGuardResetSecond
{
    public DispatcherTimer guardTimer;

    public MainWindow owner;

    public ClickGuardResetSecond()
    {
    }

    public void OnGuardTimerTick(object sender, EventArgs e)
    {
        guardTimer.Stop();
        owner._startGenerationClickGuard = false;
    }
}
/// <summary>
/// Same one-shot reset of the click guard for another timer.
/// </summary>
private sealed class ClickGuardResetThird
{
    public DispatcherTimer guardTimer;

    public MainWindow owner;

    public ClickGuardResetThird()
    {
    }

    public void OnGuardTimerTick(object sender, EventArgs e)
    {
        guardTimer.Stop();
        owner._startGenerationClickGuard = false;
    }
}
/// <summary>
/// Same one-shot reset of the click guard for another timer.
/// </summary>
private sealed class ClickGuardResetFourth
{
    public DispatcherTimer guardTimer;

    public MainWindow owner;

    public ClickGuardResetFourth()
    {
    }

    public void OnGuardTimerTick(object sender, EventArgs e)
    {
        guardTimer.Stop();
        owner._startGenerationClickGuard = false;
    }
}

/// <summary>
/// Produces a video script from the chosen images and requirement. When previousScriptForRevision
/// and improvement are set, they are passed along for a revision.
/// </summary>
private sealed class VideoScriptJob
{
    public AppConfig config;

    public List<string> imagePaths;

    public string requirement;

    public string improvement;

    public string previousScriptForRevision;

    public MainWindow owner;

    public VideoScriptJob()
    {
    }

    /// <summary>
    /// The charge is taken before the API call so the script request can use the charged key. If
    /// either step throws, the catch refunds the charge, which is still null when charging itself
    /// failed, and shows the error.
    /// </summary>
    public async Task RunAsync()
    {
        owner.BeginApiCalls(1);
        AccountChargeResult charge = null;
        try
        {
            charge = await owner.ChargeForFeatureAsync(vg.abn.aW(), vg.abn.EZ(), vg.abn.uX(), 0.2, vg.abn.ux(), 1);
            VideoScriptResult result = await ApiClient.GenerateVideoScriptAsync(charge.ApiKey, config.AuthToken, vg.abn.Rw(), imagePaths, requirement, previousScriptForRevision, improvement);
            // The grid prompt and script JSON are stored before anything else because the grid job
            // later reads _videoGridPrompt. After that the preview text and status are updated and
            // the state is saved.
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner._videoGridPrompt = result.GridPrompt;
                owner._videoScriptJson = result.ScriptJson;
                owner.MarkVideoScriptChanged();
                SetInputText(owner._videoScriptText, VideoScriptPreviewText(result.ScriptJson, result.RawText));
                owner.SetVideoScriptState(vg.abn.FT());
                owner.SetVideoStatus(vg.abn.uW());
                owner.SaveOperationStateSafe();
            }));
        }
        catch (Exception ex)
        {
            // ex.Message is used both as the refund reason and as the tail of the status text.
            owner.RefundChargeQuiet(charge, vg.abn.uX(), ex.Message);
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.SetVideoScriptState(vg.abn.FS());
                owner.SetVideoStatus(vg.abn.uw() + ex.Message);
            }));
        }
        finally
        {
            owner.EndApiCall();
        }
    }
}

/// <summary>
/// Makes the grid image for the video from the reference images and the current script, and tags
/// the result with scriptVersionId.
/// </summary>
private sealed class VideoGridJob
{
    public List<string> imagePaths;

    public string script;

    public string scriptVersionId;

    public string improvement;

    public string output;

    public string ratio;

    public MainWindow owner;

    public VideoGridJob()
    {
    }

    public async Task RunAsync()
    {
        owner.BeginApiCalls(1);
        AccountChargeResult charge = null;
        try
        {
            charge = await owner.ChargeForFeatureAsync(vg.abn.aW(), vg.abn.EZ(), vg.abn.uZ(), 1.2, vg.abn.uz(), 1);
            // Example: with a stored prompt "P" and improvement "X", the prompt becomes "P" +
            // separator + "X", and the request text is that plus a newline and the script. A blank
            // stored prompt falls back to the default, and a blank improvement adds nothing.
            string prompt = string.IsNullOrWhiteSpace(owner._videoGridPrompt) ? vg.abn.VA() : owner._videoGridPrompt;
            if (!string.IsNullOrWhiteSpace(improvement)) prompt = prompt + vg.abn.Va() + improvement;
            // The download folder is taken from output, so an output of "out\grid.png" is saved
            // under "out".
            string path = await ApiClient.GenerateBananaAndDownloadAsync(charge.ApiKey, imagePaths, prompt + "\n" + script, ratio, Path.GetDirectoryName(output), output);
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner._videoGridPath = path;
                // Storing the script version next to the path ties the grid to the script it was
                // made from.
                owner._videoGridScriptVersionId = scriptVersionId;
                // The grid slot is updated only when it exists; the preview slots are updated in
                // either case.
                if (owner._videoGridSlot != null) owner._videoGridSlot.SetPath(path);
                owner.UpdateVideoPreviewSlots(path);
                owner.SetVideoStatus(vg.abn.uY());
                owner.SaveOperationStateSafe();
            }));
        }
        catch (Exception ex)
        {
            owner.RefundChargeQuiet(charge, vg.abn.uZ(), ex.Message);
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner.SetVideoStatus(vg.abn.uy() + ex.Message);
            }));
        }
        finally
        {
            owner.EndApiCall();
        }
    }
}

private sealed partial class VideoSubmission
{
    /// <summary>
    /// Its ApiKey makes the submit call, and it is refunded when submission fails. On success its
    /// ChargeId and Amount go into the task record, as blank and 0 when it is null.
    /// </summary>
    public AccountChargeResult videoCharge;
    /// <summary>
    /// Local task id, used for the upload call and saved as LocalTaskId.
    /// </summary>
    public string taskId;
    public string folder;
    /// <summary>
    /// Shown on row 1 once uploading starts.
    /// </summary>
    public string savedGridPath;
    /// <summary>
    /// Supplies the shot paths, grid path, script, ratio and resolution for the submission.
    /// </summary>
    public VideoSubmitStash submitStash;
    /// <summary>
    /// Deleted when the machine finishes, on success and failure alike.
    /// </summary>
    public string submitStashDir;
    public TaskProgressCard card;
    public MainWindow owner;

    [DebuggerStepThrough]
    [AsyncStateMachine(typeof(VideoSubmissionStateMachine))]
    public Task RunAsync()
    {
        // Only creates the machine in state -1 and starts it. The first MoveNext runs up to the
        // first await that is not yet complete, and the returned task ends when the machine calls
        // SetResult or SetException.
        VideoSubmissionStateMachine machine = default(VideoSubmissionStateMachine);
        machine.submission = this;
        machine.builder = AsyncTaskMethodBuilder.Create();
        machine.machineState = -1;
        AsyncTaskMethodBuilder builder = machine.builder;
        builder.Start(ref machine);
        return machine.builder.Task;
    }

    /// <summary>
    /// Shared by the stage delegates and the failure. videoStage records how far the machine got,
    /// so the failure knows which rows to mark.
    /// </summary>
    internal sealed class VideoSubmitProgress
    {
        public VideoSubmission submission;
        public int videoStage;
        /// <summary>
        /// Marks row 1 as in progress while the shots are prepared.
        /// </summary>
        public void ShowPreparing()
        {
            submission.card.UpdateRow(1, vg.abn.Fq(), vg.abn.VB(), vg.abn.a());
        }
        /// <summary>
        /// Row 1 is marked done and shows the saved grid path, and row 2 starts. ShowSubmitting
        /// advances the same way from row 2 to row 3.
        /// </summary>
        public void ShowUploading()
        {
            submission.card.UpdateRow(1, vg.abn.hL(), vg.abn.a(), submission.savedGridPath);
            submission.card.UpdateRow(2, vg.abn.Fq(), vg.abn.a(), vg.abn.a());
            submission.owner.SetVideoStatus(vg.abn.Vb());
        }
        public void ShowSubmitting()
        {
            submission.card.UpdateRow(2, vg.abn.hL(), vg.abn.a(), vg.abn.a());
            submission.card.UpdateRow(3, vg.abn.Fq(), vg.abn.a(), vg.abn.a());
            submission.owner.SetVideoStatus(vg.abn.VC());
        }
    }
    internal sealed class VideoSubmitFailure {
        public VideoSubmitProgress progress; public VideoSubmission submission; public Exception submissionError; public bool refundSucceeded;
        /// <summary>
        /// Rows from the failed stage through row 4 are marked failed. Stage 1 or less puts the
        /// error on row 1, stage 2 starts at row 2, and stage 3 at row 3. Example: an upload error
        /// leaves stage 2, so row 1 keeps its done state and rows 2 to 4 fail. A refund note is
        /// added only when refundSucceeded is true; then billing usage is shown again and the state
        /// is saved.
        /// </summary>
        public void Show() { if (progress.videoStage <= 1) { submission.card.UpdateRow(1, vg.abn.gC(), submissionError.Message, vg.abn.a()); submission.card.UpdateRow(2, vg.abn.gC(), vg.abn.Vc(), vg.abn.a()); submission.card.UpdateRow(3, vg.abn.gC(), vg.abn.VD(), vg.abn.a()); submission.card.UpdateRow(4, vg.abn.gC(), vg.abn.VD(), vg.abn.a()); } else if (progress.videoStage == 2) { submission.card.UpdateRow(2, vg.abn.gC(), submissionError.Message, vg.abn.a()); submission.card.UpdateRow(3, vg.abn.gC(), vg.abn.Vd(), vg.abn.a()); submission.card.UpdateRow(4, vg.abn.gC(), vg.abn.VD(), vg.abn.a()); } else if (progress.videoStage == 3) { submission.card.UpdateRow(3, vg.abn.gC(), submissionError.Message, vg.abn.a()); submission.card.UpdateRow(4, vg.abn.gC(), vg.abn.VE(), vg.abn.a()); } submission.owner.SetVideoStatus(vg.abn.Ve() + submissionError.Message + (refundSucceeded ? vg.abn.rQ() : vg.abn.a())); submission.owner.ApplyBillingUsageResult(vg.abn.dr()); submission.owner.SaveOperationStateSafe(); }
    }
    /// <summary>
    /// Carries the service result to RecordSubmitted on the UI thread.
    /// </summary>
    internal sealed class VideoSubmitSuccess {
        public VideoSubmitFailure failure; public VideoSubmitProgress progress; public VideoSubmission submission; public VideoTaskResult result;
        /// <summary>
        /// Queued only after a non-blank remote task id came back. Row 3 is finished and row 4
        /// moves on. The record is saved with Delivered false and SubmittedAt in local time, and
        /// the billing fields are blank and 0 when there is no charge.
        /// </summary>
        public void RecordSubmitted() { if (submission.owner._videoTaskIdBox != null) submission.owner._videoTaskIdBox.Text = result.TaskId; submission.card.UpdateRow(3, vg.abn.hL(), vg.abn.a(), vg.abn.a()); submission.card.UpdateRow(4, vg.abn.Gz(), vg.abn.VF(), vg.abn.a()); VideoTaskRecordStore.Save(new VideoTaskRecord{ LocalTaskId = submission.taskId, RemoteTaskId = result.TaskId, Folder = submission.folder, Resolution = submission.submitStash.Resolution, SubmittedAt = DateTime.Now, Delivered = false, BillingChargeId = submission.videoCharge == null ? vg.abn.a() : submission.videoCharge.ChargeId, BillingAmount = submission.videoCharge == null ? 0d : submission.videoCharge.Amount }); submission.owner.SetVideoStatus(vg.abn.Vf()); submission.owner.SaveOperationStateSafe(); }
    }
    [StructLayout(LayoutKind.Auto)]
    internal partial struct VideoSubmissionStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// -1 while running, 0 waiting on the upload, 1 on the submit, 2 on the refund, -2
        /// finished.
        /// </summary>
        public int machineState;

        public AsyncTaskMethodBuilder builder;

        public VideoSubmission submission;

        /// <summary>
        /// uploadDir, shotPaths and urls are fields so they survive the awaits.
        /// </summary>
        public string uploadDir;

        public List<string> shotPaths;

        /// <summary>
        /// The upload's returned urls, which become the input of the submit call.
        /// </summary>
        public List<string> urls;
        public VideoSubmitSuccess success;
        public VideoSubmitFailure failure;
        /// <summary>
        /// Stage delegates, each queued once when its stage begins.
        /// </summary>
        public Action showPreparing;
        public Action showUploading;
        public Action showSubmitting;
        public VideoSubmitProgress progress;

        /// <summary>
        /// Awaiters are saved here while suspended and cleared on resume.
        /// </summary>
        private TaskAwaiter<List<string>> pendingUpload;

        /// <summary>
        /// Holds the caught submission exception next to failure.submissionError.
        /// </summary>
        private object error;

        private TaskAwaiter<VideoTaskResult> pendingSubmit;

        private TaskAwaiter pendingRefund;

        /// <summary>
        /// State -1 is the first entry, 0 resumes after the upload, 1 after the submit and 2 after
        /// the refund. The stage closure and the failure closure are made on the first entry only,
        /// and every finally body runs only when the machine is not suspending (state below 0).
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            // The finally blocks read this local, so it is rewritten together with machineState at
            // every suspend and resume.
            int resumeState = machineState;
            try
            {
                // First-entry setup: BeginApiCalls runs once here and is matched by the EndApiCall
                // in the outer finally when the machine ends.
                if (resumeState < 0 || resumeState > 2)
                {
                    progress = new VideoSubmitProgress();
                    progress.submission = submission;
                    failure = new VideoSubmitFailure();
                    failure.progress = progress;
                    failure.submission = submission;
                    submission.owner.BeginApiCalls(1);
                    progress.videoStage = 1;
                }
                try
                {
                    if (resumeState != 2)
                    {
                        try
                        {
                            TaskAwaiter<VideoTaskResult> submitAwaiter;
                            if (resumeState != 1)
                            {
                                TaskAwaiter<List<string>> uploadAwaiter;
                                // The upload folder is created only on the first entry; after a
                                // resume the stored uploadDir is reused. An exception here is
                                // caught below and leads to the refund.
                                if (resumeState != 0) uploadDir = CreateVideoTempDir("视频上传");
                                try
                                {
                                    if (resumeState != 0)
                                    {
                                        showPreparing = new Action(progress.ShowPreparing);
                                        submission.owner.Dispatcher.BeginInvoke(showPreparing);
                                        // A complete shot set is copied for upload; otherwise the saved
                                        // grid is split into six. Any other count ends the submission.
                                        shotPaths = HasCompleteVideoShotSet(submission.submitStash.ShotPaths, VideoReferenceShotCount) ? CopyVideoShotsForUpload(submission.submitStash.ShotPaths, uploadDir, VideoReferenceShotCount) : submission.owner.SplitVideoGrid(submission.submitStash.GridPath, uploadDir, VideoReferenceShotCount);
                                        // Stage is still 1 at this point, so this failure is
                                        // reported from row 1.
                                        if (shotPaths == null || shotPaths.Count != VideoReferenceShotCount) throw new Exception("未能获取完整的 6 张视频图片");
                                        // Stage 2 is set before the upload starts so that an
                                        // upload error is reported on row 2.
                                        progress.videoStage = 2;
                                        showUploading = new Action(progress.ShowUploading);
                                        submission.owner.Dispatcher.BeginInvoke(showUploading);
                                        uploadAwaiter = ApiClient.UploadImagesToAccountUrlsAsync(submission.owner._config.AuthToken, submission.taskId, shotPaths, vg.abn.Rw(), System.Threading.CancellationToken.None).GetAwaiter();
                                        if (!uploadAwaiter.IsCompleted)
                                        {
                                            // resumeState changes too because the finally below
                                            // reads the local, not machineState.
                                            machineState = resumeState = 0;
                                            pendingUpload = uploadAwaiter;
                                            builder.AwaitUnsafeOnCompleted(ref uploadAwaiter, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        uploadAwaiter = pendingUpload;
                                        pendingUpload = default(TaskAwaiter<List<string>>);
                                        machineState = resumeState = -1;
                                    }
                                    // GetResult rethrows an upload error. The finally deletes the
                                    // folder before the catch records the error.
                                    urls = uploadAwaiter.GetResult();
                                }
                                finally
                                {
                                    // The upload folder is removed whether preparing or uploading
                                    // threw, but not while the machine waits for the upload.
                                    if (resumeState < 0) CleanupDirectoryQuiet(uploadDir);
                                }
                                // Stage 3 is set before submitting, so a submit error or a blank
                                // task id is reported from row 3.
                                progress.videoStage = 3;
                                showSubmitting = new Action(progress.ShowSubmitting);
                                submission.owner.Dispatcher.BeginInvoke(showSubmitting);
                                // The submit uses the video charge's ApiKey and the uploaded urls,
                                // with the stash's script, ratio and resolution.
                                submitAwaiter = ApiClient.SubmitVideoTaskAsync(submission.videoCharge.ApiKey, urls, submission.submitStash.Script, submission.submitStash.Ratio, submission.submitStash.Resolution).GetAwaiter();
                                if (!submitAwaiter.IsCompleted)
                                {
                                    machineState = resumeState = 1;
                                    pendingSubmit = submitAwaiter;
                                    builder.AwaitUnsafeOnCompleted(ref submitAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                submitAwaiter = pendingSubmit;
                                pendingSubmit = default(TaskAwaiter<VideoTaskResult>);
                                machineState = resumeState = -1;
                            }
                            // The holder is filled before the id check. A blank id throws into the
                            // catch, so RecordSubmitted is then never queued.
                            success = new VideoSubmitSuccess();
                            success.failure = failure;
                            success.progress = progress;
                            success.submission = submission;
                            success.result = submitAwaiter.GetResult();
                            // Without the service's task id the task could never be queried, so it
                            // fails and is refunded.
                            if (string.IsNullOrWhiteSpace(success.result.TaskId)) throw new Exception("未能获取千问任务ID，视频任务未进入查询队列");
                            submission.owner.Dispatcher.BeginInvoke(new Action(success.RecordSubmitted));
                        }
                        catch (Exception ex)
                        {
                            // Catching here keeps the task from faulting; the block below refunds
                            // and shows the error.
                            error = ex;
                            failure.submissionError = ex;
                        }
                    }
                    // Entered on the first pass after a caught error, or when resuming from the
                    // refund await in state 2.
                    if (resumeState == 2 || failure.submissionError != null)
                    {
                        try
                        {
                            TaskAwaiter refundAwaiter;
                            if (resumeState != 2)
                            {
                                // Reset before the attempt and set to true only when the refund's
                                // GetResult returns without throwing.
                                failure.refundSucceeded = false;
                                refundAwaiter = submission.owner.RefundChargeAsync(submission.videoCharge, "生成图片", failure.submissionError.Message).GetAwaiter();
                                if (!refundAwaiter.IsCompleted)
                                {
                                    machineState = resumeState = 2;
                                    pendingRefund = refundAwaiter;
                                    builder.AwaitUnsafeOnCompleted(ref refundAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                refundAwaiter = pendingRefund;
                                pendingRefund = default(TaskAwaiter);
                                machineState = resumeState = -1;
                            }
                            refundAwaiter.GetResult();
                            failure.refundSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            // A refund error is only logged; the failure is still shown.
                            ApiDebugLogger.Log("退款失败-视频提交", "任务ID=" + submission.taskId + " 错误=" + ex);
                        }
                        // Queued whether the refund succeeded or not; Show picks its rows from
                        // videoStage.
                        submission.owner.Dispatcher.BeginInvoke(new Action(failure.Show));
                    }
                }
                finally
                {
                    // Runs once, when the machine finishes rather than suspends. It releases the
                    // API call counted at setup and deletes the stash folder after success and
                    // failure alike.
                    if (resumeState < 0)
                    {
                        submission.owner.EndApiCall();
                        CleanupDirectoryQuiet(submission.submitStashDir);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes every handler above faults the returned task.
                machineState = -2;
                builder.SetException(ex);
                return;
            }
            machineState = -2;
            builder.SetResult();
        }

        /// <summary>
        /// Hands the boxed machine to the builder.
        /// </summary>
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }
}
}

}
