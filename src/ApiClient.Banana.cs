/*
 * Produces one generated image file through the Banana model endpoint and returns its saved path.
 * GenerateBananaAsync picks the model: an account-forced model is tried alone, otherwise the route
 * state's primary model is tried, then its backup. GenerateBananaWithModelAsync makes a single
 * attempt: it builds the JSON request, posts it, and saves either the largest base64 image or an
 * image URL from the reply. It reports every failure as a BananaApiException carrying the model
 * and elapsed time. The router reads that elapsed time to decide whether a backup attempt is worth
 * making, and reports each outcome to BananaModelRouteState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AIModelStudioWpf
{
    internal static partial class ApiClient
    {
        /// <summary>
        /// Returns the saved image path. A forced model gets one attempt with no fallback.
        /// Otherwise the primary is tried first. If it throws BananaApiException, the backup runs
        /// only when the primary failed within BananaFastRetryThresholdMs. Images are read from
        /// disk before the per-model try block, so file errors escape as plain exceptions and skip
        /// both route reporting and fallback.
        /// </summary>
        internal static async Task<string> GenerateBananaAsync(
            string apiKey,
            List<string> imagePaths,
            string prompt,
            string ratio,
            string outputDir,
            int index,
            string imageSize,
            List<string> imageLabels)
        {
            string forcedModel = await AccountClient.GetForcedBananaModelAsync();
            // A known forced model skips routing entirely. This branch never calls Report, so
            // forced runs leave the primary/backup statistics untouched, and a failure is rethrown
            // as is.
            if (BananaModelRouteState.IsKnownModel(forcedModel))
            {
                string singleModel = BananaModelRouteState.NormalizeModel(forcedModel);
                ApiDebugLogger.Log(UiText.BananaForcedStartTag(), UiText.IndexPrefix() + index +
                    UiText.ForcedModelLabel() + singleModel);
                try
                {
                    BananaGenerationResult singleResult = await GenerateBananaWithModelAsync(
                        apiKey,
                        imagePaths,
                        prompt,
                        ratio,
                        outputDir,
                        index,
                        imageSize,
                        imageLabels,
                        singleModel);
                    ApiDebugLogger.Log(UiText.BananaForcedDoneTag(), UiText.IndexPrefix() + index +
                        UiText.ModelLabel() + singleResult.Model +
                        UiText.ElapsedLabel() + singleResult.ElapsedMs +
                        UiText.PathLabel() + singleResult.Path);
                    return singleResult.Path;
                }
                catch (BananaApiException ex)
                {
                    ApiDebugLogger.Log(UiText.BananaForcedFailTag(), UiText.IndexPrefix() + index +
                        UiText.ModelLabel() + singleModel +
                        UiText.ElapsedLabel() + ex.ElapsedMs +
                        UiText.ErrorLabel() + ex);
                    throw;
                }
            }

            string primaryModel = BananaModelRouteState.Primary;
            // The backup depends on whichever model is currently primary, so both are read
            // together before any attempt.
            string backupModel = BananaModelRouteState.BackupFor(primaryModel);

            // This is assigned only in the catch; the try returns on success. Reaching the report
            // below therefore means it is non-null.
            BananaApiException primaryFailure = null;
            try
            {
                ApiDebugLogger.Log(UiText.BananaPrimaryStartTag(), UiText.IndexPrefix() + index +
                    UiText.PrimaryModelLabel() + primaryModel +
                    UiText.BackupModelLabel() + backupModel);
                BananaGenerationResult primaryResult = await GenerateBananaWithModelAsync(
                    apiKey,
                    imagePaths,
                    prompt,
                    ratio,
                    outputDir,
                    index,
                    imageSize,
                    imageLabels,
                    primaryModel);
                // 300000 ms is five minutes. A slower success still returns its path but is
                // reported as not fast. For example, 320000 ms gives primaryFast false and the
                // slow reason.
                bool primaryFast = primaryResult.ElapsedMs <= 300000L;
                BananaModelRouteState.Report(
                    primaryModel,
                    primaryFast,
                    primaryResult.ElapsedMs,
                    primaryFast ? UiText.PrimaryFastReason() : UiText.PrimarySlowReason());
                return primaryResult.Path;
            }
            catch (BananaApiException ex)
            {
                primaryFailure = ex;
            }

            // The primary's failure is recorded before the fallback decision, whether or not a
            // backup attempt follows.
            BananaModelRouteState.Report(
                primaryModel,
                false,
                primaryFailure.ElapsedMs,
                UiText.PrimaryFailedReason());

            // Only quick failures earn a retry, so a slow failure does not double the wait. A
            // failure above the threshold drops to the no-fallback log and rethrow.
            if (primaryFailure.ElapsedMs <= BananaFastRetryThresholdMs)
            {
                ApiDebugLogger.Log(UiText.BananaFallbackTag(), UiText.IndexPrefix() + index +
                    UiText.FallbackPrimaryLabel() + primaryModel +
                    UiText.FallbackBackupLabel() + backupModel +
                    UiText.FallbackElapsedLabel() + primaryFailure.ElapsedMs +
                    UiText.ErrorLabel() + primaryFailure.Message);
                try
                {
                    BananaGenerationResult backupResult = await GenerateBananaWithModelAsync(
                        apiKey,
                        imagePaths,
                        prompt,
                        ratio,
                        outputDir,
                        index,
                        imageSize,
                        imageLabels,
                        backupModel);
                    // This uses the same five-minute cut as the primary, so both models are judged
                    // on one scale.
                    bool backupFast = backupResult.ElapsedMs <= 300000L;
                    BananaModelRouteState.Report(
                        backupModel,
                        backupFast,
                        backupResult.ElapsedMs,
                        backupFast ? UiText.BackupFastReason() : UiText.BackupSlowReason());
                    ApiDebugLogger.Log(UiText.BananaBackupDoneTag(), UiText.IndexPrefix() + index +
                        UiText.ModelLabel() + backupModel +
                        UiText.ElapsedLabel() + backupResult.ElapsedMs +
                        UiText.PathLabel() + backupResult.Path);
                    return backupResult.Path;
                }
                catch (BananaApiException ex)
                {
                    // The backup failure is recorded against the backup model before the error
                    // leaves this method.
                    BananaModelRouteState.Report(backupModel, false, ex.ElapsedMs, UiText.BackupFailedReason());
                    ApiDebugLogger.Log(UiText.BananaBackupFailTag(), UiText.IndexPrefix() + index +
                        UiText.ModelLabel() + backupModel +
                        UiText.ElapsedLabel() + ex.ElapsedMs +
                        UiText.ErrorLabel() + ex);
                    // This is deliberately not a BananaApiException. The message is prefixed to
                    // mark the backup stage, and the backup's exception is kept as the inner
                    // exception.
                    throw new Exception(UiText.BackupFailedMessage() + ex.Message, ex);
                }
            }

            ApiDebugLogger.Log(UiText.BananaNoFallbackTag(), UiText.IndexPrefix() + index +
                UiText.ModelLabel() + primaryModel +
                UiText.ElapsedLabel() + primaryFailure.ElapsedMs +
                UiText.NoFallbackSuffix());
            // The primary's own BananaApiException is surfaced, keeping its model and elapsed time
            // for the caller.
            throw primaryFailure;
        }

        /// <summary>
        /// Makes one request against one model and returns the path, the normalized model and the
        /// elapsed milliseconds. Every error raised inside the try is converted to
        /// BananaApiException, which the router relies on.
        /// </summary>
        private static async Task<BananaGenerationResult> GenerateBananaWithModelAsync(
            string apiKey,
            List<string> imagePaths,
            string prompt,
            string ratio,
            string outputDir,
            int index,
            string imageSize,
            List<string> imageLabels,
            string model)
        {
            StringBuilder partsJson = new StringBuilder();
            // The prompt text part always comes first. Each image then adds an optional label text
            // part followed by its inline data part, so a label sits directly before the image it
            // names.
            partsJson.Append(UiText.PromptPartStart() + EscapeJson(prompt) + UiText.TextPartEnd());
            // A null list is treated as a text-only request.
            if (imagePaths == null) imagePaths = new List<string>();
            for (int i = 0; i < imagePaths.Count; i++)
            {
                string path = imagePaths[i];
                // Labels are applied only when the label list is exactly as long as the image
                // list. A mismatched list is ignored entirely, and blank entries just skip that
                // image's label.
                if (imageLabels != null && imageLabels.Count == imagePaths.Count && !string.IsNullOrWhiteSpace(imageLabels[i]))
                {
                    partsJson.Append(UiText.LabelPartStart() + EscapeJson(imageLabels[i]) + UiText.TextPartEnd());
                }
                // The whole file is loaded and base64 encoded into the body. A missing or
                // unreadable path throws here, outside the try.
                byte[] bytes = File.ReadAllBytes(path);
                partsJson.Append(UiText.InlineDataStart() + GetMimeType(path) + UiText.InlineDataSeparator() + Convert.ToBase64String(bytes) + UiText.InlineDataEnd());
            }

            // A blank imageSize falls back to the default size. The ratio is sent escaped but
            // otherwise unchecked.
            string body = UiText.RequestBodyStart() + partsJson +
                          UiText.AspectRatioField() + EscapeJson(ratio) +
                          UiText.ImageSizeField() + EscapeJson(string.IsNullOrWhiteSpace(imageSize) ? UiText.DefaultImageSize() : imageSize) +
                          UiText.RequestBodyEnd();

            string normalizedModel = BananaModelRouteState.NormalizeModel(model);
            // The model name is normalized once and used for the URL, the logs and the result, so
            // all three agree.
            string endpoint = BananaBase + UiText.ModelPathPrefix() + normalizedModel +
                              UiText.ApiKeyQuery() + Uri.EscapeDataString(apiKey);
            // The logged copy replaces the key with *** so the debug log does not contain it.
            string loggedEndpoint = BananaBase + UiText.ModelPathPrefix() + normalizedModel +
                                    UiText.ApiKeyQuery() + "***";
            ApiDebugLogger.Log(UiText.BananaRequestTag(), UiText.IndexPrefix() + index +
                UiText.ModelLabel() + normalizedModel +
                UiText.UrlLabel() + loggedEndpoint +
                UiText.RatioLabel() + ratio +
                UiText.OutputDirLabel() + outputDir +
                UiText.FilesLabel() + ApiDebugLogger.DescribeFiles(imagePaths) +
                UiText.BodyLabel() + body);

            // Timing starts after the body is built, so file reading and encoding are not counted
            // in ElapsedMs.
            Stopwatch elapsed = Stopwatch.StartNew();
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, endpoint);
                request.Content = new StringContent(body, Encoding.UTF8, UiText.JsonContentType());
                // Waiting only for the headers lets the status be logged before the possibly large
                // body is read.
                HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                ApiDebugLogger.Log(UiText.BananaHeadersTag(), UiText.IndexPrefix() + index +
                    UiText.ModelLabel() + normalizedModel +
                    UiText.ElapsedLabel() + elapsed.ElapsedMilliseconds + UiText.StatusLabel() + (int)response.StatusCode);
                string responseText = await response.Content.ReadAsStringAsync();
                // Stopped once the body is read. The later ElapsedMs values for both the base64
                // and URL paths therefore exclude saving and downloading; the Stop after the URL
                // save has no effect.
                elapsed.Stop();
                ApiDebugLogger.Log(UiText.BananaResponseTag(), UiText.IndexPrefix() + index +
                    UiText.ModelLabel() + normalizedModel +
                    UiText.ElapsedLabel() + elapsed.ElapsedMilliseconds + UiText.StatusLabel() + (int)response.StatusCode +
                    UiText.FieldsLabel() + ApiDebugLogger.SummarizeResponseFields(responseText) +
                    UiText.BodyLabel() + responseText);

                // A non-success status becomes an exception with a shortened body. The catch below
                // wraps it with the model and elapsed time.
                if (!response.IsSuccessStatusCode)
                    throw new Exception(UiText.HttpErrorPrefix() + (int)response.StatusCode + UiText.ErrorDetailSeparator() + Shorten(responseText));

                // When the reply holds several base64 images, the largest one is chosen. A null
                // result means none was found, and both fields then become empty text.
                ImageBase64Candidate image = SelectLargestBase64Image(responseText);
                string base64 = image == null ? UiText.EmptyText() : image.Data;
                string detectedMimeType = image == null ? UiText.EmptyText() : image.MimeType;
                ApiDebugLogger.Log(UiText.BananaImagePickTag(), UiText.IndexPrefix() + index +
                    UiText.ModelLabel() + normalizedModel +
                    UiText.MimeTypeLabel() + (string.IsNullOrWhiteSpace(detectedMimeType) ? UiText.NoneText() : detectedMimeType) +
                    UiText.JsonPathLabel() + (image == null ? UiText.EmptyText() : image.Path) +
                    UiText.KeyLabel() + (image == null ? UiText.EmptyText() : image.Key) +
                    UiText.LengthLabel() + (image == null ? 0 : image.NormalizedLength) +
                    UiText.PartIndexLabel() + (image == null ? -1 : image.PartIndex) +
                    UiText.ThoughtLabel() + (image != null && image.IsThought) +
                    UiText.CandidateCountLabel() + ApiClient.Base64ImageCandidateCount(responseText) +
                    UiText.HasImageLabel() + (string.IsNullOrEmpty(base64) ? UiText.NoneText() : UiText.YesText()));
                // An inline base64 image takes priority; the URL lookup runs only when none was
                // found.
                if (!string.IsNullOrEmpty(base64))
                {
                    string savedPath = SaveBase64Image(base64, outputDir, index, detectedMimeType, UiText.BananaFileTag());
                    ApiDebugLogger.Log(UiText.BananaSavedTag(), UiText.IndexPrefix() + index +
                        UiText.ModelLabel() + normalizedModel +
                        UiText.ElapsedLabel() + elapsed.ElapsedMilliseconds + UiText.PathLabel() + savedPath);
                    return new BananaGenerationResult
                    {
                        Path = savedPath,
                        Model = normalizedModel,
                        ElapsedMs = elapsed.ElapsedMilliseconds
                    };
                }

                string imageUrl = ExtractFirstImageUrl(responseText);
                ApiDebugLogger.Log(UiText.BananaUrlTag(), UiText.IndexPrefix() + index +
                    UiText.ModelLabel() + normalizedModel +
                    UiText.UrlLabel() + (string.IsNullOrWhiteSpace(imageUrl) ? UiText.NoneText() : imageUrl));
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    // The URL is used only as a fallback when the reply carries a link instead of
                    // inline data.
                    string savedPath = await SaveUrlImageAsync(imageUrl, outputDir, index);
                    elapsed.Stop();
                    ApiDebugLogger.Log(UiText.BananaUrlSavedTag(), UiText.IndexPrefix() + index +
                        UiText.ModelLabel() + normalizedModel +
                        UiText.ElapsedLabel() + elapsed.ElapsedMilliseconds + UiText.PathLabel() + savedPath);
                    return new BananaGenerationResult
                    {
                        Path = savedPath,
                        Model = normalizedModel,
                        ElapsedMs = elapsed.ElapsedMilliseconds
                    };
                }

                // A successful status with neither image form still counts as a failure of this
                // model.
                throw new Exception(UiText.NoImageMessage());
            }
            catch (Exception ex)
            {
                // The stopwatch may already be stopped after the body read, hence the IsRunning
                // check.
                if (elapsed.IsRunning) elapsed.Stop();
                ApiDebugLogger.Log(UiText.BananaFailTag(), UiText.IndexPrefix() + index +
                    UiText.ModelLabel() + normalizedModel +
                    UiText.ElapsedLabel() + elapsed.ElapsedMilliseconds + UiText.ErrorLabel() + ex);
                // An existing BananaApiException passes through unchanged. Anything else is
                // wrapped with the normalized model and elapsed time, so the router can compare
                // the time against its thresholds.
                if (ex is BananaApiException) throw;
                throw new BananaApiException(ex.Message, normalizedModel, elapsed.ElapsedMilliseconds, ex);
            }
        }

        /// <summary>
        /// Returns the default GPT image model when forcing is disallowed or the account's value is
        /// unknown. A recognized value is returned trimmed.
        /// </summary>
        private static async Task<string> ReadForcedGptImageModelFromAccountAsync(bool allowForcedGptModelImage)
        {
            if (!allowForcedGptModelImage)
                return UiText.DefaultGptImageModel();
            string forcedModel = await AccountClient.GetForcedGptImageModelAsync();
            if (IsKnownGptImageModel(forcedModel))
                return forcedModel.Trim();
            return UiText.DefaultGptImageModel();
        }
    }
}
