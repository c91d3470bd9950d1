/*
 * Sends a prompt made of text and image parts to one of two text-model HTTP routes and turns the
 * reply into a caller-chosen type through a parser delegate. RunTextApisWithFallbackAsync first
 * asks AccountClient for a forced model; if that maps to a route, only that route is tried and a
 * failure is rethrown with the model name. Otherwise it tries the primary route named by
 * TextApiRouteState and then the other one, logging each outcome through Report and collecting
 * error messages. SendTextApi1Async posts images inline as base64 in a generateContent body, while
 * SendTextApi2Async uploads images first and posts their URLs in a chat-style body. Both throw on
 * a non-success HTTP status or when no text can be extracted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal static partial class ApiClient
    {
        /// <summary>
        /// The parser runs inside each try block, so a reply that fails to parse counts as a route
        /// failure, just like an HTTP error, and lets the second route be tried.
        /// </summary>
        private static async Task<T> RunTextApisWithFallbackAsync<T>(
            string apiKey,
            string authToken,
            string appVersion,
            List<TextApiPart> parts,
            Dictionary<string, object> generationConfig,
            string logPrefix,
            string taskId,
            CancellationToken cancellationToken,
            Func<TextApiCallResult, T> parser)
        {
            // Used only in error and log text; the timeout itself is whatever cancels
            // cancellationToken.
            int subtaskTimeoutMinutes = ModelImageSubTaskTimeoutMinutes;
            string forcedModel = await AccountClient.GetForcedPromptModelAsync();
            // An empty or whitespace route name means no forced model, and control falls through
            // to the two-route loop.
            string forcedApiName = TextApiRouteState.ModelToApiName(forcedModel);
            if (!string.IsNullOrWhiteSpace(forcedApiName))
            {
                Stopwatch forcedTimer = Stopwatch.StartNew();
                // For TextApi1 the forced model string is normalized and sent as the model; for
                // TextApi2 the name is only for logs and errors, since SendTextApi2Async always
                // sends Api2Model.
                string forcedActualModel = forcedApiName == "TextApi1"
                    ? TextApiRouteState.NormalizeTextApi1Model(forcedModel)
                    : TextApiRouteState.ApiNameToModel(forcedApiName);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ApiDebugLogger.Log(
                        logPrefix + " 强制模型路线开始",
                        "路线=" + forcedApiName + " 实际模型=" + forcedActualModel);

                    // Any forced route name other than "TextApi2" is sent to TextApi1.
                    TextApiCallResult forcedResult = forcedApiName == "TextApi2"
                        ? await SendTextApi2Async(apiKey, authToken, appVersion, parts, logPrefix, taskId, cancellationToken)
                        : await SendTextApi1Async(apiKey, parts, generationConfig, logPrefix, cancellationToken, forcedActualModel);

                    T forcedParsed = parser(forcedResult);
                    forcedTimer.Stop();
                    ApiDebugLogger.Log(
                        logPrefix + " 强制模型路线成功",
                        "路线=" + forcedApiName + " 实际模型=" + forcedActualModel + " 耗时ms=" + forcedTimer.ElapsedMilliseconds);
                    return forcedParsed;
                }
                catch (Exception forcedEx)
                {
                    forcedTimer.Stop();
                    // After cancellation of an image subtask the exception text would only
                    // describe the cancellation, so the configured timeout in minutes is reported
                    // instead; the original exception stays attached as the inner exception.
                    string forcedError = cancellationToken.IsCancellationRequested && logPrefix == "图片子任务"
                        ? "子任务超时 " + subtaskTimeoutMinutes + " 分钟"
                        : forcedEx.Message;
                    ApiDebugLogger.Log(
                        logPrefix + " 强制模型路线失败",
                        "路线=" + forcedApiName + " 实际模型=" + forcedActualModel + " 耗时ms=" + forcedTimer.ElapsedMilliseconds + " 错误=" + forcedEx);
                    throw new Exception(forcedActualModel + " 失败：" + forcedError, forcedEx);
                }
            }

            string primary = TextApiRouteState.Primary;
            // Any primary value other than "TextApi2", including null, puts TextApi1 first.
            string[] routeOrder = primary == "TextApi2"
                ? new[] { "TextApi2", "TextApi1" }
                : new[] { "TextApi1", "TextApi2" };
            List<string> errors = new List<string>();

            for (int i = 0; i < routeOrder.Length; i++)
            {
                string apiName = routeOrder[i];
                // Only read on the failure path, so it is not stopped when a route succeeds.
                Stopwatch routeTimer = Stopwatch.StartNew();
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ApiDebugLogger.Log(
                        logPrefix + " 双路线请求",
                        "路线=" + apiName + " 当前主路线=" + primary + " 顺序=" + (i + 1));

                    TextApiCallResult result = apiName == "TextApi2"
                        ? await SendTextApi2Async(apiKey, authToken, appVersion, parts, logPrefix, taskId, cancellationToken)
                        : await SendTextApi1Async(apiKey, parts, generationConfig, logPrefix, cancellationToken, TextApiRouteState.FallbackTextApi1Model);

                    T parsed = parser(result);
                    string routeReport = TextApiRouteState.Report(apiName, true);
                    ApiDebugLogger.Log(logPrefix + " 双路线成功", routeReport);
                    return parsed;
                }
                catch (Exception ex)
                {
                    routeTimer.Stop();
                    string routeReport = TextApiRouteState.Report(apiName, false);
                    // Cancellation is judged from the token, not the exception type, so any
                    // failure after cancellation ends the loop without trying the second route.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        string timeoutMessage = logPrefix == "图片子任务"
                            ? "子任务超时 " + subtaskTimeoutMinutes + " 分钟"
                            : "用户已中断";
                        errors.Add(apiName + " 失败：" + timeoutMessage);
                        ApiDebugLogger.Log(
                            logPrefix + " 双路线失败",
                            routeReport + " 耗时ms=" + routeTimer.ElapsedMilliseconds + " 错误=" + timeoutMessage);
                        break;
                    }

                    errors.Add(apiName + " 失败：" + ex.Message);
                    ApiDebugLogger.Log(
                        logPrefix + " 双路线失败",
                        routeReport + " 耗时ms=" + routeTimer.ElapsedMilliseconds + " 错误=" + ex);

                    // A first route that fails slowly skips the second route: failing after 45 s
                    // breaks out with one error, while failing after 5 s goes on to the second
                    // route.
                    if (i == 0 && routeTimer.Elapsed > TimeSpan.FromSeconds(30))
                    {
                        ApiDebugLogger.Log(
                            logPrefix + " 双路线即时切换",
                            "路线=" + apiName + " 耗时ms=" + routeTimer.ElapsedMilliseconds + " 超时分钟=" + ModelImageSubTaskTimeoutMinutes);
                        break;
                    }
                }
            }

            // Reached only when no route returned; errors are joined with a full-width semicolon,
            // e.g. "TextApi1 失败：A；TextApi2 失败：B".
            throw new Exception(string.Join("；", errors.ToArray()));
        }

        private static async Task<TextApiCallResult> SendTextApi1Async(
            string apiKey,
            List<TextApiPart> textParts,
            Dictionary<string, object> generationConfig,
            string logPrefix,
            CancellationToken cancellationToken,
            string modelName)
        {
            List<object> geminiParts = new List<object>();
            List<string> imagePaths = new List<string>();
            // A null list is treated as empty, and the request is still sent with an empty parts
            // array.
            if (textParts == null) textParts = new List<TextApiPart>();

            foreach (TextApiPart part in textParts)
            {
                if (part == null) continue;
                // A part may add both a text entry and an image entry, text first, so the order of
                // parts in the request follows the input list.
                if (!string.IsNullOrWhiteSpace(part.Text)) geminiParts.Add(new Dictionary<string, object> { { "text", part.Text } });
                // Parts whose image path is blank or whose file does not exist add no image and
                // raise no error.
                if (!string.IsNullOrWhiteSpace(part.ImagePath) && File.Exists(part.ImagePath))
                {
                    imagePaths.Add(part.ImagePath);
                    geminiParts.Add(new Dictionary<string, object> {
                        { "inline_data", new Dictionary<string, object> {
                            { "mime_type", GetPoseMimeType(part.ImagePath) },
                            { "data", Convert.ToBase64String(LoadPoseImageBytes(part.ImagePath)) }
                        }}
                    });
                }
            }

            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "contents", new object[] { new Dictionary<string, object> { { "role", "user" }, { "parts", geminiParts.ToArray() } } } },
                { "generationConfig", generationConfig }
            };
            string json = Json.Serialize(body);
            string normalizedModel = TextApiRouteState.NormalizeTextApi1Model(modelName);
            // Swaps the model segment of PosePlanUrl, e.g. "…/models/x:generateContent" becomes
            // "…/models/<normalized>:generateContent"; if the pattern is absent, the URL is used
            // unchanged.
            string modelUrl = Regex.Replace(
                PosePlanUrl,
                @"models/[^:]+:generateContent",
                "models/" + normalizedModel + ":generateContent",
                RegexOptions.IgnoreCase);
            // The key travels as an escaped query parameter; the log below prints modelUrl, which
            // does not include it.
            string apiUrl = modelUrl + "?key=" + Uri.EscapeDataString(apiKey);
            ApiDebugLogger.Log(logPrefix + " 实际请求", "模型=" + normalizedModel + " URL=" + modelUrl + " 文件=" + ApiDebugLogger.DescribeFiles(imagePaths) + " 内容=" + json);

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
            // The body is read before the status check so failed responses are logged and a
            // shortened copy goes into the exception message.
            string raw = await response.Content.ReadAsStringAsync();
            ApiDebugLogger.Log(logPrefix + " 原始返回", "HTTP=" + (int)response.StatusCode + " 字段=" + ApiDebugLogger.SummarizeResponseFields(raw) + " 内容=" + raw);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("接口请求失败 HTTP " + (int)response.StatusCode + "：" + Shorten(raw));
            }

            // A success status carrying an HTML page is still treated as a failure.
            if (LooksLikeHtml(raw)) throw new Exception("接口返回了网页内容，而不是有效数据");
            string content = ExtractGeminiTextContent(raw);
            if (string.IsNullOrWhiteSpace(content)) throw new Exception("未解析到有效返回内容：" + Shorten(raw));

            return new TextApiCallResult { ApiName = "TextApi1", RawResponse = raw, ContentText = content };
        }

        private static async Task<TextApiCallResult> SendTextApi2Async(
            string apiKey,
            string authToken,
            string appVersion,
            List<TextApiPart> textParts,
            string logPrefix,
            string taskId,
            CancellationToken cancellationToken)
        {
            // Checked before any upload, so a missing login fails without network traffic.
            if (string.IsNullOrWhiteSpace(authToken)) throw new Exception("未登录，请先登录账号");

            // First pass: collects the paths of existing image files in input order, so the upload
            // returns URLs that the second pass can match by position.
            List<string> uploadedPaths = new List<string>();
            if (textParts == null) textParts = new List<TextApiPart>();
            foreach (TextApiPart part in textParts)
            {
                if (part != null && !string.IsNullOrWhiteSpace(part.ImagePath) && File.Exists(part.ImagePath))
                {
                    uploadedPaths.Add(part.ImagePath);
                }
            }

            // Uploads run before the message is built, because the chat body refers to images by
            // URL rather than inline data.
            List<string> imageUrls = await UploadImagesToAccountUrlsAsync(authToken, taskId, uploadedPaths, appVersion, cancellationToken);
            int imageIndex = 0;
            List<object> contentItems = new List<object>();
            foreach (TextApiPart part in textParts)
            {
                if (part == null) continue;
                if (!string.IsNullOrWhiteSpace(part.Text)) contentItems.Add(new Dictionary<string, object> { { "type", "text" }, { "text", part.Text } });
                if (!string.IsNullOrWhiteSpace(part.ImagePath) && File.Exists(part.ImagePath))
                {
                    // imageIndex advances only for parts that pass the same file check as the
                    // first pass, so the i-th URL pairs with the i-th existing image; images
                    // beyond the returned URL count, or with a blank URL, are left out.
                    string imageUrl = imageIndex < imageUrls.Count ? imageUrls[imageIndex] : "";
                    imageIndex++;
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        contentItems.Add(new Dictionary<string, object> { { "type", "image_url" }, { "image_url", new Dictionary<string, object> { { "url", imageUrl } } } });
                    }
                }
            }

            // A fixed system message asking for strict adherence precedes the user content.
            var body = new Dictionary<string, object>
            {
                { "model", TextApiRouteState.Api2Model },
                { "messages", new object[] {
                    new Dictionary<string, object> { { "role", "system" }, { "content", "请严格按照用户要求输出结果。" } },
                    new Dictionary<string, object> { { "role", "user" }, { "content", contentItems.ToArray() } }
                } }
            };
            string json = Json.Serialize(body);
            ApiDebugLogger.Log(logPrefix + " 实际请求", "URL=" + TextApi2Url + " 文件=" + ApiDebugLogger.DescribeFiles(uploadedPaths) + " 上传URL=" + string.Join(",", imageUrls.ToArray()) + " 内容=" + json);

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, TextApi2Url);
            // apiKey is the bearer credential for this call; authToken is used only for the image
            // upload.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await Client.SendAsync(request, cancellationToken);
            string raw = await response.Content.ReadAsStringAsync();
            ApiDebugLogger.Log(logPrefix + " 原始返回", "HTTP=" + (int)response.StatusCode + " 内容=" + raw);

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception("接口请求失败 HTTP " + (int)response.StatusCode + "：" + Shorten(raw));
            }

            // Unlike TextApi1 there is no HTML check; an unparseable body ends in the
            // empty-content exception.
            string content = ExtractChatCompletionTextContent(raw);
            if (string.IsNullOrWhiteSpace(content)) throw new Exception("未解析到有效返回内容：" + Shorten(raw));

            return new TextApiCallResult { ApiName = "TextApi2", RawResponse = raw, ContentText = content };
        }
    }
}
