// Stands in for the video service that ApiClient.SubmitVideoTaskAsync and QueryVideoTaskAsync
// call. A submitted task is queued, then running, then done over successive queries; done means
// its reference images could be fetched, and then it answers the URL of a small video file it
// serves, or else it has failed. Keys the account stand-in did not issue get 401 and an unknown
// task 404, which the client reads as a failed task. The wire names are the values of the
// program's PrivateSecrets table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AIModelStudioWpf.StandIns
{
    /// <summary>
    /// POST /v1/video/submit and GET /v1/video/queryVideoQueryIDQueryParameter&lt;id&gt; (key after the
    /// auth scheme); GET /videos/&lt;id&gt;.mp4 serves the finished videos.
    /// </summary>
    public sealed class VideoService : StandInServer
    {
        private const string QueryPath = "/v1/video/queryVideoQueryIDQueryParameter";

        private sealed class VideoTask
        {
            public string Model, Prompt, Ratio, Quality, Duration, Error = "", VideoUrl = "";
            public List<string> References;
            public int Queries;
        }

        private readonly AccountService _accounts;
        private readonly ConcurrentDictionary<string, VideoTask> _tasks = new ConcurrentDictionary<string, VideoTask>();

        public VideoService(AccountService accounts)
        {
            _accounts = accounts;
        }

        protected override void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            if (path != "/v1/video/submit" && !path.StartsWith(QueryPath))
                WriteJson(context, 404, new { error = "not found: " + path });
            else if (!Allowed(context, _accounts.IsIssuedKey(AuthorizationKey(request))))
                return;
            else if (path == "/v1/video/submit")
                Submit(context, ReadJson(context));
            else
                Query(context, Uri.UnescapeDataString(path.Substring(QueryPath.Length)));
        }

        /// <summary>A task needs a prompt, at least one reference image and a W:H ratio.</summary>
        private void Submit(HttpListenerContext context, Dictionary<string, object> body)
        {
            var task = new VideoTask
            {
                Model = Str(body, "model"), Prompt = Str(body, "VideoRequestParamPrompt"), Ratio = Str(body, "VideoRequestParamRatio"),
                Quality = Str(body, "VideoRequestParamLength"), Duration = Str(body, "duration"),
                References = ((Field(body, "VideoRequestParamReferenceImageURLs") as object[]) ?? new object[0]).Select(Convert.ToString).ToList()
            };
            string problem = task.Prompt.Trim().Length == 0 ? "prompt is empty" : task.References.Count == 0 ? "no reference images"
                : !Regex.IsMatch(task.Ratio, @"^\d+:\d+$") ? "invalid ratio: " + task.Ratio : "";
            if (problem.Length > 0)
            {
                WriteJson(context, 400, new { error = new { message = problem } });
                return;
            }
            string id = "vt_" + Guid.NewGuid().ToString("N");
            _tasks[id] = task;
            WriteJson(context, 200, new Dictionary<string, object> { { "ApiResponseFieldTaskIDSnakeCase", id } });
        }

        private void Query(HttpListenerContext context, string id)
        {
            VideoTask task;
            if (!_tasks.TryGetValue(id, out task))
            {
                WriteJson(context, 404, new { error = new { message = "task not found: " + id } });
                return;
            }
            var answer = new Dictionary<string, object> { { "ApiResponseFieldTaskIDSnakeCase", id } };
            lock (task)
            {
                task.Queries++;
                if (task.Queries == 3) Finish(id, task);
                answer["ApiResponseFieldStatusCamelCase"] = task.Queries == 1 ? "queued" : task.Queries == 2 ? "running" : task.Error.Length > 0 ? "failed" : "succeeded";
                if (task.VideoUrl.Length > 0) answer["video_url"] = task.VideoUrl;
                if (task.Error.Length > 0) answer["error"] = new Dictionary<string, object> { { "message", task.Error } };
            }
            WriteJson(context, 200, answer);
        }

        /// <summary>
        /// Fetches each reference image (only from 127.0.0.1) and makes the video: an MP4 file type
        /// box and a free box that names what was asked for.
        /// </summary>
        private void Finish(string id, VideoTask task)
        {
            for (int i = 0; i < task.References.Count; i++)
            {
                try
                {
                    if (!task.References[i].StartsWith("http://127.0.0.1")) throw new Exception("not a local address");
                    using (var web = new WebClient()) web.DownloadData(task.References[i]);
                }
                catch (Exception ex)
                {
                    task.Error = "reference image " + (i + 1) + " could not be fetched: " + ex.Message;
                    return;
                }
            }
            byte[] text = Encoding.UTF8.GetBytes("model=" + task.Model + "; ratio=" + task.Ratio + "; quality=" + task.Quality + "; duration=" + task.Duration
                + "; images=" + task.References.Count + "; prompt=" + task.Prompt);
            using (var output = new MemoryStream())
            {
                Box(output, "ftyp", Encoding.ASCII.GetBytes("isom\0\0\u0002\0isomiso2mp41"));
                Box(output, "free", text);
                task.VideoUrl = Serve("/videos/" + id + ".mp4", "video/mp4", output.ToArray());
            }
        }

        private static void Box(Stream output, string type, byte[] content)
        {
            int size = content.Length + 8;
            output.Write(new[] { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size }, 0, 4);
            output.Write(Encoding.ASCII.GetBytes(type), 0, 4);
            output.Write(content, 0, content.Length);
        }
    }
}
