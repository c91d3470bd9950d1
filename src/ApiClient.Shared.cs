using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    /// <summary>
    /// What every route of ApiClient shares: the HTTP client, the serializer, the service
    /// addresses from the prompt bundle, and the small readers and writers of requests and
    /// answers.
    /// </summary>
    internal static partial class ApiClient
    {
        /// <summary>
        /// One client for every route. Image calls may take five minutes and more, so the limit is
        /// wide; routes that need a shorter one pass their own token.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly Random ExpressionRng = new Random();
        private const int ModelImageSubTaskTimeoutMinutes = 5;
        private const int BananaFastRetryThresholdMs = 30000;
        private const string GptImageModelDetail = "gpt-image-2";
        private const string GptImageModelMain = "gpt-image-2-main";

        /// <summary>Source size per ratio for the gpt-image route, which rescales it.</summary>
        private static readonly Dictionary<string, string> Sizes = new Dictionary<string, string>
        {
            { "1:1", "1024x1024" },
            { "2:3", "1024x1536" },
            { "3:4", "768x1024" }
        };

        private static readonly string[] InfantExpressionConcepts = { "安静好奇", "自然微笑", "专注张望" };
        private static readonly string[] ToddlerExpressionConcepts = { "天真微笑", "好奇探索", "开心放松" };
        private static readonly string[] ChildExpressionConcepts = { "自然开朗", "轻松微笑", "认真专注" };
        private static readonly string[] TeenExpressionConcepts = { "清爽自信", "轻松随和", "自然浅笑" };
        private static readonly string[] AdultFemaleExpressionConcepts = { "温柔浅笑", "自信从容", "放松自然", "安静优雅" };
        private static readonly string[] AdultMaleExpressionConcepts = { "沉稳自信", "轻松微笑", "干净利落", "自然放松" };

        private static string BananaBase { get { return BundleAddress("AI_BANANA_BASE_URL"); } }
        private static string GptImageUrl { get { return BundleAddress("AI_GPT_IMAGE_URL"); } }
        private static string TextApi2Url { get { return BundleAddress("AI_TEXT_API2_URL"); } }
        private static string PosePlanUrl { get { return BundleAddress("AI_POSE_PLAN_URL"); } }
        private static string SeedreamGenerationUrl { get { return BundleAddress("AI_SEEDREAM_URL"); } }
        private static string ProxyGenerateContentUrl { get { return BundleAddress("AI_PROXY_URL"); } }
        private static string VideoSubmitUrl { get { return BundleAddress("AI_VIDEO_SUBMIT_URL"); } }
        private static string VideoQueryBaseUrl { get { return BundleAddress("AI_VIDEO_QUERY_URL"); } }

        /// <summary>A missing key throws, as AccountClient.BaseUrl does.</summary>
        private static string BundleAddress(string key)
        {
            return PromptTemplateStore.GetRequired(key).Trim().TrimEnd('/');
        }

        /// <summary>
        /// Sends a request through the proxy, which vouches for the caller by the account token in
        /// the body, and returns the answer text. A non-success status throws with the body.
        /// </summary>
        private static async Task<string> ProxyGenerateContentAsync(Dictionary<string, object> request, TimeSpan timeout)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, ProxyGenerateContentUrl))
            {
                message.Content = new StringContent(Json.Serialize(request), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await Client.SendAsync(message, cts.Token);
                string raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new Exception("代理接口请求失败 HTTP " + (int)response.StatusCode + "：" + Shorten(raw));
                return raw;
            }
        }

        private static async Task<string> PostJsonAsync(string url, Dictionary<string, string> headers, Dictionary<string, object> body)
        {
            using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url))
            {
                foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>()) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                message.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await Client.SendAsync(message);
                string raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new Exception("接口请求失败 HTTP " + (int)response.StatusCode + "：" + Shorten(raw));
                return raw;
            }
        }

        private static TextApiPart TextPart(string text)
        {
            return new TextApiPart { Text = text };
        }

        private static TextApiPart ImagePart(string path)
        {
            return new TextApiPart { ImagePath = path };
        }

        private static Dictionary<string, object> TextGenerationConfig(double temperature, int topK, double topP, int maxOutputTokens)
        {
            return new Dictionary<string, object>
            {
                { "temperature", temperature },
                { "topK", topK },
                { "topP", topP },
                { "maxOutputTokens", maxOutputTokens }
            };
        }

        /// <summary>The answer text of candidates[0]; thought parts are the model's reasoning and are left out.</summary>
        private static string ExtractGeminiTextContent(string raw)
        {
            try
            {
                object parts = Field(Field(ToObjectList(Field(Json.DeserializeObject(raw), "candidates")).FirstOrDefault(), "content"), "parts");
                StringBuilder text = new StringBuilder();
                foreach (object part in ToObjectList(parts))
                {
                    if (!IsTruthy(Field(part, "thought"))) text.Append(Convert.ToString(Field(part, "text")));
                }
                return text.ToString();
            }
            catch { return ""; }
        }

        /// <summary>choices[0].message.content, given as a string or as a list of text items.</summary>
        private static string ExtractChatCompletionTextContent(string raw)
        {
            try
            {
                object content = Field(Field(ToObjectList(Field(Json.DeserializeObject(raw), "choices")).FirstOrDefault(), "message"), "content");
                if (content is string) return (string)content;
                return string.Concat(ToObjectList(content).Select(item => Convert.ToString(Field(item, "text"))));
            }
            catch { return ""; }
        }

        private static object Field(object node, string key)
        {
            Dictionary<string, object> dict = node as Dictionary<string, object>;
            object value;
            return dict != null && dict.TryGetValue(key, out value) ? value : null;
        }

        private static string BuildVideoScriptInstruction(string requirement, string previousScript, string improvement)
        {
            return PromptTemplateStore.Fill("VIDEO_SCRIPT_PROMPT", new Dictionary<string, string>
            {
                { "REQUIREMENT", requirement ?? string.Empty },
                { "PREVIOUS_SCRIPT", string.IsNullOrWhiteSpace(previousScript) ? "无" : previousScript },
                { "IMPROVEMENT", string.IsNullOrWhiteSpace(improvement) ? "无" : improvement }
            });
        }

        /// <summary>
        /// The model answers {"grid_prompt": ..., "shots": [{shot_index, prompt_zh, duration}, ...]}
        /// or the bare list. ScriptJson keeps the list, which the window reads shot by shot; text
        /// without one leaves it empty.
        /// </summary>
        private static VideoScriptResult ParseVideoScriptResult(string raw)
        {
            VideoScriptResult result = new VideoScriptResult { RawText = raw ?? string.Empty };
            try
            {
                object parsed = Json.DeserializeObject(ExtractJsonPayloadWithRootKey(raw, "shots"));
                object shots = parsed is object[] ? parsed : Field(parsed, "shots");
                if (ToObjectList(shots).Count > 0) result.ScriptJson = Json.Serialize(shots);
                result.GridPrompt = Convert.ToString(Field(parsed, "grid_prompt"));
            }
            catch { }
            return result;
        }

        /// <summary>The W:H part of a choice such as "9:16 竖屏"; 9:16 when there is none.</summary>
        private static string NormalizeSeedanceAspectRatio(string ratio)
        {
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(ratio ?? string.Empty, @"\d+:\d+");
            return match.Success ? match.Value : "9:16";
        }

        private static string ExtractFirstString(string raw, string[] keys)
        {
            foreach (string key in keys)
            {
                string value = ExtractJsonStringValue(raw, "\"" + key + "\"");
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        private static string ExtractFirstVideoUrl(string raw)
        {
            return ExtractFirstString(raw, new[] { "video_url", "videoUrl", "url" });
        }

        private static bool IsVideoTaskFailed(string raw)
        {
            string status = ExtractFirstString(raw, new[] { PrivateSecrets.ApiResponseFieldStatusCamelCase, PrivateSecrets.ApiResponseFieldStatusSnakeCase });
            return string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) || string.Equals(status, "canceled", StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractVideoTaskError(string raw)
        {
            return ExtractFirstString(raw, new[] { "error", "message" });
        }

        private static string Shorten(string text)
        {
            text = text ?? string.Empty;
            return text.Length <= 500 ? text : text.Substring(0, 500) + "...";
        }

        /// <summary>Keeps the first and last 1000 characters, so a base64 payload does not fill the log.</summary>
        private static string TruncateMiddleForLog(string text)
        {
            text = text ?? string.Empty;
            return text.Length <= 2000 ? text : text.Substring(0, 1000) + "...(" + (text.Length - 2000) + " 字符省略)..." + text.Substring(text.Length - 1000);
        }

        /// <summary>The prompt length in characters, for the request log.</summary>
        private static string CountSamples(string prompt)
        {
            return (prompt ?? string.Empty).Length.ToString();
        }

        /// <summary>
        /// Trims the path; the format itself is left to LoadNormalizedReferenceData, which
        /// re-encodes every reference as JPEG.
        /// </summary>
        private static string NormalizePromptReferenceExtension(string path)
        {
            return (path ?? string.Empty).Trim();
        }

        private static string JsonForLog(Dictionary<string, object> body)
        {
            return TruncateMiddleForLog(Json.Serialize(body));
        }

        /// <summary>The body of a JSON string without its quotes, for requests written by hand.</summary>
        private static string EscapeJson(string text)
        {
            string quoted = Json.Serialize(text ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>By extension; an unknown one is sent as binary.</summary>
        private static string GetMimeType(string path)
        {
            switch ((Path.GetExtension(path ?? string.Empty) ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Extension of the signed upload URL, matching the type the upload declares.</summary>
        private static string TextApi2ImageExtension(string path)
        {
            string mime = GetPoseMimeType(path);
            return mime == "image/jpeg" ? ".jpg" : mime == "image/webp" ? ".webp" : ".png";
        }

        private static bool LooksLikeHtml(string text)
        {
            string value = (text ?? string.Empty).TrimStart();
            return value.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase) || value.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>An absolute http or https address.</summary>
        internal static bool LooksLikeImageUrl(string text)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(text) && Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static string SafeFileLength(string path)
        {
            try { return new FileInfo(path).Length.ToString(); }
            catch { return "n/a"; }
        }
    }
}
