/*
 * Runs the video flow against the services from StandIns.Shared: each paid test buys an API key
 * with PaidKeyAsync, which returns the session token first and the key second, writes small JPEG
 * shots to a temp folder of its own, and drives ApiClient through script, grid image, upload, task
 * submit, status polling and download. Task records go through VideoTaskRecordStore, whose file
 * the collection fixture puts back after the group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    [Collection("Program state")]
    public class VideoTests
    {
        private const string Version = AuthGate.AppVersion;
        private readonly StandInSet _set = StandIns.Shared;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aims-video-" + Guid.NewGuid().ToString("N"));

        private List<string> Shots(int count)
        {
            // Shots are 36x64 JPEGs named shot_01, shot_02 and so on, each with a different red
            // level (0, 40, 80...), so their bytes differ; red stays within 255 only up to seven
            // shots.
            return Enumerable.Range(0, count).Select(i => StandIns.SaveImage(Path.Combine(_dir, "shot_0" + (i + 1) + ".jpg"), 36, 64, g => g.Clear(Color.FromArgb(40 * i, 90, 160)))).ToList();
        }

        private static async Task<List<VideoTaskResult>> QueryUntilDoneAsync(string apiKey, string taskId)
        {
            var answers = new List<VideoTaskResult>();
            // The first pass always queries because the list is empty; polling stops after an
            // answer that has succeeded or failed, or after five answers, and every answer is kept
            // so the status sequence can be checked.
            for (int i = 0; i < 5 && (answers.Count == 0 || !(answers.Last().IsSucceeded || answers.Last().Failed)); i++)
                answers.Add(await ApiClient.QueryVideoTaskAsync(apiKey, taskId));
            return answers;
        }

        [Fact]
        public async Task AScriptFromTwoImagesHasOnePromptPerShot()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.aW(), 50, "video", 22.5);

            VideoScriptResult script = await ApiClient.GenerateVideoScriptAsync(auth[1], auth[0], Version, Shots(2), "白色连衣裙 海边");

            var shots = ((object[])new JavaScriptSerializer().DeserializeObject(script.ScriptJson)).Cast<Dictionary<string, object>>().ToList();
            // Two input images still give six shots, numbered 1 to 6, each carrying the
            // description in its prompt_zh field.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, shots.Select(s => (int)s["shot_index"]).ToArray());
            Assert.All(shots, s => Assert.Contains("白色连衣裙 海边", (string)s["prompt_zh"]));
            Assert.Contains("白色连衣裙 海边", script.GridPrompt);
        }

        [Fact]
        public async Task AGridImageIsSaved()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.aW(), 50, "video", 22.5);
            string output = Path.Combine(_dir, "grid", "拼图.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(output));

            string path = await ApiClient.GenerateBananaAndDownloadAsync(auth[1], Shots(2), "3x2 storyboard\n[{\"shot_index\":1}]", "9:16", Path.GetDirectoryName(output), output);

            Assert.Equal(output, path);
            using (Bitmap bitmap = new Bitmap(path))
            {
                Assert.Equal(ImageFormat.Jpeg, bitmap.RawFormat);
                // Holds the frame to 9:16 within about a pixel: 576x1024 gives 9216 - 9216 = 0,
                // and one more pixel of width adds 16.
                Assert.InRange(bitmap.Width * 16 - bitmap.Height * 9, -16, 16);
            }
        }

        [Fact]
        public async Task ASubmittedTaskIsQueriedUntilItSucceedsAndItsVideoIsDownloaded()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.aW(), 50, "video", 22.5);
            List<string> shots = Shots(6);
            List<string> urls = await ApiClient.UploadImagesToAccountUrlsAsync(auth[0], "", shots, Version, CancellationToken.None);
            using (var web = new WebClient())
                for (int i = 0; i < shots.Count; i++) Assert.Equal(File.ReadAllBytes(shots[i]), web.DownloadData(urls[i]));

            VideoTaskResult submitted = await ApiClient.SubmitVideoTaskAsync(auth[1], urls, "[{\"shot_index\":1,\"prompt_zh\":\"转身\"}]", "9:16 竖屏", "720P");
            List<VideoTaskResult> answers = await QueryUntilDoneAsync(auth[1], submitted.TaskId);
            string video = await ApiClient.DownloadFileAsync(answers.Last().VideoUrl, Path.Combine(_dir, "视频"), "模型视频_" + submitted.TaskId + ".mp4");

            // Three polls are expected: queued, running, then succeeded; the video file records
            // the ratio without the words after 9:16, the quality and the image count.
            Assert.Equal(new[] { "queued", "running", "succeeded" }, answers.Select(a => a.Status).ToArray());
            Assert.Equal(Path.Combine(_dir, "视频", "模型视频_" + submitted.TaskId + ".mp4"), video);
            string content = File.ReadAllText(video);
            Assert.Contains("ratio=9:16;", content);
            Assert.Contains("quality=720P;", content);
            Assert.Contains("images=6;", content);
        }

        [Fact]
        public void TaskRecordsAreSavedListedAndUpdated()
        {
            string first = "视频-" + Guid.NewGuid().ToString("N"), second = "视频-" + Guid.NewGuid().ToString("N");
            VideoTaskRecordStore.Save(new VideoTaskRecord { LocalTaskId = first, RemoteTaskId = "vt_1", Folder = _dir, BillingChargeId = "c1", BillingAmount = 22.5 });
            VideoTaskRecordStore.Save(new VideoTaskRecord { LocalTaskId = second, RemoteTaskId = "vt_2", Folder = _dir });

            // Records are matched on LocalTaskId, so saving the loaded record again updates it
            // instead of adding a second; Single would throw on a duplicate.
            VideoTaskRecord record = VideoTaskRecordStore.LoadPending().Single(r => r.LocalTaskId == first);
            record.Delivered = true;
            record.VideoPath = Path.Combine(_dir, "v.mp4");
            VideoTaskRecordStore.Save(record);

            // The store may hold records from other tests, so only the two ids made here are
            // compared; once Delivered is set, the first drops out of the pending list.
            Assert.Equal(new[] { second }, VideoTaskRecordStore.LoadPending().Select(r => r.LocalTaskId).Where(id => id == first || id == second).ToArray());
            VideoTaskRecord saved = VideoTaskRecordStore.LoadAll().Single(r => r.LocalTaskId == first);
            Assert.Equal("vt_1", saved.RemoteTaskId);
            Assert.Equal(22.5, saved.BillingAmount);
            Assert.Equal(Path.Combine(_dir, "v.mp4"), saved.VideoPath);
        }

        [Fact]
        public async Task AFailedTaskIsReportedAsFailed()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.aW(), 50, "video", 22.5);
            // The only reference URL points at a file the account service does not have, so the
            // task must end failed with a message naming image 1.
            var missing = new List<string> { _set.Account.BaseUrl + "/files/none.jpg" };

            VideoTaskResult submitted = await ApiClient.SubmitVideoTaskAsync(auth[1], missing, "转身", "9:16", "1080P");
            VideoTaskResult last = (await QueryUntilDoneAsync(auth[1], submitted.TaskId)).Last();
            // A task id the server never issued comes back as a failed result rather than a thrown
            // error.
            VideoTaskResult unknown = await ApiClient.QueryVideoTaskAsync(auth[1], "vt_unknown");

            Assert.True(last.IsFailed);
            Assert.StartsWith("reference image 1 could not be fetched", last.ErrorMessage);
            Assert.True(unknown.IsFailed);
            Assert.False(unknown.IsSucceeded);
        }
    }
}
