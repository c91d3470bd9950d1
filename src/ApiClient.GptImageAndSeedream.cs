/*
 * Both methods send one image-generation request, with optional reference images, and turn the
 * reply into a saved local file. The GPT-image route posts multipart form data with each reference
 * file as an "image" part. The Seedream route posts JSON with each reference embedded as a data
 * URI. Both read the whole body and throw on a non-success status. They prefer the first image
 * URL, downloaded by SaveUrlImageAsync, then fall back to the largest base64 candidate, saved by
 * SaveBase64Image, and throw if neither exists; every failure is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal static partial class ApiClient
    {
        /// <summary>
        /// Returns the path of the saved image. The index is used only in log lines and passed to
        /// the save helpers, so each call yields exactly one image.
        /// </summary>
        public static async Task<string> GenerateGptImageRouteAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string outputDir, int index, string pixelSize = "", string background = "", string responseFormat = "", bool allowForcedGptModelImage = true)
        {
            // A non-blank pixelSize wins and is trimmed. Otherwise the ratio is looked up in
            // Sizes, and an unknown ratio falls back to the "1:1" entry.
            string size = !string.IsNullOrWhiteSpace(pixelSize)
                ? pixelSize.Trim()
                : (Sizes.ContainsKey(ratio) ? Sizes[ratio] : Sizes["1:1"]);
            // Only the normalized value is sent as the size field. The raw size appears only in
            // the log, so both can be compared there.
            var outputSize = NormalizeGptImage2Size4K(size, ratio);
            // A blank background sends this fixed placeholder string rather than omitting the
            // field. Any other value is trimmed and sent as given.
            var outputBackground = string.IsNullOrWhiteSpace(background) ? "调用默认" : background.Trim();
            var outputFormat = NormalizeGptImageResponseFormat(responseFormat);
            // The model name is resolved and awaited before any form content is built, with the
            // caller's flag passed through unchanged.
            var requestedModel = await ResolveGptImageModelNameAsync(allowForcedGptModelImage);
            ApiDebugLogger.Log("gpt-image route", "第 " + index + " 张: " + GptImageUrl + ", model=" + requestedModel + ", allowForcedModel=" + allowForcedGptModelImage + ", size=" + size + ", outputSize=" + outputSize + ", background=" + outputBackground + ", format=" + outputFormat + ", outputDir=" + outputDir + ", prompt=" + prompt + ", refs=" + ApiDebugLogger.DescribeFiles(imagePaths));

            var url = GptImageUrl;

            // The using block disposes the multipart content and its parts on every exit,
            // including the returns and the rethrow below.
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent(requestedModel), "model");
                content.Add(new StringContent(prompt, Encoding.UTF8), "prompt");
                content.Add(new StringContent(outputSize), "size");
                // The count and quality are hard-coded, so the request always asks for a single
                // high-quality image.
                content.Add(new StringContent("1"), "n");
                content.Add(new StringContent("high"), "quality");
                content.Add(new StringContent(outputBackground), "background");
                content.Add(new StringContent(outputFormat), "response_format");

                // Paths are not filtered here. A missing or unreadable file makes
                // File.ReadAllBytes throw before any request is sent. Every file goes under the
                // same field name "image", so several references become repeated parts in list
                // order.
                foreach (var path in imagePaths)
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    var fileContent = new ByteArrayContent(bytes);
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(GetMimeType(path));
                    content.Add(fileContent, "image", Path.GetFileName(path));
                }

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                // The key is sent in the header but masked as "***" in the request log that
                // follows.
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                request.Content = content;

                try
                {
                    ApiDebugLogger.Log("first request", "第 " + index + " 张: " + url + ", Authorization=Bearer ***");
                    ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "开始请求首路由, index=" + index + ", outputDir=" + outputDir + ", refCount=" + (imagePaths == null ? 0 : imagePaths.Count));
                    var totalSw = Stopwatch.StartNew();
                    // ResponseHeadersRead lets SendAsync return once headers arrive. The first
                    // elapsed reading is time to headers, and the reading after ReadAsStringAsync
                    // adds the body download.
                    var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    ApiDebugLogger.Log("first response", "第 " + index + " 张: elapsedMs=" + totalSw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode);
                    ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "首路由响应返回, 第 " + index + " 张: elapsedMs=" + totalSw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode);
                    var body = await response.Content.ReadAsStringAsync();
                    totalSw.Stop();
                    ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "首路由响应体读取完成, 第 " + index + " 张: elapsedMs=" + totalSw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode + ", chars=" + (body == null ? 0 : body.Length) + ", utf8Bytes=" + Encoding.UTF8.GetByteCount(body ?? ""));
                    ApiDebugLogger.LogImageApiRawResponse("gpt-image raw response", "第 " + index + " 张: elapsedMs=" + totalSw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode + ", ContentHeaders=" + response.Content.Headers.ToString().Trim() + ", ResponseHeaders=" + response.Headers.ToString().Trim(), body);
                    ApiDebugLogger.Log("api response summary", "第 " + index + " 张: elapsedMs=" + totalSw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode + ", fields=" + ApiDebugLogger.SummarizeResponseFields(body) + ", rawJson=" + body);

                    // The status is checked only after the body is read and logged, so an error
                    // reply appears in full in the logs. A shortened copy goes into the exception
                    // message.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception("API 返回错误 #" + (int)response.StatusCode + ": " + Shorten(body));
                    }

                    // A URL takes priority, so if the reply carries both a URL and base64 data,
                    // only the URL is used.
                    var imageUrl = ExtractFirstImageUrl(body);
                    ApiDebugLogger.Log("api response parsed", "第 " + index + " 张: " + (string.IsNullOrWhiteSpace(imageUrl) ? "<empty>" : imageUrl));
                    ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "首路由取图 URL, 第 " + index + " 张: hasUrl=" + !string.IsNullOrWhiteSpace(imageUrl));
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        var localFile = await SaveUrlImageAsync(imageUrl, outputDir, index);
                        ApiDebugLogger.Log("api response saved", "第 " + index + " 张: 保存 -> " + localFile);
                        ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "按 URL 保存完成, 第 " + index + " 张: 保存 -> " + localFile + ", bytes=" + SafeFileLength(localFile));
                        return localFile;
                    }

                    // When no base64 candidate is found the selection is null, and b64 becomes an
                    // empty string so the checks below treat it as absent.
                    var image = SelectLargestBase64Image(body);
                    var b64 = image == null ? "" : image.Data;
                    ApiDebugLogger.Log("api response parsed", "第 " + index + " 张: b64 selected path=" + (image == null ? "" : image.Path) + ", key=" + (image == null ? "" : image.Key) + ", normLength=" + (image == null ? 0 : image.NormalizedLength) + ", candidates=" + Base64ImageCandidateCount(body) + ", b64=" + (string.IsNullOrEmpty(b64) ? "<empty>" : "<present>"));
                    ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "首路由 base64 候选解析, 第 " + index + " 张: hasBase64=" + (!string.IsNullOrEmpty(b64)) + ", base64Chars=" + (b64 == null ? 0 : b64.Length));
                    if (!string.IsNullOrEmpty(b64))
                    {
                        var localFile = SaveBase64Image(b64, outputDir, index);
                        ApiDebugLogger.Log("api response saved", "第 " + index + " 张: 保存 -> " + localFile);
                        ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "按 base64 保存完成, 第 " + index + " 张: 保存 -> " + localFile + ", bytes=" + SafeFileLength(localFile));
                        return localFile;
                    }

                    // Reached on a success status whose body has neither a URL nor base64 data.
                    // The catch below logs this exception like any other.
                    throw new Exception("API 返回里没有可保存的图片 URL 或 base64");
                }
                catch (Exception ex)
                {
                    // The exception is logged twice, once per log stream, and rethrown with
                    // "throw;" so the caller sees the original stack trace.
                    ApiDebugLogger.LogImageRuntimeResource("gpt-image runtime resource", "route failed, 第 " + index + " 张: exception=" + ex);
                    ApiDebugLogger.Log("route failed", "第 " + index + " 张: exception=" + ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses a fixed model and a JSON body instead of multipart form data. The result and
        /// failure handling otherwise mirror the GPT-image route, with fewer log entries.
        /// </summary>
        public static async Task<string> GenerateSeedreamV5RouteAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string outputDir, int index, string pixelSize = "")
        {
            // ResolveSeedreamSize turns the ratio and the optional pixel size into the size string
            // sent in the body.
            var size = ResolveSeedreamSize(ratio, pixelSize);
            var images = new List<string>();
            // A null list is replaced with an empty one, so the loop and DescribeFiles in the log
            // both work on it.
            if (imagePaths == null) imagePaths = new List<string>();
            foreach (var path in imagePaths)
            {
                // Blank or nonexistent paths are skipped silently, so the image array can be
                // shorter than imagePaths. An empty array is still sent.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                var mime = GetMimeType(path);
                var base64 = Convert.ToBase64String(File.ReadAllBytes(path));
                // Each reference becomes "data:" + mime + ";base64," + the file bytes in base64.
                // The mime comes from GetMimeType on the path.
                images.Add("data:" + mime + ";base64," + base64);
            }

            // Asks for one non-streamed result returned as a URL, without a watermark. A null
            // prompt is sent as an empty string.
            var bodyObject = new Dictionary<string, object>
            {
                { "model", "seedream-v5" },
                { "prompt", prompt ?? "" },
                { "image", images.ToArray() },
                { "sequential_image_generation", "disabled" },
                { "stream", false },
                { "response_format", "url" },
                { "size", size },
                { "watermark", false }
            };
            var bodyText = Json.Serialize(bodyObject);

            // The logged JSON includes every embedded reference image in base64, so this entry
            // grows with the size of the reference files.
            ApiDebugLogger.Log("api route", "第 " + index + " 张: " + SeedreamGenerationUrl + ", size=" + size + ", outputDir=" + outputDir + ", refs=" + ApiDebugLogger.DescribeFiles(imagePaths) + ", rawJson=" + bodyText);
            var request = new HttpRequestMessage(HttpMethod.Post, SeedreamGenerationUrl);
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
            request.Content = new StringContent(bodyText, Encoding.UTF8, "application/json");

            try
            {
                ApiDebugLogger.Log("v5 request", "第 " + index + " 张: " + SeedreamGenerationUrl + ", Authorization=Bearer ***");
                var sw = Stopwatch.StartNew();
                // As in the GPT-image route, the first elapsed value measures time to headers; the
                // later one includes reading the body.
                var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                ApiDebugLogger.Log("v5 response", "第 " + index + " 张: elapsedMs=" + sw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode);
                var body = await response.Content.ReadAsStringAsync();
                sw.Stop();
                ApiDebugLogger.Log("api response summary", "第 " + index + " 张: elapsedMs=" + sw.ElapsedMilliseconds + ", status=" + (int)response.StatusCode + ", fields=" + ApiDebugLogger.SummarizeResponseFields(body) + ", rawJson=" + body);

                // The body is read and logged before the status check, so the error text is kept
                // in the log and shortened into the exception.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception("API 返回错误 #" + (int)response.StatusCode + ": " + Shorten(body));
                }

                // The URL path is tried first even though the request asked for a URL. The base64
                // fallback still covers replies that carry image data inline.
                var imageUrl = ExtractFirstImageUrl(body);
                ApiDebugLogger.Log("api response parsed", "第 " + index + " 张: " + (string.IsNullOrWhiteSpace(imageUrl) ? "<empty>" : imageUrl));
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    var localFile = await SaveUrlImageAsync(imageUrl, outputDir, index);
                    ApiDebugLogger.Log("api response saved", "第 " + index + " 张: 保存 -> " + localFile);
                    return localFile;
                }

                var image = SelectLargestBase64Image(body);
                var b64 = image == null ? "" : image.Data;
                ApiDebugLogger.Log("api response parsed", "第 " + index + " 张: b64 selected path=" + (image == null ? "" : image.Path) + ", key=" + (image == null ? "" : image.Key) + ", normLength=" + (image == null ? 0 : image.NormalizedLength) + ", candidates=" + Base64ImageCandidateCount(body) + ", b64=" + (string.IsNullOrEmpty(b64) ? "<empty>" : "<present>"));
                if (!string.IsNullOrEmpty(b64))
                {
                    var localFile = SaveBase64Image(b64, outputDir, index);
                    ApiDebugLogger.Log("api response saved", "第 " + index + " 张: 保存 -> " + localFile);
                    return localFile;
                }

                // Reached on a success status with neither a usable URL nor base64 data in the
                // body.
                throw new Exception("API 返回里没有可保存的图片 URL 或 base64");
            }
            catch (Exception ex)
            {
                // Logged once and rethrown unchanged; this route does not write the
                // runtime-resource log entries.
                ApiDebugLogger.Log("route failed", "第 " + index + " 张: exception=" + ex);
                throw;
            }
        }
    }
}
