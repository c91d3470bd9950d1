/*
 * Checks, names and re-encodes image files, and supplies small WPF helpers for the same window.
 * Image files are first checked by their leading signature bytes and a trial decode. Output paths
 * come from folder and numbering helpers that share OutputArchiveLock. The saving helpers decode
 * with System.Drawing, draw onto a white 24-bit canvas after ApplyArchiveDrawingQuality, and write
 * JPEGs through SaveJpeg: main images are centre-cropped to a ratio, detail boards are resized and
 * split when tall, and white-background images are fitted into 800x800 and kept inside a byte
 * range. The remaining methods handle text-box hints, combo and text parsing, gradient brushes,
 * shadows, and panels and buttons placed on a Canvas.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using Graphics = System.Drawing.Graphics;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        private static void ValidateImageFile(string path, string logCategory, string taskId, int index, string stage)
        {
            // Each failed check throws, so a caller gets either a file that passed every check or
            // an exception with a message naming the path.
            if (string.IsNullOrWhiteSpace(path)) throw new Exception("图片路径为空");
            ApiDebugLogger.LogImageRuntimeResource("IMG_FILE_VALIDATE_BEGIN", "taskId=" + taskId + ",index=" + index + ",stage=" + stage + ",path=" + path);
            if (!File.Exists(path)) throw new FileNotFoundException("图片文件不存在", path);
            // The whole file is read once, and those same bytes feed both the signature check and
            // the dimension decode.
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes == null || bytes.Length == 0) throw new Exception("图片文件为空：" + path);
            string kind = DetectArchiveImageKind(bytes);
            // An empty kind means none of the signatures in DetectArchiveImageKind matched, so
            // formats such as TIFF are rejected here even if GDI+ could open them.
            if (string.IsNullOrWhiteSpace(kind)) throw new Exception("图片文件不是可识别的图片格式：" + path);
            int width = 0;
            int height = 0;
            // WebP is accepted on its signature alone and is never decoded, so its width and
            // height stay 0 and the size field in both log lines falls back to its text.
            if (kind != "webp")
            {
                // FromStream with validateImageData set to true makes GDI+ check the image data as
                // it loads, so a corrupt file throws here rather than on later use.
                using (var ms = new MemoryStream(bytes))
                using (var image = System.Drawing.Image.FromStream(ms, false, true))
                {
                    width = image.Width;
                    height = image.Height;
                }
                if (width <= 0 || height <= 0) throw new Exception("图片无法读取尺寸或读取失败：" + path);
            }
            ApiDebugLogger.Log(logCategory, "taskId=" + taskId + ",index=" + index + ",stage=" + stage + ",path=" + path + ",format=" + kind + ",bytes=" + bytes.Length + ",size=" + (width > 0 && height > 0 ? (width + "x" + height) : "svg"));
            ApiDebugLogger.LogImageRuntimeResource("IMG_FILE_READY", "taskId=" + taskId + ",index=" + index + ",stage=" + stage + ",path=" + path + ",format=" + kind + ",bytes=" + bytes.Length + ",size=" + (width > 0 && height > 0 ? (width + "x" + height) : "svg"));
        }

        private static string DetectArchiveImageKind(byte[] bytes)
        {
            // Fewer than four bytes can match no signature. A buffer of exactly four bytes can
            // still match jpg, but it is too short for png, webp or gif.
            if (bytes == null || bytes.Length < 4) return "";
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return "jpg";
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return "png";
            // The webp test compares bytes 0 to 3 and 8 to 11 and skips bytes 4 to 7.
            if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return "webp";
            if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) return "gif";
            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D) return "bmp";
            return "";
        }
        private static bool IsFlatPrompt(PromptItem item)
        {
            // Only the Title is consulted, by case-insensitive substring, so a title such as
            // "Flatlay" also counts as flat.
            if (item == null) return false;
            string title = (item.Title ?? "").Trim();
            if (title.IndexOf("平铺", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (title.IndexOf("Flat", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsWhiteBackgroundClothingPrompt(PromptItem item)
        {
            if (item == null) return false;
            // The two keywords match as case-insensitive substrings, but "Front" and "Back" must
            // equal the trimmed title exactly, case included.
            string title = (item.Title ?? "").Trim();
            // "Front" and "Back" are the titles the model page gives its white-background items.
            return title.IndexOf("白底", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("纯白", StringComparison.OrdinalIgnoreCase) >= 0
                || title == "Front" || title == "Back";
        }

        private static string MainImageRatioFolder(string root, string ratio)
        {
            // A blank ratio is treated as 3:4. Any ratio other than exactly "2:3" or "1:1",
            // including "2：3" with a full-width colon, also ends up in the 3:4 folder.
            string safeRatio = string.IsNullOrWhiteSpace(ratio) ? "3:4" : ratio.Trim();
            if (safeRatio == "2:3") return Path.Combine(ProductSubfolder(root, "主图"), "2比3");
            if (safeRatio == "1:1") return Path.Combine(ProductSubfolder(root, "主图"), "1比1");
            return Path.Combine(ProductSubfolder(root, "主图"), "3比4");
        }

        private static string DetailBoardFileName(PromptItem item, int fallback)
        {
            // A positive BoardIndex wins; otherwise the fallback is used, raised to at least 1.
            // For example, BoardIndex 0 with fallback 0 gives "1", and BoardIndex 7 gives "7"
            // whatever the fallback is.
            int order = item != null && item.BoardIndex > 0 ? item.BoardIndex : fallback;
            order = Math.Max(1, order);
            return order.ToString();
        }

        private static string NextSequentialPath(string folder, string extension)
        {
            // The lock only covers picking the name. The file counts as taken by the next call
            // only once the caller has written it.
            lock (OutputArchiveLock)
            {
                Directory.CreateDirectory(folder);
                int max = 0;
                foreach (string file in Directory.GetFiles(folder, "*" + extension))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    int value;
                    // Only whole-number file names count. For example, 1.jpg, 2.jpg and cover.jpg
                    // give max 2, and the result is 3.jpg.
                    if (int.TryParse(name, out value) && value > max) max = value;
                }
                string destPath = Path.Combine(folder, (max + 1).ToString() + extension);
                // If the numbered name is already in use, the number keeps rising until a free
                // name is found.
                while (File.Exists(destPath))
                {
                    max++;
                    destPath = Path.Combine(folder, (max + 1).ToString() + extension);
                }
                return destPath;
            }
        }

        private static string NextSequentialImagePath(string folder, string extension)
        {
            lock (OutputArchiveLock)
            {
                Directory.CreateDirectory(folder);
                // The extension is normalised before the scan, so ".jpeg" becomes ".jpg" and an
                // unknown extension becomes ".png".
                extension = NormalizeImageExtension(extension);
                int max = 0;
                foreach (string file in Directory.GetFiles(folder))
                {
                    string ext = Path.GetExtension(file);
                    // Numbering is shared across jpg, jpeg, png and webp. With 1.png and 2.webp in
                    // the folder, a new jpg becomes 3.jpg.
                    if (!IsArchiveImageExtension(ext)) continue;
                    string name = Path.GetFileNameWithoutExtension(file);
                    int value;
                    if (int.TryParse(name, out value) && value > max) max = value;
                }
                string destPath = Path.Combine(folder, (max + 1).ToString() + extension);
                while (File.Exists(destPath))
                {
                    max++;
                    destPath = Path.Combine(folder, (max + 1).ToString() + extension);
                }
                return destPath;
            }
        }

        private static string NormalizeImageExtension(string extension)
        {
            string ext = (extension ?? "").Trim().ToLowerInvariant();
            if (ext == ".jpeg") return ".jpg";
            if (ext == ".jpg" || ext == ".png" || ext == ".webp") return ext;
            // Any other extension, including null or empty, is mapped to ".png".
            return ".png";
        }

        private static bool IsArchiveImageExtension(string extension)
        {
            string ext = (extension ?? "").Trim().ToLowerInvariant();
            // Unlike NormalizeImageExtension, this accepts ".jpeg" as it stands, so such files
            // still count toward sequential numbering.
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".webp";
        }

        private static void SaveMainImageJpegExactRatio(string sourcePath, string targetPath, string ratio)
        {
            int rw;
            int rh;
            // An unparseable ratio becomes 1:1, which gives an 800x800 output.
            if (!TryParseRatio(ratio, out rw, out rh))
            {
                rw = 1;
                rh = 1;
            }
            int targetWidth;
            int targetHeight;
            // Only 2:3 and 3:4 have their own sizes; every other pair, including 4:6, which is not
            // reduced, gets 800x800.
            MainImageTargetSize(rw, rh, out targetWidth, out targetHeight);
            using (Bitmap original = new Bitmap(sourcePath))
            {
                // 产品一致性的显得比例是最高优先级：不压扁、不拉伸。
                // 4:3、5:4、16:9、9:16 等非目标比例统一按选定比例中心裁切，不能为了补成目标图做补白。
                Rectangle crop = CenterCropRect(original.Width, original.Height, rw, rh);
                using (Bitmap target = new Bitmap(targetWidth, targetHeight, PixelFormat.Format24bppRgb))
                using (Graphics g = Graphics.FromImage(target))
                {
                    ApplyArchiveDrawingQuality(g);
                    // The white fill covers any target pixels that the scaled drawing leaves
                    // uncovered at the edges.
                    g.Clear(System.Drawing.Color.White);
                    // Worked example at 3:4: a 1600x1200 source gives a 900x1200 crop at x 350, y
                    // 0, which is then scaled into 750x1000.
                    g.DrawImage(original, new Rectangle(0, 0, target.Width, target.Height), crop, GraphicsUnit.Pixel);
                    long savedBytes;
                    long startBytes;
                    long maxBytes;
                    // The call receives 2097152 (2 MiB) as its byte figure and reports back three
                    // byte counts, which are logged on the next line.
                    ModelDetailReferenceProcessor.SaveJpegHighQualityThenCompressIfNeeded(target, targetPath, 2097152L, out savedBytes, out startBytes, out maxBytes);
                    ApiDebugLogger.Log("MainImageLocalSave", "source=" + sourcePath + ",target=" + targetPath + ",requestedRatio=" + rw + ":" + rh + ",sourceSize=" + original.Width + "x" + original.Height + ",crop=" + crop.Width + "x" + crop.Height + ",cropX=" + crop.X + ",cropY=" + crop.Y + ",output=" + target.Width + "x" + target.Height + ",savedBytes=" + savedBytes + ",startBytes=" + startBytes + ",maxBytes=" + maxBytes);
                }
            }
        }

        private static void MainImageTargetSize(int rw, int rh, out int width, out int height)
        {
            // Ratios are compared as the exact integers parsed, with no reduction, so "4:6" does
            // not count as 2:3.
            if (rw == 2 && rh == 3)
            {
                width = 800;
                height = 1200;
            }
            else if (rw == 3 && rh == 4)
            {
                width = 750;
                height = 1000;
            }
            else
            {
                width = 800;
                height = 800;
            }
        }

        /// <summary>
        /// Returns a new bitmap in both branches, and the caller disposes it. Example: width 1000
        /// at 3:4 needs 1333 rows, and a source that tall or taller is only copied; a shorter one
        /// is centred at its own size on a white canvas of that height.
        /// </summary>
        private static Bitmap PrepareForRatio(Bitmap source, int rw, int rh)
        {
            // Only the height is adjusted. A source that is already tall enough keeps its full
            // height, with nothing cropped.
            int outputHeight = (int)Math.Round(source.Width * (double)rh / (double)rw);
            if (source.Height >= outputHeight) return new Bitmap(source);

            Bitmap canvas = new Bitmap(source.Width, outputHeight, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(canvas))
            {
                ApplyArchiveDrawingQuality(g);
                g.Clear(System.Drawing.Color.White);
                // The top offset uses integer division. A 1000-row source on a 1333-row canvas
                // sits at y 166, which leaves 166 white rows above and 167 below.
                g.DrawImage(source, new System.Drawing.Rectangle(0, (canvas.Height - source.Height) / 2, source.Width, source.Height));
            }
            return canvas;
        }

        private static Rectangle CenterCropRect(int width, int height, int rw, int rh)
        {
            int cropWidth = width;
            // The crop first tries the full width. Both rw and rh must be positive, which
            // TryParseRatio guarantees for parsed ratios.
            int cropHeight = (int)Math.Round(cropWidth * (double)rh / (double)rw);
            if (cropHeight > height)
            {
                cropHeight = height;
                // When the full width would need too many rows, the full height is used instead.
                // For example, 1000x1000 at 2:3 first wants 1500 rows, so it becomes 667x1000 at x
                // 166.
                cropWidth = (int)Math.Round(cropHeight * (double)rw / (double)rh);
            }
            // These clamps keep the rectangle inside the source and at least 1x1 after rounding.
            cropWidth = Math.Max(1, Math.Min(width, cropWidth));
            cropHeight = Math.Max(1, Math.Min(height, cropHeight));
            int cropX = Math.Max(0, (width - cropWidth) / 2);
            int cropY = Math.Max(0, (height - cropHeight) / 2);
            return new Rectangle(cropX, cropY, cropWidth, cropHeight);
        }

        private static bool TryParseRatio(string ratio, out int width, out int height)
        {
            width = 0;
            height = 0;
            // The pattern accepts an ASCII or full-width colon with optional spaces around each
            // number. Zero or an int overflow makes the method return false.
            Match match = Regex.Match(ratio ?? "", @"^\s*(\d+)\s*[:：]\s*(\d+)\s*$");
            return match.Success && int.TryParse(match.Groups[1].Value, out width) && int.TryParse(match.Groups[2].Value, out height) && width > 0 && height > 0;
        }

        private static string SaveDetailJpegAndSplitIfNeeded(string sourcePath, string folder, string baseName)
        {
            // The short edge is scaled to 1024 first, so only portrait boards can exceed 1500
            // rows. A landscape board is always 1024 rows high.
            using (Bitmap original = new Bitmap(sourcePath))
            using (Bitmap normalized = ResizeToShortEdge(original, 1024))
            using (Bitmap board = ToRgbBitmap(normalized))
            {
                // For example, a 1024x1400 board is saved whole as baseName.jpg, or with a -2
                // style suffix if that name is taken.
                if (board.Height <= 1500)
                {
                    string oneFile = Path.Combine(folder, baseName + ".jpg");
                    oneFile = AvoidOverwrite(oneFile);
                    SaveJpeg(board, oneFile, 94);
                    return oneFile;
                }

                // The halves split at Height / 2 and the bottom half takes the odd row. For
                // example, 3001 rows give a 1500-row top and a 1501-row bottom.
                Rectangle top = new Rectangle(0, 0, board.Width, board.Height / 2);
                Rectangle bottom = new Rectangle(0, board.Height / 2, board.Width, board.Height - board.Height / 2);
                string part1 = AvoidOverwrite(Path.Combine(folder, baseName + "-1.jpg"));
                // Each part is checked for collisions on its own, so an existing baseName-1.jpg
                // makes the first part baseName-1-2.jpg while the second stays baseName-2.jpg.
                string part2 = AvoidOverwrite(Path.Combine(folder, baseName + "-2.jpg"));
                SaveCrop(board, top, part1);
                SaveCrop(board, bottom, part2);
                // Only the path of the top part is returned; the bottom part's path is not
                // reported to the caller.
                return part1;
            }
        }

        private static Bitmap ResizeToShortEdge(Bitmap source, int shortEdge)
        {
            int width = Math.Max(1, source.Width);
            int height = Math.Max(1, source.Height);
            int current = Math.Min(width, height);
            // When the short edge already equals the target, the method returns a plain copy
            // without forcing 24-bit RGB. The detail path converts it through ToRgbBitmap
            // afterwards.
            if (current == shortEdge) return new Bitmap(source);
            // The scale can enlarge as well as shrink. 2048x4096 becomes 1024x2048, and 500x800
            // becomes 1024x1638.
            double scale = shortEdge / (double)current;
            int newWidth = Math.Max(1, (int)Math.Round(width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(height * scale));
            Bitmap target = new Bitmap(newWidth, newHeight, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(target))
            {
                ApplyArchiveDrawingQuality(g);
                g.Clear(System.Drawing.Color.White);
                g.DrawImage(source, new System.Drawing.Rectangle(0, 0, newWidth, newHeight));
            }
            return target;
        }

        private static string AvoidOverwrite(string path)
        {
            lock (OutputArchiveLock)
            {
                // A free path is returned unchanged. Otherwise suffixes start at -2, so with a.jpg
                // and a-2.jpg present the result is a-3.jpg.
                if (!File.Exists(path)) return path;
                string folder = Path.GetDirectoryName(path);
                string name = Path.GetFileNameWithoutExtension(path);
                string ext = Path.GetExtension(path);
                int i = 2;
                string next = Path.Combine(folder, name + "-" + i + ext);
                while (File.Exists(next))
                {
                    i++;
                    next = Path.Combine(folder, name + "-" + i + ext);
                }
                return next;
            }
        }

        private static void SaveCrop(Bitmap source, Rectangle rect, string targetPath)
        {
            // The crop bitmap has the rectangle's own size, so the region is copied one to one at
            // JPEG quality 94.
            using (Bitmap crop = new Bitmap(rect.Width, rect.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(crop))
                {
                    ApplyArchiveDrawingQuality(g);
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(source, new System.Drawing.Rectangle(0, 0, crop.Width, crop.Height), rect, GraphicsUnit.Pixel);
                    SaveJpeg(crop, targetPath, 94L);
                }
            }
        }

        private static void SaveJpegCopy(string sourcePath, string targetPath)
        {
            using (Bitmap source = new Bitmap(sourcePath))
            using (Bitmap board = ToRgbBitmap(source))
            {
                SaveJpeg(board, targetPath, 94L);
            }
        }

        private static void SavePngCopy(string sourcePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("参考图不存在", sourcePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            // The whole file is read just to test its signature. PNG bytes are copied untouched,
            // and any other format is re-encoded as PNG by GDI+.
            byte[] bytes = File.ReadAllBytes(sourcePath);
            if (IsPngBytes(bytes))
            {
                // Overwrite is false, so an existing target makes File.Copy throw.
                File.Copy(sourcePath, targetPath, false);
                return;
            }
            using (System.Drawing.Image source = System.Drawing.Image.FromFile(sourcePath))
            {
                source.Save(targetPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }

        private static bool IsPngBytes(byte[] bytes)
        {
            // These are the same eight signature bytes as the png test in DetectArchiveImageKind,
            // written in decimal.
            return bytes != null && bytes.Length >= 8 &&
                bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71 &&
                bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10;
        }

        private static void SaveWhiteJpeg800(string sourcePath, string targetPath)
        {
            using (Bitmap source = new Bitmap(sourcePath))
            using (Bitmap canvas = new Bitmap(800, 800, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    ApplyArchiveDrawingQuality(g);
                    g.Clear(System.Drawing.Color.White);
                    // The source is scaled to fit inside 800x800, with white bars on the shorter
                    // axis. For example, 1200x600 becomes 800x400 drawn at y 200.
                    Rectangle dest = FitRect(source.Width, source.Height, 800, 800);
                    g.DrawImage(source, dest);
                    // The byte range is 38912 to 307200 bytes, which is 38 KiB to 300 KiB.
                    SaveJpegInByteRange(canvas, targetPath, 38912, 307200);
                }
            }
        }

        private static Rectangle FitRect(int sourceWidth, int sourceHeight, int maxWidth, int maxHeight)
        {
            sourceWidth = Math.Max(1, sourceWidth);
            sourceHeight = Math.Max(1, sourceHeight);
            // The smaller of the two scale factors is used, so small images are enlarged too. For
            // example, 400x200 in 800x800 gives a scale of 2 and an 800x400 rectangle.
            double scale = Math.Min(maxWidth / (double)sourceWidth, maxHeight / (double)sourceHeight);
            int width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
            int height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
            int x = (maxWidth - width) / 2;
            int y = (maxHeight - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        private static void SaveJpegInByteRange(Bitmap bitmap, string targetPath, long minBytes, long maxBytes)
        {
            // Quality falls in steps of 4 from 96 down to 28. Each attempt overwrites targetPath,
            // and the first file at or under maxBytes is kept.
            long[] qualities = new long[] { 96, 92, 88, 84, 80, 76, 72, 68, 64, 60, 56, 52, 48, 44, 40, 36, 32, 28 };
            for (int i = 0; i < qualities.Length; i++)
            {
                SaveJpeg(bitmap, targetPath, qualities[i]);
                long length = new FileInfo(targetPath).Length;
                if (length <= maxBytes)
                {
                    // Lowering the quality cannot make a file grow toward minBytes, so a file that
                    // is too small is padded instead.
                    if (length < minBytes) PadJpegToMinBytes(targetPath, minBytes);
                    return;
                }
            }
        }

        private static void PadJpegToMinBytes(string path, long minBytes)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.LongLength >= minBytes) return;
            if (bytes.Length < 2) return;
            int trailerStart = bytes.Length;
            // A file that ends with the JPEG end-of-image marker keeps that marker last; the
            // padding is inserted just before it.
            if (bytes.Length >= 2 && bytes[bytes.Length - 2] == 255 && bytes[bytes.Length - 1] == 217) trailerStart = bytes.Length - 2;
            long needed = minBytes - bytes.LongLength;
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(bytes, 0, trailerStart);
                while (needed > 0)
                {
                    // Each padding segment is a JPEG comment segment of at most 65535 bytes: two
                    // marker bytes, two length bytes and spaces. For example, needing 10 bytes
                    // gives a 6-byte payload with length field 8.
                    int segmentBytes = (int)Math.Min(needed < 4 ? 4 : needed, 65535);
                    // When fewer than 4 bytes are missing, a full 4-byte empty segment is still
                    // written, so the file can end up to 3 bytes over minBytes.
                    int payloadLength = segmentBytes - 4;
                    // The JPEG segment length counts its own two bytes plus the payload, so it
                    // equals segmentBytes minus 2.
                    int lengthField = payloadLength + 2;
                    ms.WriteByte(0xFF);
                    ms.WriteByte(0xFE);
                    ms.WriteByte((byte)((lengthField >> 8) & 0xFF));
                    ms.WriteByte((byte)(lengthField & 0xFF));
                    for (int i = 0; i < payloadLength; i++) ms.WriteByte((byte)' ');
                    needed -= segmentBytes;
                }
                ms.Write(bytes, trailerStart, bytes.Length - trailerStart);
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        private static Bitmap ToRgbBitmap(Bitmap source)
        {
            // The result is a new bitmap of the same size that the caller must dispose. Any
            // transparency is flattened onto white.
            Bitmap rgb = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(rgb))
            {
                ApplyArchiveDrawingQuality(g);
                g.Clear(System.Drawing.Color.White);
                g.DrawImage(source, new System.Drawing.Rectangle(0, 0, rgb.Width, rgb.Height));
            }
            return rgb;
        }

        private static void SaveJpeg(Bitmap bitmap, string targetPath, long quality)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            ImageCodecInfo codec = FindJpegCodec();
            // Without a JPEG encoder the image is still saved as JPEG, but at the default quality
            // and ignoring the quality argument.
            if (codec == null)
            {
                bitmap.Save(targetPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                return;
            }
            using (EncoderParameters parameters = new EncoderParameters(1))
            {
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(targetPath, codec, parameters);
            }
        }

        private static ImageCodecInfo FindJpegCodec()
        {
            // The encoder list is searched again on every save; nothing is cached.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (string.Equals(codec.MimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase)) return codec;
            }
            return null;
        }

        private static void ApplyArchiveDrawingQuality(Graphics g)
        {
            // Every drawing helper in this file calls this before DrawImage, so scaled output uses
            // high-quality bicubic resampling.
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        private static List<int> AllIndices(int count)
        {
            List<int> result = new List<int>();
            // The indices are 1-based, so a count of 3 gives 1, 2, 3, and a count of 0 or less
            // gives an empty list.
            for (int i = 1; i <= count; i++) result.Add(i);
            return result;
        }

        private static int ParseCombo(ComboBox box, int fallback)
        {
            int value;
            // A null SelectedItem converts to an empty string, which fails to parse, so the
            // fallback is returned.
            return int.TryParse(Convert.ToString(box.SelectedItem), out value) ? value : fallback;
        }

        private static int ParseTextBox(TextBox box, int fallback)
        {
            int value;
            // A null box, hint text or any non-integer text gives the fallback. The text is
            // trimmed before parsing.
            return box != null && int.TryParse(box.Text.Trim(), out value) ? value : fallback;
        }

        private static string GetInputText(TextBox box)
        {
            if (box == null) return "";
            // The hint is stored in Tag by ApplySingleLineHint, and text equal to it is read as
            // empty. This also means a user who types exactly the hint gets "".
            string hint = box.Tag as string;
            if (!string.IsNullOrEmpty(hint) && box.Text == hint) return "";
            return box.Text ?? "";
        }

        private static void SetInputText(TextBox box, string value)
        {
            if (box == null) return;
            string hint = box.Tag as string;
            // Blank input shows the hint in the muted colour only when the box has a hint;
            // otherwise the value is shown in the normal text colour.
            if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrEmpty(hint))
            {
                box.Text = hint;
                box.Foreground = new SolidColorBrush(Colors.Muted);
            }
            else
            {
                box.Text = value ?? "";
                box.Foreground = new SolidColorBrush(Colors.Text);
            }
        }

        private static void ApplySingleLineHint(TextBox box, string hint)
        {
            if (box == null || string.IsNullOrEmpty(hint)) return;
            box.Tag = hint;
            box.Text = hint;
            box.Foreground = new SolidColorBrush(Colors.Muted);
            // The handlers are added on every call, so applying a hint twice to the same box
            // attaches each handler twice.
            box.GotKeyboardFocus += delegate
            {
                // On focus the hint is cleared only if it is still shown, so real input is kept.
                if (box.Text == hint)
                {
                    box.Text = "";
                    box.Foreground = new SolidColorBrush(Colors.Text);
                }
            };
            box.LostKeyboardFocus += delegate
            {
                // On losing focus, whitespace-only text is replaced by the hint, and GetInputText
                // then reads it as empty.
                if (string.IsNullOrWhiteSpace(box.Text))
                {
                    box.Text = hint;
                    box.Foreground = new SolidColorBrush(Colors.Muted);
                }
            };
        }

        private static void SelectCombo(ComboBox combo, string value)
        {
            // Matching uses Items.Contains, so the items must be equal strings. An absent or null
            // value leaves the current selection unchanged.
            if (value != null && combo.Items.Contains(value)) combo.SelectedItem = value;
        }

        private static string[] Range(int min, int max)
        {
            List<string> values = new List<string>();
            // Both ends are included, so Range(1, 3) gives "1", "2", "3", and min greater than max
            // gives an empty array.
            for (int i = min; i <= max; i++) values.Add(i.ToString());
            return values.ToArray();
        }

        internal static LinearGradientBrush DiagonalBrush(Color top, Color middle, Color bottom)
        {
            // The gradient runs from the top-left corner to the bottom-right, with the middle
            // colour at 45 percent of the way.
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(top, 0), new GradientStop(middle, .45), new GradientStop(bottom, 1)
                }
            };
        }

        internal static Brush AppBackgroundBrush()
        {
            // A new brush is built on every call, so callers do not share one instance.
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Colors.AppBackground, 0),
                    new GradientStop(Color.FromRgb(250, 246, 249), .42),
                    new GradientStop(Color.FromRgb(237, 242, 248), 1)
                }
            };
        }

        internal static Brush SurfaceBrush()
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(255, 254, 251), 0),
                    new GradientStop(Colors.Surface, .62),
                    new GradientStop(Color.FromRgb(248, 244, 247), 1)
                }
            };
        }

        internal static Brush EdgeBrush()
        {
            return new SolidColorBrush(Colors.Border);
        }

        internal static DropShadowEffect PanelShadow()
        {
            // Direction 315 puts the shadow toward the lower right, six units from the panel.
            return new DropShadowEffect { BlurRadius = 18, ShadowDepth = 6, Direction = 315, Opacity = 0.12, Color = Colors.Shadow };
        }

        internal static DropShadowEffect ButtonShadow(bool primary)
        {
            // A primary button gets a larger, darker shadow in its own shadow colour.
            return new DropShadowEffect
            {
                BlurRadius = primary ? 18 : 10,
                ShadowDepth = primary ? 4 : 2,
                Direction = 315,
                Opacity = primary ? 0.20 : 0.08,
                Color = primary ? Colors.PrimaryShadow : Colors.Shadow
            };
        }

        private static Border Glass(double x, double y, double w, double h, double radius)
        {
            // The corner radius is capped at 14 whatever radius is passed in.
            Border border = new Border
            {
                Width = w,
                Height = h,
                CornerRadius = new CornerRadius(Math.Min(radius, 14)),
                BorderThickness = new Thickness(1),
                BorderBrush = EdgeBrush(),
                Background = SurfaceBrush(),
                Effect = PanelShadow()
            };
            // Left and Top only position the border when its parent is a Canvas. Adding it to a
            // parent is left to the caller.
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
            return border;
        }

        internal static Button GlassButton(string text, double x, double y, double w, double h, bool primary)
        {
            // Setting FocusVisualStyle to null removes the dashed keyboard-focus rectangle. Each
            // button also gets its own ScaleTransform centred on its middle, so scaling grows from
            // the centre.
            Button button = new Button
            {
                Content = text,
                Width = w,
                Height = h,
                FontSize = primary ? 16 : 14.5,
                FontWeight = primary ? FontWeights.Bold : FontWeights.SemiBold,
                FontFamily = AppleChineseFont,
                Foreground = new SolidColorBrush(primary ? Colors.PrimaryText : Colors.Text),
                Background = primary ? DiagonalBrush(Color.FromRgb(240, 209, 137), Colors.Primary, Color.FromRgb(180, 132, 54)) : new SolidColorBrush(Colors.Surface),
                BorderBrush = new SolidColorBrush(primary ? Colors.Primary : Colors.Border),
                BorderThickness = new Thickness(1),
                FocusVisualStyle = null,
                Template = RoundedButtonTemplate(primary ? 10 : 9),
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
                Effect = ButtonShadow(primary)
            };
            // Hovering scales the button to 1.03, and leaving returns it to 1.0.
            button.MouseEnter += delegate { AnimateButton(button, 1.03, .92); };
            button.MouseLeave += delegate { AnimateButton(button, 1.0, 1.0); };
            // Pressing shrinks the button to 0.97. On release it goes back to the hover values if
            // the pointer is still over it, or to the rest values if not.
            button.PreviewMouseDown += delegate { AnimateButton(button, 0.97, .96); };
            button.PreviewMouseUp += delegate { AnimateButton(button, button.IsMouseOver ? 1.03 : 1.0, button.IsMouseOver ? .92 : 1.0); };
            Canvas.SetLeft(button, x);
            Canvas.SetTop(button, y);
            return button;
        }
    }
}
