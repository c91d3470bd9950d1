using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    /// <summary>
    /// One submitted video task: the submit saves it once the service has given its task id, and
    /// the query reads it back until the video is delivered into Folder.
    /// </summary>
    internal sealed class VideoTaskRecord
    {
        public string LocalTaskId;
        public string RemoteTaskId;
        public string Folder;
        public string Resolution;
        public DateTime SubmittedAt;
        public bool Delivered;
        public DateTime DeliveredAt;
        public string BillingChargeId;
        public double BillingAmount;
        public string VideoUrl;
        public string VideoPath;
    }

    /// <summary>
    /// Keeps the video tasks in video-tasks.json under the config directory, one entry per local
    /// task id. A missing or unreadable file reads as no tasks.
    /// </summary>
    internal static class VideoTaskRecordStore
    {
        private static readonly string StorePath = Path.Combine(ConfigStore.ConfigDir, "video-tasks.json");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly object SaveLock = new object();

        public static List<VideoTaskRecord> LoadAll()
        {
            try
            {
                if (File.Exists(StorePath))
                    return Json.Deserialize<List<VideoTaskRecord>>(File.ReadAllText(StorePath, Encoding.UTF8)) ?? new List<VideoTaskRecord>();
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("视频任务读取失败", ex.Message);
            }
            return new List<VideoTaskRecord>();
        }

        /// <summary>The tasks whose video has not been delivered yet.</summary>
        public static List<VideoTaskRecord> LoadPending()
        {
            return LoadAll().Where(record => record != null && !record.Delivered).ToList();
        }

        /// <summary>Replaces the entry with the same local task id, or adds one.</summary>
        public static void Save(VideoTaskRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.LocalTaskId)) return;
            lock (SaveLock)
            {
                List<VideoTaskRecord> records = LoadAll();
                records.RemoveAll(item => item == null || item.LocalTaskId == record.LocalTaskId);
                records.Add(record);
                Directory.CreateDirectory(ConfigStore.ConfigDir);
                File.WriteAllText(StorePath + ".tmp", Json.Serialize(records), Encoding.UTF8);
                if (File.Exists(StorePath)) File.Delete(StorePath);
                File.Move(StorePath + ".tmp", StorePath);
            }
        }
    }

    /// <summary>
    /// The task engine's per-shot video path (RunIndices), on the ApiClient video routes.
    /// </summary>
    internal sealed class SeedanceVideoService
    {
        private readonly AppConfig _config;

        public SeedanceVideoService(AppConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Without a task id, the images are uploaded and the prompt is submitted, and onSubmitted
        /// gets the new id. The task is then queried every ten seconds until its video is saved to
        /// target; a failed task throws with the service's message.
        /// </summary>
        public async Task<string> GenerateAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string taskId, string target, Action<string> onSubmitted)
        {
            if (string.IsNullOrWhiteSpace(taskId))
            {
                List<string> urls = await ApiClient.UploadImagesToAccountUrlsAsync(_config.AuthToken, "", imagePaths, vg.abn.Rw(), CancellationToken.None);
                taskId = (await ApiClient.SubmitVideoTaskAsync(apiKey, urls, prompt, ratio, "")).TaskId;
                if (string.IsNullOrWhiteSpace(taskId)) throw new Exception("未能获取千问任务ID，视频任务未进入查询队列");
                onSubmitted(taskId);
            }
            while (true)
            {
                VideoTaskResult result = await ApiClient.QueryVideoTaskAsync(apiKey, taskId);
                if (result.Failed) throw new Exception(result.ErrorMessage);
                if (!string.IsNullOrWhiteSpace(result.VideoUrl)) return await ApiClient.DownloadFileAsync(result.VideoUrl, Path.GetDirectoryName(target), Path.GetFileName(target));
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
    }

    /// <summary>
    /// What a video submission sends, written to submission.json before the shots are uploaded,
    /// so that an interrupted submission can be told apart and cleaned up.
    /// </summary>
    internal sealed class VideoSubmitStash
    {
        public string TaskId;
        public string Folder;
        public string GridPath;
        public string Ratio;
        public string Resolution;
        public string Mode;
        public string Script;
        public List<string> ShotPaths;
    }

    /// <summary>
    /// The fixed names of the video charge and the query statuses. Each holds its own name, except
    /// the charge's balance type, which CurrentBalance compares with "video", and the statuses,
    /// which TaskProgressCard compares with its own texts (GUIDE.md, hidden strings).
    /// </summary>
    internal static class FixedPricingModel
    {
        public const string FeatureVideoGenerate = "video";
        public const string TypeVideoGenerate = "TypeVideoGenerate";
        public const string MsgChargeFailedPrefix = "MsgChargeFailedPrefix";
        public const string MsgChargeFailedTitle = "MsgChargeFailedTitle";
        public const string ButtonQueryVideoRefresh = "ButtonQueryVideoRefresh";
        public const string QueryStatusQueued = "提交成功...";
        public const string QueryStatusGenerating = "生成中...";
        public const string QueryStatusSucceeded = "生成成功";
        public const string QueryStatusFailed = "生成失败";
        public const string ValueBackendNotConfirmed = "ValueBackendNotConfirmed";
        public const string ValueNotAvailable = "ValueNotAvailable";
        public const string ValueTaskCanceled = "ValueTaskCanceled";
    }
}
