using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Removes the background around the product in a chosen photo before it is used. The
    /// background is the colour most of the photo's border has; every pixel reached from the
    /// border through pixels close to that colour becomes transparent, so parts of the product in
    /// the same colour but inside its outline are kept.
    /// </summary>
    internal static class ReferenceImageProcessor
    {
        /// <summary>Squared RGB distance up to which a pixel still counts as background.</summary>
        private const int Tolerance = 60 * 60;

        /// <summary>Writes the cut-out as a PNG in the app's data folder and returns its path.</summary>
        public static string Prepare(string sourcePath)
        {
            string folder = Path.Combine(ConfigStore.ConfigDir, "reference-cutouts");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Path.GetFileNameWithoutExtension(sourcePath) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
            using (Bitmap source = new Bitmap(sourcePath))
            using (Bitmap image = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(image)) g.DrawImage(source, new Rectangle(0, 0, image.Width, image.Height));
                RemoveBackground(image);
                image.Save(target, ImageFormat.Png);
            }
            return target;
        }

        private static void RemoveBackground(Bitmap image)
        {
            int width = image.Width, height = image.Height;
            BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            try
            {
                // A 32-bit row has no padding, so the pixels are one array of ARGB values.
                int[] pixels = new int[width * height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                int background = BorderColour(pixels, width, height);
                bool[] seen = new bool[pixels.Length];
                Queue<int> queue = new Queue<int>();
                Action<int> visit = delegate(int p)
                {
                    if (seen[p] || !IsBackground(pixels[p], background)) return;
                    seen[p] = true;
                    queue.Enqueue(p);
                };
                for (int x = 0; x < width; x++) { visit(x); visit((height - 1) * width + x); }
                for (int y = 0; y < height; y++) { visit(y * width); visit(y * width + width - 1); }
                while (queue.Count > 0)
                {
                    int p = queue.Dequeue();
                    pixels[p] = 0;
                    int x = p % width;
                    if (x > 0) visit(p - 1);
                    if (x < width - 1) visit(p + 1);
                    if (p >= width) visit(p - width);
                    if (p < pixels.Length - width) visit(p + width);
                }
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            finally
            {
                image.UnlockBits(data);
            }
        }

        /// <summary>The most frequent border colour, counted in steps of 16 per channel.</summary>
        private static int BorderColour(int[] pixels, int width, int height)
        {
            Dictionary<int, int> counts = new Dictionary<int, int>();
            int best = pixels[0], bestCount = 0;
            for (int p = 0; p < pixels.Length; p++)
            {
                int x = p % width, y = p / width;
                if (x != 0 && y != 0 && x != width - 1 && y != height - 1) continue;
                int key = pixels[p] & 0x00F0F0F0;
                int count;
                counts.TryGetValue(key, out count);
                counts[key] = ++count;
                if (count > bestCount) { bestCount = count; best = pixels[p]; }
            }
            return best;
        }

        private static bool IsBackground(int argb, int background)
        {
            // Pixels that are already (almost) transparent belong to the background too.
            if (((argb >> 24) & 0xFF) < 16) return true;
            int dr = ((argb >> 16) & 0xFF) - ((background >> 16) & 0xFF);
            int dg = ((argb >> 8) & 0xFF) - ((background >> 8) & 0xFF);
            int db = (argb & 0xFF) - (background & 0xFF);
            return dr * dr + dg * dg + db * db <= Tolerance;
        }
    }
}
