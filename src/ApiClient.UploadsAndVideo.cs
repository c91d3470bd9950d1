/*
 * Covers four groups of remote work behind one static client: uploading local images to signed
 * URLs from the account system, asking the text APIs for a video script, generating single images
 * and re-saving them as JPEG, and submitting, polling and downloading video tasks. Each method
 * builds its own request, and most log the request or response through ApiDebugLogger. The upload
 * method returns public URLs in the same order as its input, and those URLs can be passed to
 * SubmitVideoTaskAsync as reference images. The returned task id then goes to QueryVideoTaskAsync,
 * whose video URL can feed DownloadFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal static partial class ApiClient
    {
        #region 账号系统上传图片

        /// <summary>
        /// Signed URLs are matched to images by index. The list of extensions is built from
        /// imagePaths in order, so signedUrls[i] is the slot for imagePaths[i]. Extra URLs beyond
        /// imagePaths.Count are ignored. A blank taskId is replaced by a fresh 32-hex-digit GUID
        /// ("N" format).
        /// </summary>
        internal static async Task<List<string>> UploadImagesToAccountUrlsAsync(
            string authToken,
            string taskId,
            List<string> imagePaths,
            string appVersion,
            CancellationToken cancellationToken)
        {
            List<string> urls = new List<string>();
            if (imagePaths == null || imagePaths.Count == 0) return urls;

            List<string> uploadedExtensions = new List<string>();
            for (int i = 0; i < imagePaths.Count; i++) uploadedExtensions.Add(TextApi2ImageExtension(imagePaths[i]));
            // Only this check and the one before each upload observe the token; the URL request
            // itself is not given it.
            cancellationToken.ThrowIfCancellationRequested();
            List<AccountUploadUrlItem> signedUrls = await AccountClient.CreateTextApi2UploadUrlsAsync(
                authToken,
                string.IsNullOrWhiteSpace(taskId) ? Guid.NewGuid().ToString("N") : taskId,
                uploadedExtensions,
                appVersion);
            // Too few URLs would make signedUrls[i] go out of range part-way through, so the
            // shortage is rejected before any file is sent.
            if (signedUrls == null || signedUrls.Count < imagePaths.Count) throw new Exception("账号系统没有返回足够的文件直传地址");

            for (int i = 0; i < imagePaths.Count; i++)
            {
                // If cancellation hits here, files already sent stay uploaded and the method
                // throws, so no partial URL list is ever returned.
                cancellationToken.ThrowIfCancellationRequested();
                await AccountClient.UploadFileToSignedUrlAsync(
                    signedUrls[i],
                    imagePaths[i],
                    GetPoseMimeType(imagePaths[i]),
                    cancellationToken);
                urls.Add(signedUrls[i].PublicUrl);
            }

            return urls;
        }

        #endregion

        #region 文本 API 2.0 视频脚本

        /// <summary>
        /// Not cancellable, since CancellationToken.None is passed down. The delegate below turns
        /// each API call result into a VideoScriptResult or throws, and
        /// RunTextApisWithFallbackAsync returns whatever that delegate produces.
        /// </summary>
        internal static async Task<VideoScriptResult> GenerateVideoScriptAsync(
            string apiKey,
            string authToken,
            string appVersion,
            List<string> imagePaths,
            string requirement,
            string previousScript = "",
            string improvement = "")
        {
            string instruction = BuildVideoScriptInstruction(requirement, previousScript, improvement);
            // The instruction text is always the first part, and images follow in input order.
            List<TextApiPart> parts = new List<TextApiPart> { TextPart(instruction) };
            if (imagePaths == null) imagePaths = new List<string>();
            foreach (string imagePath in imagePaths)
            {
                // Blank or nonexistent paths are skipped silently, so an all-missing list still
                // sends a text-only request.
                if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) continue;
                parts.Add(ImagePart(imagePath));
            }

            Dictionary<string, object> config = TextGenerationConfig(
                1.0,
                60,
                0.9,
                BananaFastRetryThresholdMs);
            string scene = PrivateSecrets.TextApiSceneScript;
            // The session id has one-second resolution, so two requests in the same second share
            // an id.
            string sessionId = "nano_script_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            return await RunTextApisWithFallbackAsync(
                apiKey,
                authToken,
                appVersion,
                parts,
                config,
                scene,
                sessionId,
                CancellationToken.None,
                delegate (TextApiCallResult call)
                {
                    string raw = call.ContentText;
                    // An empty body is split into two cases. When the raw response carries a
                    // finish-reason field, that reason and the optional block reason go into the
                    // exception. Otherwise a generic empty-script error is thrown.
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        string finishReason = ExtractJsonStringValue(call.RawResponse, PrivateSecrets.FeatureALogBlockFinish);
                        string blockReason = ExtractJsonStringValue(call.RawResponse, PrivateSecrets.FeatureALogBlockReason);
                        if (!string.IsNullOrWhiteSpace(finishReason))
                        {
                            ApiDebugLogger.LogVideoScriptRaw(
                                PrivateSecrets.FeatureALogBlockLabel,
                                PrivateSecrets.FeatureALogBlockApiPrefix + call.ApiName + PrivateSecrets.FeatureALogBlockApiSuffix + finishReason
                                + PrivateSecrets.FeatureALogBlockReasonPrefix + blockReason + PrivateSecrets.FeatureALogBlockResponseSuffix + call.RawResponse);
                            throw new Exception(PrivateSecrets.FeatureABlockedPrefix + finishReason + (string.IsNullOrWhiteSpace(blockReason) ? string.Empty : PrivateSecrets.FeatureAGenerationReasonPrefix + blockReason));
                        }
                        ApiDebugLogger.LogVideoScriptRaw(PrivateSecrets.FeatureALogBlockLabel, PrivateSecrets.FeatureALogBlockApiPrefix + call.ApiName + PrivateSecrets.FeatureAEmptyScriptLogMessage + call.RawResponse);
                        throw new Exception(PrivateSecrets.FeatureAEmptyScriptMessage);
                    }
                    ApiDebugLogger.LogVideoScriptRaw(PrivateSecrets.FeatureALogRawLabel, PrivateSecrets.FeatureALogBlockApiPrefix + call.ApiName + PrivateSecrets.FeatureALogRawMessage + raw);
                    // The content can be non-empty yet still yield no ScriptJson, and that case is
                    // logged with the raw text and rejected below.
                    VideoScriptResult parsed = ParseVideoScriptResult(raw);
                    if (string.IsNullOrWhiteSpace(parsed.ScriptJson))
                    {
                        ApiDebugLogger.LogVideoScriptRaw(
                            PrivateSecrets.FeatureALogBlockLabel,
                            PrivateSecrets.FeatureALogBlockApiPrefix + call.ApiName + PrivateSecrets.FeatureALogBlockReasonPrefix + (parsed.ScriptJson ?? string.Empty) + PrivateSecrets.FeatureALogBlockUsableSuffix + raw);
                        throw new Exception(PrivateSecrets.FeatureAInvalidScriptMessage);
                    }
                    return parsed;
                });
        }

        #endregion

        #region 文本 API 2.0 生图

        /// <summary>
        /// The result is the caller's outputPath, not the file that GenerateBananaAsync wrote into
        /// outputDir; that file is re-saved as JPEG without a size cap.
        /// </summary>
        internal static async Task<string> GenerateBananaAndDownloadAsync(
            string apiKey,
            List<string> imagePaths,
            string prompt,
            string ratio,
            string outputDir,
            string outputPath)
        {
            string filePath = await GenerateBananaAsync(apiKey, imagePaths, prompt, ratio, outputDir, 1);
            SaveImageAsJpegNoSizeLimit(filePath, outputPath);
            return outputPath;
        }

        internal static async Task<string> GeneratePoseImageToPathAsync(
            string apiKey,
            List<string> imagePaths,
            string prompt,
            string outputPath)
        {
            // GetDirectoryName gives an empty string for a bare name such as "pose.jpg" and null
            // for a root path. Both fall back to the current directory.
            string outputDir = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrWhiteSpace(outputDir)) outputDir = Directory.GetCurrentDirectory();

            string generatedPath = await GenerateBananaAsync(
                apiKey,
                imagePaths,
                prompt,
                PrivateSecrets.PoseAspectRatioSquare,
                outputDir,
                1,
                PrivateSecrets.BananaFastScenePose,
                null);
            // Unlike the method above, the re-save is capped at 10485760 bytes (10 MiB).
            SaveImageAsJpegUnderLimit(generatedPath, outputPath, 10485760L);
            return outputPath;
        }

        #endregion

        #region 视频 API 2.0

        /// <summary>
        /// Builds the JSON payload, posts it, and returns only the task id and raw body; the video
        /// itself is fetched later through QueryVideoTaskAsync. The model name is looked up on
        /// every call.
        /// </summary>
        internal static async Task<VideoTaskResult> SubmitVideoTaskAsync(
            string apiKey,
            List<string> imageUrls,
            string script,
            string aspectRatio,
            string resolution)
        {
            string model = await AccountClient.GetVideoModelNameAsync();
            List<string> urls = new List<string>();
            if (imageUrls == null) imageUrls = new List<string>();
            foreach (string url in imageUrls)
            {
                // Blank entries are dropped so the reference-image array holds only non-empty
                // URLs.
                if (!string.IsNullOrWhiteSpace(url)) urls.Add(url);
            }
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload.Add("model", model);
            // The timestamp plus a GUID keeps the client reference unique even for submissions
            // within the same second.
            payload.Add(PrivateSecrets.VideoRequestParamClientRefID, "nano_video_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N"));
            payload.Add(PrivateSecrets.VideoRequestParamPrompt, script ?? string.Empty);
            payload.Add(PrivateSecrets.VideoRequestParamReferenceImageURLs, urls.ToArray());
            payload.Add("duration", 15);
            // Quality is standard only when resolution matches either standard constant, ignoring
            // case. Any other value, including null, selects high quality.
            payload.Add(PrivateSecrets.VideoRequestParamLength, string.Equals(resolution, PrivateSecrets.VideoQualityStandard, StringComparison.OrdinalIgnoreCase) || string.Equals(resolution, PrivateSecrets.VideoQualityStandardDisplay, StringComparison.OrdinalIgnoreCase) ? PrivateSecrets.VideoQualityStandardDisplay : PrivateSecrets.VideoQualityHighQuality);
            payload.Add(PrivateSecrets.VideoRequestParamRatio, NormalizeSeedanceAspectRatio(aspectRatio));

            string payloadJson = Json.Serialize(payload);
            ApiDebugLogger.Log(PrivateSecrets.LogVideoTaskRequest, PrivateSecrets.LogVideoTaskRequestUrlPrefix + VideoSubmitUrl + PrivateSecrets.LogVideoTaskRequestBodyPrefix + payloadJson);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, VideoSubmitUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue(PrivateSecrets.ApiAuthorizationScheme, apiKey);
            request.Content = new StringContent(payloadJson, Encoding.UTF8, PrivateSecrets.ApiContentTypeJsonUtf8Parameter);
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                HttpResponseMessage response = await Client.SendAsync(request);
                string raw = await response.Content.ReadAsStringAsync();
                ApiDebugLogger.Log(PrivateSecrets.LogVideoTaskCreateResponse, PrivateSecrets.LogApiElapsedPrefix + stopwatch.ElapsedMilliseconds + PrivateSecrets.LogApiMillisecondsSeparator + PrivateSecrets.LogApiStatusPrefix + (int)response.StatusCode + PrivateSecrets.LogApiBodyPrefix + raw);
                if (!response.IsSuccessStatusCode)
                {
                    // The HTTP status is carried on ApiResponseException so callers can branch on
                    // it, and the body is shortened for the message.
                    throw new ApiResponseException(PrivateSecrets.VideoTaskSubmitFailedMessagePrefix + (int)response.StatusCode + PrivateSecrets.FeatureGStatusCodeSuffix + Shorten(raw), (int)response.StatusCode);
                }
                VideoTaskResult result = new VideoTaskResult();
                result.TaskId = ExtractFirstString(raw, new[] { PrivateSecrets.ApiResponseFieldTaskIDCamelCase, PrivateSecrets.ApiResponseFieldTaskIDSnakeCase });
                result.RawJson = raw;
                return result;
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log(PrivateSecrets.LogVideoTaskCreateException, PrivateSecrets.LogApiElapsedPrefix + stopwatch.ElapsedMilliseconds + PrivateSecrets.LogApiExceptionSeparator + ex);
                // A bare throw rethrows after logging the elapsed time, keeping the original
                // exception and stack. The non-success exception above is logged here too.
                throw;
            }
        }

        /// <summary>
        /// HTTP errors do not throw. They come back as a result with Failed set and no Status or
        /// VideoUrl, whereas network errors still propagate because there is no catch. A null
        /// taskId makes Uri.EscapeDataString throw.
        /// </summary>
        internal static async Task<VideoTaskResult> QueryVideoTaskAsync(string apiKey, string taskId)
        {
            string url = VideoQueryBaseUrl + PrivateSecrets.VideoQueryIDQueryParameter + Uri.EscapeDataString(taskId);
            ApiDebugLogger.Log(PrivateSecrets.LogVideoTaskQuery, PrivateSecrets.LogVideoTaskRequestUrlPrefix + url + PrivateSecrets.LogVideoTaskQueryMethodSuffix);
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue(PrivateSecrets.ApiAuthorizationScheme, apiKey);
            HttpResponseMessage response = await Client.SendAsync(request);
            string raw = await response.Content.ReadAsStringAsync();
            ApiDebugLogger.Log(PrivateSecrets.LogVideoTaskQueryResponse, PrivateSecrets.LogApiStatusPrefix + (int)response.StatusCode + PrivateSecrets.LogApiBodyPrefix + raw);
            if (!response.IsSuccessStatusCode)
            {
                VideoTaskResult failedResult = new VideoTaskResult();
                failedResult.TaskId = taskId;
                failedResult.Failed = true;
                failedResult.ErrorMessage = PrivateSecrets.VideoQueryErrorPrefix + (int)response.StatusCode + PrivateSecrets.FeatureGStatusCodeSuffix + Shorten(raw);
                failedResult.RawJson = raw;
                return failedResult;
            }
            VideoTaskResult result = new VideoTaskResult();
            result.TaskId = taskId;
            // On success every field is read independently from the raw JSON, so Failed reflects
            // the task state reported in the body rather than the HTTP status.
            result.Status = ExtractFirstString(raw, new[] { PrivateSecrets.ApiResponseFieldStatusCamelCase, PrivateSecrets.ApiResponseFieldStatusSnakeCase });
            result.VideoUrl = ExtractFirstVideoUrl(raw);
            result.RawJson = raw;
            result.Failed = IsVideoTaskFailed(raw);
            result.ErrorMessage = ExtractVideoTaskError(raw);
            return result;
        }

        /// <summary>
        /// Streams the response body to outputDir/fileName and returns that full path. The
        /// directory is created if absent, and an existing file at the target is replaced.
        /// </summary>
        internal static async Task<string> DownloadFileAsync(
            string url,
            string outputDir,
            string fileName)
        {
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
            CancellationTokenSource timeoutSource = null;
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;
            Stream stream = null;
            FileStream fileStream = null;
            string tempPath = null;
            try
            {
                // One token covers the headers, every read and every write, so 123.45 seconds
                // bounds the whole download rather than each step. Expiry surfaces as a
                // cancellation exception.
                timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(123.45));
                string path = Path.Combine(outputDir, fileName);
                tempPath = path + ".download";
                ApiDebugLogger.Log(PrivateSecrets.LogDownloadProgress, PrivateSecrets.LogDownloadStartRequestPrefix + url + PrivateSecrets.LogDownloadToPathSeparator + path);
                request = new HttpRequestMessage(HttpMethod.Get, url);
                // ResponseHeadersRead returns once headers arrive, so large bodies are streamed
                // instead of buffered in memory first.
                response = await ApiClient.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token);
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(PrivateSecrets.DownloadFailedMessagePrefix + response.StatusCode + PrivateSecrets.FeatureGStatusResponseSuffix + response.ReasonPhrase);
                }
                stream = await response.Content.ReadAsStreamAsync();
                // The body goes into a sibling ".download" file that replaces the target only once
                // complete, so a failed download leaves no partial file under the final name.
                fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                byte[] buffer = new byte[81920];
                while (true)
                {
                    int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, timeoutSource.Token);
                    // A zero-byte read marks end of stream.
                    if (bytesRead <= 0) break;
                    await fileStream.WriteAsync(buffer, 0, bytesRead, timeoutSource.Token);
                }
                // The handle is closed before the move because the stream was opened with
                // FileShare.None. Setting it to null stops the finally block from disposing it
                // again.
                fileStream.Dispose();
                fileStream = null;
                // File.Move throws when the destination exists, so an older file is removed first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tempPath, path);
                ApiDebugLogger.Log(PrivateSecrets.LogDownloadProgress, PrivateSecrets.LogDownloadFinishedPrefix + path);
                return path;
            }
            finally
            {
                if (fileStream != null) fileStream.Dispose();
                if (stream != null) stream.Dispose();
                if (response != null) response.Dispose();
                if (request != null) request.Dispose();
                if (timeoutSource != null) timeoutSource.Dispose();
                // After a successful move the temp file no longer exists, so this only cleans up
                // after failures. Errors are swallowed so they cannot replace the exception that
                // caused the failure.
                try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }
        #endregion
    }
}
