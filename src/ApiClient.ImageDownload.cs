namespace AIModelStudioWpf
{
    using System;
    using System.Diagnostics;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows.Forms;

    internal static partial class ApiClient
    {
        /// <summary>
        /// index only labels log lines and is passed on to SaveBytes.
        /// </summary>
        private static async Task<string> DownloadImageUrlAsync(string url, string outputDir, int index)
        {
            // A blank URL fails at once, without retries and before taking the gate.
            if (string.IsNullOrWhiteSpace(url)) throw new Exception("图片 URL 为空。");
            int maxImageDownloadRetries = 5;
            int imageUrlDownloadRetryDelayMs = 1000;
            Exception last = null;
            ApiDebugLogger.Log("图片URL下载", " [第" + index + "张] 开始下载，URL=" + url + "，最大重试=" + maxImageDownloadRetries);
            // The gate is taken once, outside the loop. The finally releases it on every exit,
            // whether success returns or the final throw.
            await ImageUrlDownloadGate.WaitAsync();
            try
            {
                for (int attempt = 1; attempt <= maxImageDownloadRetries; attempt++)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    bool retryNeeded = false;
                    try
                    {
                        ApiDebugLogger.Log("图片URL下载", " [第" + index + "张] 尝试 " + attempt + "/" + maxImageDownloadRetries + "，URL=" + url);
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                        {
                            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/*"));
                            // ResponseHeadersRead lets the status and Content-Type be checked
                            // before the body is read.
                            using (HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                            {
                                string contentTypeText = response.Content.Headers.ContentType == null ? "(none)" : response.Content.Headers.ContentType.MediaType;
                                if (!response.IsSuccessStatusCode)
                                {
                                    sw.Stop();
                                    ApiDebugLogger.Log("图片URL下载", " [第" + index + "张] 尝试 " + attempt + "/" + maxImageDownloadRetries + " 耗时=" + sw.ElapsedMilliseconds + " ms 状态=" + (int)response.StatusCode + " Content-Type=" + contentTypeText + " HTTP失败");
                                    // This is thrown inside the attempt's own try, so HTTP errors
                                    // are caught and retried like network errors.
                                    throw new Exception("图片 URL 下载失败，HTTP " + (int)response.StatusCode);
                                }
                                byte[] content;
                                using (Stream stream = await response.Content.ReadAsStreamAsync())
                                using (MemoryStream memory = new MemoryStream())
                                {
                                    await stream.CopyToAsync(memory);
                                    content = memory.ToArray();
                                }
                                sw.Stop();
                                ApiDebugLogger.Log("图片URL下载", " [第" + index + "张] 尝试 " + attempt + "/" + maxImageDownloadRetries + " 耗时=" + sw.ElapsedMilliseconds + " ms 状态=" + (int)response.StatusCode + " Content-Type=" + contentTypeText + " 字节=" + (content == null ? 0 : content.Length));
                                // An empty body also counts as a failed attempt and is retried.
                                if (content == null || content.Length == 0) throw new Exception("图片 URL 返回空内容。");
                                string preferred = ExtensionFromContentType(contentTypeText, url);
                                string ext = DetectImageExtension(content, preferred);
                                return SaveBytes(content, outputDir, index, ext);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (sw.IsRunning) sw.Stop();
                        last = ex;
                        ApiDebugLogger.Log("图片URL下载", " [第" + index + "张] 尝试 " + attempt + "/" + maxImageDownloadRetries + " 耗时=" + sw.ElapsedMilliseconds + " ms 异常=" + ex);
                        // The flag is set only before the last attempt, so no delay follows the
                        // final failure.
                        if (attempt < maxImageDownloadRetries) retryNeeded = true;
                    }
                    if (retryNeeded)
                    {
                        // The delay grows linearly: 1000, 2000, 3000, then 4000 ms, about 10 s of
                        // waiting across five attempts.
                        await Task.Delay(imageUrlDownloadRetryDelayMs * attempt);
                    }
                }
                // Reached only after all five attempts fail; the last exception is kept as the
                // inner exception.
                throw new Exception("图片 URL 下载失败，已重试 " + maxImageDownloadRetries + " 次：" + (last == null ? "unknown" : last.Message), last);
            }
            finally
            {
                ImageUrlDownloadGate.Release();
            }
        }
    }
}
