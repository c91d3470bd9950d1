using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    /// <summary>What the image engine and the generators' rows use below the window.</summary>
    [Collection("Program state")]
    public class ImageEngineTests
    {
        private readonly StandInSet _set = StandIns.Shared;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aims-engine-" + Guid.NewGuid().ToString("N"));

        private string Image(int width, int height, Action<Graphics> draw)
        {
            return StandIns.SaveImage(Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".png"), width, height, draw);
        }

        private string Plain(Color color)
        {
            // A 20×20 image of one colour, for tests where only the file path matters.
            return Image(20, 20, g => g.Clear(color));
        }

        [Fact]
        public void ChosenProductPhotoLosesTheBackgroundAroundTheProductOnly()
        {
            // A red product on white, with a white pocket inside its outline.
            string photo = Image(60, 60, g =>
            {
                g.Clear(Color.White);
                g.FillRectangle(Brushes.Red, 15, 15, 30, 30);
                // The white pocket (25..34) matches the background colour but is enclosed by red.
                // Only background that can be reached from the image edge should be cleared.
                g.FillRectangle(Brushes.White, 25, 25, 10, 10);
            });

            // Prepare returns a different file, and the last assert checks that the source photo
            // is still there.
            string cutout = ReferenceImageProcessor.Prepare(photo);

            using (Bitmap result = new Bitmap(cutout))
            {
                // Points (2,2) and (57,30) lie outside the red square (15..44) and become fully
                // transparent. (20,20) stays red, and (30,30) in the pocket stays opaque white.
                Assert.Equal(0, result.GetPixel(2, 2).A);
                Assert.Equal(0, result.GetPixel(57, 30).A);
                Assert.Equal(Color.Red.ToArgb(), result.GetPixel(20, 20).ToArgb());
                Assert.Equal(Color.White.ToArgb(), result.GetPixel(30, 30).ToArgb());
            }
            Assert.True(File.Exists(photo));
        }

        [Fact]
        public void ModelDetailPhotosBecomeOneReferenceSideBySide()
        {
            string left = Image(30, 40, g => g.Clear(Color.Blue));
            string right = Image(30, 20, g => g.Clear(Color.Lime));
            string target = Path.Combine(_dir, "detail.jpg");

            // The result is written to the target path that was passed in, and that path is
            // returned.
            string result = ModelDetailReferenceProcessor.Build(new List<string> { left, right }, target);

            Assert.Equal(target, result);
            using (Bitmap board = new Bitmap(result))
            {
                // 90×40 matches both photos scaled to the taller height of 40: 30×40 stays 30 wide
                // and 30×20 doubles to 60, so 30 + 60 = 90.
                Assert.Equal(new Size(90, 40), board.Size);
                // Loose channel thresholds allow for JPEG colour shifts. x=10 lies in the blue
                // part and x=70 in the lime part (30..89).
                Assert.True(board.GetPixel(10, 20).B > 200 && board.GetPixel(10, 20).G < 60);
                Assert.True(board.GetPixel(70, 20).G > 200 && board.GetPixel(70, 20).B < 60);
            }
        }

        [Fact]
        public void ArchivedJpegIsCompressedUnderItsLimit()
        {
            // A fixed seed makes the same noise on every run. Random pixels compress poorly, so
            // the first save exceeds the 40000-byte limit.
            var random = new Random(7);
            string path = Path.Combine(Directory.CreateDirectory(_dir).FullName, "noise.jpg");
            using (Bitmap noise = new Bitmap(200, 200))
            {
                for (int y = 0; y < 200; y++)
                    for (int x = 0; x < 200; x++) noise.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                long saved, start, limit;
                // Per the asserts, start is the size of the first high-quality save, saved is the
                // final file size, and limit echoes the limit passed in.
                ModelDetailReferenceProcessor.SaveJpegHighQualityThenCompressIfNeeded(noise, path, 40000, out saved, out start, out limit);

                Assert.True(start > 40000);
                Assert.True(saved <= 40000);
                Assert.Equal(saved, new FileInfo(path).Length);
                Assert.Equal(40000, limit);
            }
        }

        [Fact]
        public void DetailBoardsTakeTheReferencesTheirButtonsName()
        {
            string model1 = Plain(Color.Red), model2 = Plain(Color.Green), front = Plain(Color.Blue), back = Plain(Color.Gray), detail = Plain(Color.Black);
            var boards = new List<DetailBoardSelection>
            {
                new DetailBoardSelection { BoardIndex = 1, ReferenceMode = "服装正背图" },
                new DetailBoardSelection { BoardIndex = 3, ReferenceMode = "模特实景图2;细节图" }
            };

            // All five images come first, then the front/back/detail list, then the model images.
            List<PromptItem> items = ProductDetailPromptBuilder.Build(new DetailDraft { StyleName = "S1" }, boards,
                new List<string> { model1, model2, front, back, detail }, new List<string> { front, back, detail }, new List<string> { model1, model2 });

            // Board 1's mode takes the front and back images. Board 3's two-part mode takes the
            // second model image, then the detail image, in the order the mode names them.
            Assert.Equal(new List<string> { front, back }, items[0].ImagePaths);
            Assert.Equal(new List<string> { model2, detail }, items[1].ImagePaths);
        }

        [Fact]
        public async Task StoryboardReferenceIsMadeWithTheChargedKeyAndRefusedWithoutOne()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);
            string clothing = Plain(Color.Navy);
            var front = new PromptItem { Prompt = "front prompt" };

            // The charged key and a four-view instruction should produce a saved image.
            GeneratedReferenceImageResult made = await new PromptGenService(new AppConfig { ApiKey = auth[1] }).GenerateFluxReferenceImageFullAsync(
                PromptGenService.Make4ViewReferenceInstruction(true), "", "", "", _dir, "ref", "3:4", "连衣裙", "", "", clothing, "", "", "", "", "", "", null, new List<string>(), null, front, null, null);
            GeneratedReferenceImageResult refused = await new PromptGenService(new AppConfig { ApiKey = "not-issued" }).GenerateFluxReferenceImageFullAsync(
                "", "", "", "", _dir, "ref2", "3:4", "连衣裙", "", "", clothing, "", "", "", "", "", "", null, null, null, front, null, null);

            Assert.True(made.RequestAccepted && made.EnglishPromptReady);
            Assert.True(File.Exists(made.ImagePath));
            // ForwardEnglishPrompt is the prompt of the PromptItem passed in.
            Assert.Equal("front prompt", made.ForwardEnglishPrompt);
            Assert.False(refused.RequestAccepted);
            Assert.Contains("401", refused.ErrorMessage);
        }
    }
}
