/*
 * Every method here ends in Log, which builds one timestamped line and appends it to a file named
 * by the local date, so a new file starts each day. The wrappers add a fixed title and cut long
 * bodies first, and AppLogger forwards to the same Log, so all entries share one daily file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Appends timestamped lines to logs/api-debug-yyyyMMdd.log under the config directory.
    /// Logging never throws.
    /// </summary>
    internal static class ApiDebugLogger
    {
        private static readonly object Gate = new object();

        public static void Log(string title, string message)
        {
            // Any failure, such as a denied folder or a full disk, is swallowed here, so that line
            // is lost without notice.
            try
            {
                // The lock keeps threads in this process from interleaving directory creation and
                // appends.
                lock (Gate)
                {
                    string dir = Path.Combine(ConfigStore.ConfigDir, "logs");
                    Directory.CreateDirectory(dir);
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + (title ?? "") + "] " + (message ?? "") + Environment.NewLine;
                    File.AppendAllText(Path.Combine(dir, "api-debug-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void LogImageRuntimeResource(string stage, string detail)
        {
            Log("图片运行资源", (stage ?? "") + "：" + (detail ?? ""));
        }

        public static void LogImageApiRawResponse(string route, string status, string body)
        {
            // A 10000-character body is logged as its first 4000 characters followed by "...".
            Log("图片接口原始响应", (route ?? "") + " status=" + (status ?? "") + " body=" + Shorten(body, 4000));
        }

        public static void LogVideoScriptRaw(string stage, string raw)
        {
            Log("视频脚本原文", (stage ?? "") + "：" + Shorten(raw, 8000));
        }

        /// <summary>Names each file with its size, or marks it missing.</summary>
        public static string DescribeFiles(List<string> paths)
        {
            if (paths == null || paths.Count == 0) return "无文件";
            List<string> parts = new List<string>();
            foreach (string path in paths)
            {
                // A blank or absent path is listed as itself with the missing marker; an existing
                // one shows its byte size, e.g. a.jpg(2048B).
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) parts.Add(Path.GetFileName(path) + "(" + new FileInfo(path).Length + "B)");
                else parts.Add((path ?? "") + "(不存在)");
            }
            return string.Join("，", parts.ToArray());
        }

        /// <summary>Lists the top-level field names of a JSON object response.</summary>
        public static string SummarizeResponseFields(string json)
        {
            try
            {
                Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json ?? "") as Dictionary<string, object>;
                // A JSON array, string, number or null parses but is not an object, so it gives
                // this marker rather than the parse-failure one.
                if (root == null) return "非JSON对象";
                return string.Join(",", new List<string>(root.Keys).ToArray());
            }
            catch
            {
                return "非JSON";
            }
        }

        private static string Shorten(string text, int max)
        {
            text = text ?? "";
            // The result can be up to max plus three characters, because "..." is added after the
            // cut.
            return text.Length <= max ? text : text.Substring(0, max) + "...";
        }
    }

    /// <summary>General application log, written into the same log folder as ApiDebugLogger.</summary>
    internal static class AppLogger
    {
        public static void Info(string area, string message)
        {
            ApiDebugLogger.Log(area, message);
        }

        public static void Error(string message, Exception ex)
        {
            // ex.ToString() carries the stack trace and inner exceptions; a null exception leaves
            // only the message and separator.
            ApiDebugLogger.Log("错误", (message ?? "") + "：" + (ex == null ? "" : ex.ToString()));
        }
    }
}
