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
private sealed partial class wq
{
    internal partial struct wt : IAsyncStateMachine
    {
        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                try
                {
                    wr state;
                    TaskAwaiter<AccountUsageResult> awaiter;
                    // Any state other than 0 is a fresh entry. State 0 means resuming after the
                    // usage query was suspended, so the saved state object and awaiter are
                    // restored instead of querying again.
                    if (ama != 0)
                    {
                        amd = new wr();
                        amd.alw = amc;
                        state = amd;
                        awaiter = AccountClient.QueryUsageAsync(amc.token, amc.balanceType, vg.abn.Rw()).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // The state object and awaiter are stored in fields before suspending,
                            // because this struct's locals do not survive the return below.
                            // MoveNext runs again when the query completes.
                            amf = state;
                            ama = 0;
                            ame = awaiter;
                            amb.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Both fields are cleared once restored so that the finished awaiter and
                        // state object are not held after resuming. Setting -1 marks the machine
                        // as running.
                        state = (wr)amf;
                        amf = null;
                        awaiter = ame;
                        ame = default(TaskAwaiter<AccountUsageResult>);
                        ama = -1;
                    }
                    // The result must be stored on the state object before alx is queued, because
                    // alx runs later on the UI thread and reads it from there.
                    state.result = awaiter.GetResult();
                    amc.alu.Dispatcher.BeginInvoke(new Action(amd.alx));
                }
                catch (Exception ex)
                {
                    ws failure = new ws();
                    failure.aly = amc;
                    failure.ex = ex;
                    amc.alu.Dispatcher.BeginInvoke(new Action(failure.alz));
                }
            }
            catch (Exception ex)
            {
                // -2 marks the machine finished on both the faulted path and the normal path.
                ama = -2;
                amb.SetException(ex);
                return;
            }
            ama = -2;
            amb.SetResult();
        }
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            amb.SetStateMachine(stateMachine);
        }
    }
}

private sealed partial class wq
{
    public string keyLabel;

    public string token;

    public string balanceType;

    public MainWindow alu;

    internal sealed class wr
    {
        public wq alw;
        public AccountUsageResult result;
        /// <summary>
        /// Runs on the UI thread once the query has answered. The loading flag is cleared only
        /// after the result is shown, so a new refresh cannot start before it.
        /// </summary>
        public void alx()
        {
            alw.alu.ApplyAccountUsageResult(alw.keyLabel, result);
            alw.alu._usageLoading = false;
        }
    }

    internal sealed class ws
    {
        public wq aly;
        public Exception ex;
        /// <summary>
        /// A failed query shows the local billing records instead, as RefreshUsageAsync does.
        /// </summary>
        public void alz()
        {
            aly.alu.ApplyBillingUsageResult(aly.keyLabel);
            aly.alu._usageLoading = false;
        }
    }

    internal partial struct wt
    {
        public int ama;

        public AsyncTaskMethodBuilder amb;

        public wq amc;

        private wr amd;

        private TaskAwaiter<AccountUsageResult> ame;

        private object amf;
    }
}

private sealed class DraftCardRemoval
{
    public StackPanel list;

    public DraftCard card;

    public MainWindow owner;

    public DraftCardRemoval()
    {
    }

    /// <summary>
    /// The operation state is saved even when no list is set and nothing is removed.
    /// </summary>
    public void RemoveCard()
    {
        if (list != null) list.Children.Remove(card);
        owner.SaveOperationStateSafe();
    }
}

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

private sealed class ClickGuardResetFirst
{
    public DispatcherTimer guardTimer;

    public MainWindow owner;

    public ClickGuardResetFirst()
    {
    }

