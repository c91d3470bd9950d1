/*
 * Keeps video shots, grid images and the script they belong to in step, and converts images to
 * JPEG. Each script edit takes a new version id through MarkVideoScriptChanged, which also drops
 * the grid and shot previews; a grid counts as current only while its stored id equals the
 * script's. Shots are laid out in three columns and two rows and cut back into cells with the same
 * layout, and VideoReferenceShotCount caps the shots throughout. Preview cells live in one temp
 * folder at a time, deleted when replaced or cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        private static string NewVideoScriptVersionId()
        {
            // The time to the millisecond plus eight hex characters of a new GUID, so two ids made
            // in the same millisecond still differ.
            return DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private string EnsureVideoScriptVersionId()
        {
            // Creates the id only while none exists, then returns the same one until the script
            // changes.
            if (string.IsNullOrWhiteSpace(_videoScriptVersionId))
                _videoScriptVersionId = NewVideoScriptVersionId();
            return _videoScriptVersionId;
        }

        private void MarkVideoScriptChanged()
        {
            // A new id matches no stored grid id, and the grid and previews are dropped at once.
            _videoScriptVersionId = NewVideoScriptVersionId();
            ResetVideoGridForCurrentScript();
        }

        private void ResetVideoGridForCurrentScript()
        {
            // Clears the stored grid, its slot and the shot previews, including the preview temp
            // folder.
            _videoGridScriptVersionId = string.Empty;
            _videoGridPath = string.Empty;
            if (_videoGridSlot != null) _videoGridSlot.ClearPath();
            ClearVideoShotPreviews();
        }

        private bool IsVideoGridForCurrentScript()
        {
            // Both ids must be non-blank and equal by ordinal comparison, so two blank ids never
            // count as current.
            return !string.IsNullOrWhiteSpace(_videoScriptVersionId) &&
                !string.IsNullOrWhiteSpace(_videoGridScriptVersionId) &&
                string.Equals(_videoScriptVersionId, _videoGridScriptVersionId, StringComparison.Ordinal);
        }

        private void RestoreVideoShotPaths(List<string> paths)
        {
            EnsureVideoShotPathCount();
            for (int i = 0; i < _videoPreviewSlots.Count; i++)
            {
                string path = paths != null && i < paths.Count ? paths[i] : string.Empty;
                // Slot i takes paths[i] only when that file still exists; missing entries or
                // deleted files clear the slot.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    _videoPreviewSlots[i].SetPath(path);
                else
                    _videoPreviewSlots[i].ClearPath();
            }
        }

        private void ClearVideoShotPreviews()
        {
            EnsureVideoShotPathCount();
            for (int i = 0; i < _videoPreviewSlots.Count; i++)
                _videoPreviewSlots[i].ClearPath();
            // Shot path entries are blanked in place, so the list keeps its length.
            for (int i = 0; i < _videoShotPaths.Count; i++)
                _videoShotPaths[i] = string.Empty;
            CleanupDirectoryQuiet(_videoPreviewTempDir);
            _videoPreviewTempDir = string.Empty;
        }

        /// <summary>
        /// Redraws the image onto a white 24-bit canvas of the same size, so transparent areas turn
        /// white, then saves it through SaveJpegUnderLimit with the byte limit. A blank or missing
        /// source throws FileNotFoundException, and the target folder is created first.
        /// </summary>
        private static string ConvertImageToJpegUnderLimit(string sourcePath, string targetPath, long maxBytes)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("未找到待转换的图片。", sourcePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            // The source bitmap keeps its file open until this block ends; FinalizeGeneratedImage
            // deletes the source only after the return.
            using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(sourcePath))
            using (System.Drawing.Bitmap flattened = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(flattened))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.Clear(System.Drawing.Color.White);
                graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, flattened.Width, flattened.Height));
                ModelDetailReferenceProcessor.SaveJpegUnderLimit(flattened, targetPath, maxBytes);
            }
            return targetPath;
        }

        /// <summary>
        /// The same flattening, saved with the default JPEG encoder and no size limit.
        /// </summary>
        private static string ConvertImageToJpegNoSizeLimit(string sourcePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new FileNotFoundException("未找到待转换的图片。", sourcePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            using (System.Drawing.Bitmap source = new System.Drawing.Bitmap(sourcePath))
            using (System.Drawing.Bitmap flattened = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(flattened))
            {
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.Clear(System.Drawing.Color.White);
                graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, flattened.Width, flattened.Height));
                flattened.Save(targetPath, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            return targetPath;
        }

        private static string CopyVideoShotToJpg(string sourcePath, string folder, int index)
        {
            // Named from the 1-based index, so 3 becomes shot_03.jpg.
            string target = Path.Combine(folder, "shot_" + index.ToString("00") + ".jpg");
            return ConvertImageToJpegUnderLimit(sourcePath, target, 10L * 1024 * 1024);
        }

        private static bool HasCompleteVideoShotSet(List<string> paths, int count)
        {
            // Checks the first count paths, capped at VideoReferenceShotCount, for an existing
            // file; a null list or a count of zero or less is never complete.
            if (paths == null || count <= 0) return false;
            for (int i = 0; i < count && i < VideoReferenceShotCount; i++)
            {
                if (i >= paths.Count || string.IsNullOrWhiteSpace(paths[i]) || !File.Exists(paths[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Expects at least min(count, VideoReferenceShotCount) entries, which
        /// HasCompleteVideoShotSet checks; each becomes shot_NN.jpg under the size limit in the
        /// folder.
        /// </summary>
        private static List<string> CopyVideoShotsForUpload(List<string> paths, string folder, int count)
        {
            List<string> result = new List<string>();
            Directory.CreateDirectory(folder);
            for (int i = 0; i < count && i < VideoReferenceShotCount; i++)
            {
                result.Add(CopyVideoShotToJpg(paths[i], folder, i + 1));
            }
            return result;
        }

        /// <summary>
        /// Missing or blank shots are skipped, so later shots move up into their places: four valid
        /// shots fill the top row and the first cell of the bottom row, and the other two cells
        /// stay white.
        /// </summary>
        private static string BuildVideoGridFromShots(List<string> shotPaths, string outputPath)
        {
            if (shotPaths == null || shotPaths.Count == 0)
                throw new Exception("没有可用于拼接宫格的镜头。");
            List<string> valid = new List<string>();
            for (int i = 0; i < shotPaths.Count && i < VideoReferenceShotCount; i++)
            {
                if (!string.IsNullOrWhiteSpace(shotPaths[i]) && File.Exists(shotPaths[i]))
                    valid.Add(shotPaths[i]);
            }
            if (valid.Count == 0)
                throw new Exception("没有可用于拼接宫格的镜头。");
            List<System.Drawing.Bitmap> bitmaps = new List<System.Drawing.Bitmap>();
            try
            {
                for (int i = 0; i < valid.Count; i++)
                    bitmaps.Add(new System.Drawing.Bitmap(valid[i]));
                // Every cell takes the first valid shot's size, and other shots are scaled to fit
                // it.
                int width = bitmaps[0].Width;
                int height = bitmaps[0].Height;
                using (System.Drawing.Bitmap grid = new System.Drawing.Bitmap(width * 3, height * 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(grid))
                {
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.Clear(System.Drawing.Color.White);
                    for (int i = 0; i < bitmaps.Count && i < VideoReferenceShotCount; i++)
                    {
                        // Cell i sits at column i mod 3 and row i div 3, so i = 4 goes to column
                        // 1, row 1.
                        int col = i % 3;
                        int row = i / 3;
                        graphics.DrawImage(bitmaps[i], new System.Drawing.Rectangle(col * width, row * height, width, height));
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    grid.Save(outputPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return outputPath;
                }
            }
            finally
            {
                // Bitmaps are disposed in finally, so a failed load or save still releases the
                // files already opened.
                foreach (System.Drawing.Bitmap bitmap in bitmaps)
                    bitmap.Dispose();
            }
        }

        private static string CreateVideoTempDir(string name)
        {
            // A new folder under the system temp path, named from the given name (Assets for
            // null), the time to the millisecond and seven GUID characters.
            string folder = Path.Combine(
                Path.GetTempPath(),
                "AIModelStudio",
                "VideoTempFiles_" + (name ?? "Assets") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 7));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private List<string> SplitVideoGrid(string gridPath, string folder, int count)
        {
            List<string> result = new List<string>();
            string splitFolder = Path.Combine(folder, "split");
            Directory.CreateDirectory(splitFolder);
            using (System.Drawing.Bitmap grid = new System.Drawing.Bitmap(gridPath))
            {
                int cols = 3;
                int rows = 2;
                // Cells are the grid size divided by 3 and 2 with integer division, so leftover
                // pixels at the right or bottom edge are dropped; a width of 1000 gives cells 333
                // wide.
                int width = grid.Width / cols;
                int height = grid.Height / rows;
                for (int index = 0; index < count && index < VideoReferenceShotCount; index++)
                {
                    int col = index % cols;
                    int row = index / cols;
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(col * width, row * height, width, height);
                    using (System.Drawing.Bitmap cell = grid.Clone(rect, grid.PixelFormat))
                    {
                        string target = Path.Combine(splitFolder, "shot_" + (index + 1).ToString("00") + ".jpg");
                        // Cells are written as split/shot_NN.jpg under the 10 MB limit, and the
                        // list follows cell order.
                        ModelDetailReferenceProcessor.SaveJpegUnderLimit(cell, target, 10L * 1024 * 1024);
                        result.Add(target);
                    }
                }
            }
            return result;
        }

        private List<string> ExistingOrSplitVideoShots(string gridPath, int count)
        {
            List<string> result = new List<string>();
            string folder = Path.GetDirectoryName(gridPath);
            // Shots already cut next to the grid are reused when shot_01 onward exist without a
            // gap up to count, or up to the cap; the first missing file stops the scan. Count 4
            // with only shot_01 to shot_03 present cuts the grid again.
            if (!string.IsNullOrWhiteSpace(folder))
            {
                string shotFolder = Path.Combine(folder, "split");
                for (int i = 0; i < count && i < VideoReferenceShotCount; i++)
                {
                    string target = Path.Combine(shotFolder, "shot_" + (i + 1).ToString("00") + ".jpg");
                    if (File.Exists(target)) result.Add(target);
                    else break;
                }
                if (result.Count == count || result.Count == VideoReferenceShotCount) return result;
            }
            if (string.IsNullOrWhiteSpace(gridPath) || !File.Exists(gridPath))
                throw new Exception("未找到分镜宫格图。");
            // A grid path with no folder is cut into the configured save folder.
            string splitFolder = string.IsNullOrWhiteSpace(folder) ? CurrentConfig().SaveDir : folder;
            result = SplitVideoGrid(gridPath, splitFolder, count);
            if (result.Count == 0)
                throw new Exception("没有可用于发送的分镜。");
            return result;
        }

        private static string CopyVideoGridToOutput(string gridPath, string folder)
        {
            if (string.IsNullOrWhiteSpace(gridPath) || !File.Exists(gridPath))
                throw new Exception("未找到分镜宫格图。");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "grid.jpg");
            // A grid already named grid.jpg in the folder is not converted again; the comparison
            // is case-insensitive on the path strings.
            if (!string.Equals(gridPath, target, StringComparison.OrdinalIgnoreCase))
                ConvertImageToJpegNoSizeLimit(gridPath, target);
            return target;
        }

        private void UpdateVideoPreviewSlots(string gridPath)
        {
            if (string.IsNullOrWhiteSpace(gridPath) || !File.Exists(gridPath)) return;
            // The previous preview folder is deleted before a new one is made, so only one set of
            // preview cells exists at a time; all VideoReferenceShotCount cells are cut whatever
            // the script's shot count.
            CleanupDirectoryQuiet(_videoPreviewTempDir);
            string folder = CreateVideoTempDir("PreviewShots");
            _videoPreviewTempDir = folder;
            Directory.CreateDirectory(folder);
            List<string> shotPaths = SplitVideoGrid(gridPath, folder, VideoReferenceShotCount);
            for (int i = 0; i < _videoPreviewSlots.Count; i++)
            {
                if (i < shotPaths.Count) _videoPreviewSlots[i].SetPath(shotPaths[i]);
                else _videoPreviewSlots[i].ClearPath();
            }
        }

        private static void CleanupDirectoryQuiet(string dir)
        {
            try
            {
                // Deletes the folder and everything in it; a blank name, a missing folder or any
                // error is ignored.
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
        }
    }
}
