using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIModelStudioWpf
{
    /// <summary>
    /// One base64 image found in a response: the data, its declared MIME type, where in the JSON it
    /// sat, and its length with whitespace and any data URI prefix left out.
    /// </summary>
    internal sealed class ImageBase64Candidate
    {
        public string Data;
        public string MimeType;
        public string Path;
        public string Key;
        public int PartIndex;
        public bool IsThought;
        public int NormalizedLength;
    }

    internal sealed class TextApiCallResult
    {
        public string ApiName;
        public string RawResponse;
        public string ContentText;
    }

    /// <summary>A text, an image or both, sent in that order.</summary>
    internal sealed class TextApiPart
    {
        public string Text;
        public string ImagePath;
    }

    internal sealed class BananaGenerationResult
    {
        public string Path;
        public string Model;
        public long ElapsedMs;
    }

    /// <summary>
    /// Carries the model and the milliseconds a failed attempt took, which the 30 s fallback rule
    /// reads.
    /// </summary>
    internal sealed class BananaApiException : Exception
    {
        public string Model;
        public long ElapsedMs;

        public BananaApiException(string message, string model, long elapsedMs, Exception inner) : base(message, inner)
        {
            Model = model;
            ElapsedMs = elapsedMs;
        }
    }

    /// <summary>An image run that was refused; the window then leaves the card waiting, not failed.</summary>
    internal sealed class ImageExecutionBlockedException : Exception
    {
    }

    /// <summary>
    /// The image model tried first. A model that fails or answers slowly hands the first place to
    /// its backup; one that answers fast takes it.
    /// </summary>
    internal static class BananaModelRouteState
    {
        private const string ProModel = "nano-banana-pro";
        private const string SecondModel = "nano-banana-2";
        private static readonly object Gate = new object();
        private static string _primary = ProModel;

        public static string Primary
        {
            get { lock (Gate) return _primary; }
        }

        public static bool IsKnownModel(string model)
        {
            string value = NormalizeModel(model);
            return value == ProModel || value == SecondModel;
        }

        public static string NormalizeModel(string model)
        {
            return (model ?? "").Trim().ToLowerInvariant();
        }

        public static string BackupFor(string model)
        {
            return NormalizeModel(model) == ProModel ? SecondModel : ProModel;
        }

        public static void Report(string model, bool fast, long elapsedMs, string reason)
        {
            string value = NormalizeModel(model);
            lock (Gate)
            {
                if (fast) _primary = value;
                else if (_primary == value) _primary = BackupFor(value);
            }
            ApiDebugLogger.Log("图片模型路线", "模型=" + value + " 快速=" + fast + " 耗时ms=" + elapsedMs + " 原因=" + reason + " 当前主模型=" + Primary);
        }
    }

    /// <summary>
    /// Which text route runs first: TextApi1 (generateContent) or TextApi2 (chat completions). A
    /// route that fails hands the first place to the other; one that succeeds takes it.
    /// </summary>
    internal static class TextApiRouteState
    {
        public const string FallbackTextApi1Model = "text-api-1";
        public const string Api2Model = "text-api-2";
        private static readonly object Gate = new object();
        private static string _primary = "TextApi1";

        public static string Primary
        {
            get { lock (Gate) return _primary; }
        }

        /// <summary>Gives "" for a model that belongs to neither route.</summary>
        public static string ModelToApiName(string model)
        {
            string value = (model ?? "").Trim();
            if (string.Equals(value, Api2Model, StringComparison.OrdinalIgnoreCase)) return "TextApi2";
            if (string.Equals(value, FallbackTextApi1Model, StringComparison.OrdinalIgnoreCase)) return "TextApi1";
            return "";
        }

        public static string ApiNameToModel(string apiName)
        {
            return apiName == "TextApi2" ? Api2Model : FallbackTextApi1Model;
        }

        public static string NormalizeTextApi1Model(string model)
        {
            string value = (model ?? "").Trim().ToLowerInvariant();
            return value.Length == 0 ? FallbackTextApi1Model : value;
        }

        public static string Report(string apiName, bool ok)
        {
            lock (Gate)
            {
                if (ok) _primary = apiName;
                else if (_primary == apiName) _primary = apiName == "TextApi2" ? "TextApi1" : "TextApi2";
                return "路线=" + apiName + (ok ? " 成功" : " 失败") + " 当前主路线=" + _primary;
            }
        }
    }

    /// <summary>Lets at most four image URL downloads run at once.</summary>
    internal static class ImageUrlDownloadGate
    {
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(4);

        public static Task WaitAsync()
        {
            return Gate.WaitAsync();
        }

        public static void Release()
        {
            Gate.Release();
        }
    }

    /// <summary>The saved login that the proxy routes send in place of a key.</summary>
    internal static class AuthGate
    {
        /// <summary>The version the window reports to the services (MainWindow.AppVersion).</summary>
        public const string AppVersion = MainWindow.AppVersion;

        public static string ReadSavedAuthToken()
        {
            return ConfigStore.Load().AuthToken ?? "";
        }
    }

    internal static class ModelDetailReferenceProcessor
    {
        /// <summary>
        /// Re-encodes a reference as JPEG on white, so every reference goes out as image/jpeg
        /// whatever its file format.
        /// </summary>
        public static byte[] LoadNormalizedReferenceData(string path)
        {
            using (Bitmap source = new Bitmap(path))
            using (Bitmap canvas = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb))
            using (Graphics g = Graphics.FromImage(canvas))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawImage(source, new Rectangle(0, 0, canvas.Width, canvas.Height));
                canvas.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Steps the JPEG quality down from 95 by 5 until the file fits maxBytes. At quality 30 the
        /// result is written whatever its size.
        /// </summary>
        public static void SaveJpegUnderLimit(Bitmap bitmap, string path, long maxBytes)
        {
            long savedBytes, startBytes, limit;
            SaveJpegHighQualityThenCompressIfNeeded(bitmap, path, maxBytes, out savedBytes, out startBytes, out limit);
        }

        /// <summary>
        /// The same steps, telling the size written, the size at the first quality and the limit.
        /// </summary>
        public static void SaveJpegHighQualityThenCompressIfNeeded(Bitmap bitmap, string path, long maxBytes, out long savedBytes, out long startBytes, out long limit)
        {
            ImageCodecInfo codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            byte[] bytes = null;
            startBytes = 0;
            for (long quality = 95; quality >= 30; quality -= 5)
            {
                using (MemoryStream ms = new MemoryStream())
                using (EncoderParameters parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                    bitmap.Save(ms, codec, parameters);
                    bytes = ms.ToArray();
                }
                if (startBytes == 0) startBytes = bytes.Length;
                if (bytes.Length <= maxBytes) break;
            }
            File.WriteAllBytes(path, bytes);
            savedBytes = bytes.Length;
            limit = maxBytes;
        }

        /// <summary>
        /// Puts the model page's detail photos side by side, each scaled to one height, on white,
        /// and saves them as one JPEG reference of at most 10 MB at jpgPath.
        /// </summary>
        public static string Build(List<string> paths, string jpgPath)
        {
            List<Bitmap> images = new List<Bitmap>();
            try
            {
                foreach (string path in paths) images.Add(new Bitmap(path));
                int height = Math.Min(1536, images.Max(b => b.Height));
                int[] widths = images.Select(b => Math.Max(1, (int)Math.Round(b.Width * (double)height / b.Height))).ToArray();
                using (Bitmap board = new Bitmap(widths.Sum(), height, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(board))
                {
                    g.Clear(Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    int x = 0;
                    for (int i = 0; i < images.Count; i++)
                    {
                        g.DrawImage(images[i], new Rectangle(x, 0, widths[i], height));
                        x += widths[i];
                    }
                    SaveJpegUnderLimit(board, jpgPath, 10L * 1024 * 1024);
                }
                return jpgPath;
            }
            finally
            {
                foreach (Bitmap image in images) image.Dispose();
            }
        }
    }
}