    /// <summary>
    /// The timer is stopped first so that this tick runs only once. Clearing the guard lets start
    /// clicks through again.
    /// </summary>
    public void OnGuardTimerTick(object sender, EventArgs e)
    {
        guardTimer.Stop();
        owner._startGenerationClickGuard = false;
    }
}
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

    public async Task RunAsync()
    {
        // Every BeginApiCalls(1) is paired with the EndApiCall in finally, so the in-flight count
        // drops on success and on failure.
        owner.BeginApiCalls(1);
        // This stays null if ChargeForFeatureAsync itself throws, and the catch passes that null
        // to RefundChargeQuiet.
        AccountChargeResult charge = null;
        try
        {
            charge = await owner.ChargeForFeatureAsync(vg.abn.aW(), vg.abn.EZ(), vg.abn.uX(), 0.2, vg.abn.ux(), 1);
            VideoScriptResult result = await ApiClient.GenerateVideoScriptAsync(charge.ApiKey, config.AuthToken, vg.abn.Rw(), imagePaths, requirement, previousScriptForRevision, improvement);
            // Window fields and controls are changed only inside Dispatcher.BeginInvoke, so these
            // updates run on the UI thread.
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
            // The charge is refunded before the failure is shown. The exception message is both
            // passed to the refund and appended to the status text.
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
            // A blank stored grid prompt falls back to a fixed default. The improvement is
            // appended after a separator only when it is not blank.
            string prompt = string.IsNullOrWhiteSpace(owner._videoGridPrompt) ? vg.abn.VA() : owner._videoGridPrompt;
            if (!string.IsNullOrWhiteSpace(improvement)) prompt = prompt + vg.abn.Va() + improvement;
            string path = await ApiClient.GenerateBananaAndDownloadAsync(charge.ApiKey, imagePaths, prompt + "\n" + script, ratio, Path.GetDirectoryName(output), output);
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                owner._videoGridPath = path;
                // The grid path and the script version it was built from are stored together, so
                // they always describe the same grid.
                owner._videoGridScriptVersionId = scriptVersionId;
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

private sealed partial class xl
{
    public AccountChargeResult videoCharge;
    public string taskId;
    public string folder;
    public string savedGridPath;
    public VideoSubmitStash submitStash;
    public string submitStashDir;
    public TaskProgressCard card;
    public MainWindow aoc;

    [DebuggerStepThrough]
    [AsyncStateMachine(typeof(xp))]
    public Task aod()
    {
        // The state machine starts at -1, meaning not yet run, and the caller receives the
        // builder's task.
        xp a = default(xp);
        a.aor = this;
        a.aoq = AsyncTaskMethodBuilder.Create();
        a.aop = -1;
        AsyncTaskMethodBuilder b = a.aoq;
        b.Start(ref a);
        return a.aoq.Task;
    }

    internal sealed class xm
    {
        public xl aoe;
        /// <summary>
        /// This records how far submission got. The failure handler uses it to decide which rows to
        /// mark failed.
        /// </summary>
        public int videoStage;
        public void aof()
        {
            aoe.card.UpdateRow(1, vg.abn.Fq(), vg.abn.VB(), vg.abn.a());
        }
        /// <summary>
        /// Row 1 is marked done and shows the saved grid path, and row 2 starts. aoh advances the
        /// same way from row 2 to row 3.
        /// </summary>
        public void aog()
        {
            aoe.card.UpdateRow(1, vg.abn.hL(), vg.abn.a(), aoe.savedGridPath);
            aoe.card.UpdateRow(2, vg.abn.Fq(), vg.abn.a(), vg.abn.a());
            aoe.aoc.SetVideoStatus(vg.abn.Vb());
        }
        public void aoh()
        {
            aoe.card.UpdateRow(2, vg.abn.hL(), vg.abn.a(), vg.abn.a());
            aoe.card.UpdateRow(3, vg.abn.Fq(), vg.abn.a(), vg.abn.a());
            aoe.aoc.SetVideoStatus(vg.abn.VC());
        }
    }
    internal sealed class xn {
        public xm aoi; public xl aoj; public Exception submissionError; public bool refundSucceeded;
        /// <summary>
        /// Stage 1 or lower fails rows 1 through 4, stage 2 fails rows 2 through 4, and stage 3
        /// fails rows 3 and 4. Rows before the failing stage keep their state. For any higher stage
        /// only the status, billing and saved state change. The refund note is appended only when
        /// refundSucceeded is true.
        /// </summary>
        public void aok() { if (aoi.videoStage <= 1) { aoj.card.UpdateRow(1, vg.abn.gC(), submissionError.Message, vg.abn.a()); aoj.card.UpdateRow(2, vg.abn.gC(), vg.abn.Vc(), vg.abn.a()); aoj.card.UpdateRow(3, vg.abn.gC(), vg.abn.VD(), vg.abn.a()); aoj.card.UpdateRow(4, vg.abn.gC(), vg.abn.VD(), vg.abn.a()); } else if (aoi.videoStage == 2) { aoj.card.UpdateRow(2, vg.abn.gC(), submissionError.Message, vg.abn.a()); aoj.card.UpdateRow(3, vg.abn.gC(), vg.abn.Vd(), vg.abn.a()); aoj.card.UpdateRow(4, vg.abn.gC(), vg.abn.VD(), vg.abn.a()); } else if (aoi.videoStage == 3) { aoj.card.UpdateRow(3, vg.abn.gC(), submissionError.Message, vg.abn.a()); aoj.card.UpdateRow(4, vg.abn.gC(), vg.abn.VE(), vg.abn.a()); } aoj.aoc.SetVideoStatus(vg.abn.Ve() + submissionError.Message + (refundSucceeded ? vg.abn.rQ() : vg.abn.a())); aoj.aoc.ApplyBillingUsageResult(vg.abn.dr()); aoj.aoc.SaveOperationStateSafe(); }
    }
    internal sealed class xo {
        public xn aol; public xm aom; public xl aon; public VideoTaskResult result;
        /// <summary>
        /// The record starts as not delivered and stamps local time. With no video charge, the
        /// charge id is left empty and the amount is 0.
        /// </summary>
        public void aoo() { if (aon.aoc._videoTaskIdBox != null) aon.aoc._videoTaskIdBox.Text = result.TaskId; aon.card.UpdateRow(3, vg.abn.hL(), vg.abn.a(), vg.abn.a()); aon.card.UpdateRow(4, vg.abn.Gz(), vg.abn.VF(), vg.abn.a()); VideoTaskRecordStore.Save(new VideoTaskRecord{ LocalTaskId = aon.taskId, RemoteTaskId = result.TaskId, Folder = aon.folder, Resolution = aon.submitStash.Resolution, SubmittedAt = DateTime.Now, Delivered = false, BillingChargeId = aon.videoCharge == null ? vg.abn.a() : aon.videoCharge.ChargeId, BillingAmount = aon.videoCharge == null ? 0d : aon.videoCharge.Amount }); aon.aoc.SetVideoStatus(vg.abn.Vf()); aon.aoc.SaveOperationStateSafe(); }
    }
    [StructLayout(LayoutKind.Auto)]
    internal partial struct xp : IAsyncStateMachine
    {
        public int aop;

        public AsyncTaskMethodBuilder aoq;

        public xl aor;

        public string aos;

        public List<string> aot;

        public List<string> aou;
        public xo aov;
        public xn aow;
        public Action aox;
        public Action aoy;
        public Action aoz;
        public xm apa;

        private TaskAwaiter<List<string>> apb;

        private object apc;

        private TaskAwaiter<VideoTaskResult> apd;

        private TaskAwaiter ape;

        /// <summary>
        /// State -1 is the first entry, 0 resumes after the upload, 1 after the submit and 2 after
        /// the refund. The stage closure and the failure closure are made on the first entry only,
        /// and every finally body runs only when the machine is not suspending (state below 0).
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            int num = aop;
            try
            {
                if (num < 0 || num > 2)
                {
                    apa = new xm();
                    apa.aoe = aor;
                    aow = new xn();
                    aow.aoi = apa;
                    aow.aoj = aor;
                    aor.aoc.BeginApiCalls(1);
                    apa.videoStage = 1;
                }
                try
                {
                    if (num != 2)
                    {
                        try
                        {
                            TaskAwaiter<VideoTaskResult> submitAwaiter;
                            if (num != 1)
                            {
                                TaskAwaiter<List<string>> uploadAwaiter;
                                if (num != 0) aos = CreateVideoTempDir("视频上传");
                                try
                                {
                                    if (num != 0)
                                    {
                                        aox = new Action(apa.aof);
                                        aor.aoc.Dispatcher.BeginInvoke(aox);
                                        // A complete shot set is copied for upload; otherwise the saved
                                        // grid is split into six. Any other count ends the submission.
                                        aot = HasCompleteVideoShotSet(aor.submitStash.ShotPaths, 6) ? CopyVideoShotsForUpload(aor.submitStash.ShotPaths, aos, 6) : aor.aoc.SplitVideoGrid(aor.submitStash.GridPath, aos, 6);
                                        if (aot == null || aot.Count != 6) throw new Exception("未能获取完整的 6 张视频图片");
                                        apa.videoStage = 2;
                                        aoy = new Action(apa.aog);
                                        aor.aoc.Dispatcher.BeginInvoke(aoy);
                                        uploadAwaiter = ApiClient.UploadImagesToAccountUrlsAsync(aor.aoc._config.AuthToken, aor.taskId, aot, vg.abn.Rw(), System.Threading.CancellationToken.None).GetAwaiter();
                                        if (!uploadAwaiter.IsCompleted)
                                        {
                                            aop = num = 0;
                                            apb = uploadAwaiter;
                                            aoq.AwaitUnsafeOnCompleted(ref uploadAwaiter, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        uploadAwaiter = apb;
                                        apb = default(TaskAwaiter<List<string>>);
                                        aop = num = -1;
                                    }
                                    aou = uploadAwaiter.GetResult();
                                }
                                finally
                                {
                                    // The upload folder is removed whether preparing or uploading
                                    // threw, but not while the machine waits for the upload.
                                    if (num < 0) CleanupDirectoryQuiet(aos);
                                }
                                apa.videoStage = 3;
                                aoz = new Action(apa.aoh);
                                aor.aoc.Dispatcher.BeginInvoke(aoz);
                                submitAwaiter = ApiClient.SubmitVideoTaskAsync(aor.videoCharge.ApiKey, aou, aor.submitStash.Script, aor.submitStash.Ratio, aor.submitStash.Resolution).GetAwaiter();
                                if (!submitAwaiter.IsCompleted)
                                {
                                    aop = num = 1;
                                    apd = submitAwaiter;
                                    aoq.AwaitUnsafeOnCompleted(ref submitAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                submitAwaiter = apd;
                                apd = default(TaskAwaiter<VideoTaskResult>);
                                aop = num = -1;
                            }
                            aov = new xo();
                            aov.aol = aow;
                            aov.aom = apa;
                            aov.aon = aor;
                            aov.result = submitAwaiter.GetResult();
                            // Without the service's task id the task could never be queried, so it
                            // fails and is refunded.
                            if (string.IsNullOrWhiteSpace(aov.result.TaskId)) throw new Exception("未能获取千问任务ID，视频任务未进入查询队列");
                            aor.aoc.Dispatcher.BeginInvoke(new Action(aov.aoo));
                        }
                        catch (Exception ex)
                        {
                            apc = ex;
                            aow.submissionError = ex;
                        }
                    }
                    if (num == 2 || aow.submissionError != null)
                    {
                        try
                        {
                            TaskAwaiter refundAwaiter;
                            if (num != 2)
                            {
                                aow.refundSucceeded = false;
                                refundAwaiter = aor.aoc.RefundChargeAsync(aor.videoCharge, "生成图片", aow.submissionError.Message).GetAwaiter();
                                if (!refundAwaiter.IsCompleted)
                                {
                                    aop = num = 2;
                                    ape = refundAwaiter;
                                    aoq.AwaitUnsafeOnCompleted(ref refundAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                refundAwaiter = ape;
                                ape = default(TaskAwaiter);
                                aop = num = -1;
                            }
                            refundAwaiter.GetResult();
                            aow.refundSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            // A refund error is only logged; the failure is still shown.
                            ApiDebugLogger.Log("退款失败-视频提交", "任务ID=" + aor.taskId + " 错误=" + ex);
                        }
                        aor.aoc.Dispatcher.BeginInvoke(new Action(aow.aok));
                    }
                }
                finally
                {
                    if (num < 0)
                    {
                        aor.aoc.EndApiCall();
                        CleanupDirectoryQuiet(aor.submitStashDir);
                    }
                }
            }
            catch (Exception ex)
            {
                aop = -2;
                aoq.SetException(ex);
                return;
            }
            aop = -2;
            aoq.SetResult();
        }

        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            aoq.SetStateMachine(stateMachine);
        }
    }
}
}

}
