using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    [Collection("Program state")]
    public class AiTests
    {
        private const string Version = AuthGate.AppVersion;
        private readonly StandInSet _set = StandIns.Shared;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aims-ai-" + Guid.NewGuid().ToString("N"));

        private string Reference(Color color)
        {
            // Each call writes a new, uniquely named 30×40 PNG filled with one colour.
            return StandIns.SaveImage(Path.Combine(_dir, "ref-" + Guid.NewGuid().ToString("N") + ".png"), 30, 40, g => g.Clear(color));
        }

        private void AssertImage(string path, int ratioWidth, int ratioHeight)
        {
            // The image must be saved into the folder the test passed in, not somewhere else.
            Assert.Equal(_dir, Path.GetDirectoryName(path));
            using (Bitmap bitmap = new Bitmap(path))
                Assert.InRange(bitmap.Width * ratioHeight - bitmap.Height * ratioWidth, -ratioHeight, ratioHeight);
        }

        [Fact]
        public async Task PosePlansBecomePrompts()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);
            var images = new List<PoseImageInput> { new PoseImageInput { Path = Reference(Color.Navy), Label = "服装正面" } };

            List<PosePlan> plans = await ApiClient.GeneratePosePlansAsync(auth[1], auth[0], Version, images, 3, 1, "女", "25", "", "", "连衣裙", "", "电商", false, false, false);
            List<PromptItem> prompts = PromptBuilder.BuildFromPlans(plans, 3, 1, "女", "25", "", "", "3:4", "连衣裙", "", "电商", false, false, false);

            // The plans come back with the one back view first. BuildFromPlans numbers the prompts
            // from 1 in plan order, and the third prompt names its front pose by that number.
            Assert.Equal(new[] { "back", "front", "front" }, plans.Select(p => p.view).ToArray());
            Assert.Equal(new[] { 1, 2, 3 }, prompts.Select(p => p.Index).ToArray());
            Assert.Contains("front pose 3", prompts[2].Prompt);

            string[] adultFemale = { "温柔浅笑", "自信从容", "放松自然", "安静优雅" };
            List<PosePlan> female = await ApiClient.GeneratePosePlansAsync(auth[1], auth[0], Version, images, 2, 0, "female", "30", "", "", "连衣裙", "", "电商", false, false, false);
            // With "female" instead of "女" and age "30", the test expects every action_expression
            // to end with ", " and one of the four adult-female expressions.
            Assert.All(female, p => Assert.Contains(adultFemale, e => p.action_expression.EndsWith(", " + e)));
        }

        [Fact]
        public async Task DetailRecognitionFillsTheResult()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);

            DetailRecognitionResult result = await ApiClient.RecognizeDetailProductAsync(auth[1], auth[0], Version, new List<string> { Reference(Color.FromArgb(200, 50, 50)) }, "M");

            // The colour 200,50,50 comes back as the hex #C83232, and the size is echoed as given.
            Assert.Equal("#C83232", result.Color);
            Assert.Equal("plain", result.Fabric);
            Assert.Equal("M", result.SizeInfo);
            Assert.Equal("size M", result.SizeDetail);
            Assert.StartsWith("style ", result.StyleName);
        }

        [Fact]
        public async Task BananaSavesAnImageOfTheRatio()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);

            string path = await ApiClient.GenerateBananaAsync(auth[1], new List<string> { Reference(Color.Red) }, "red dress on a model", "3:4", _dir, 0, "1K", null);

            AssertImage(path, 3, 4);
        }

        [Fact]
        public async Task GptImageRouteSavesAnImageOfTheRatio()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);

            string path = await ApiClient.GenerateGptImageRouteAsync(auth[1], new List<string> { Reference(Color.Green) }, "main image", "2:3", _dir, 1);

            AssertImage(path, 2, 3);
        }

        [Fact]
        public async Task SeedreamRouteSavesTheImageItLinksTo()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);

            string path = await ApiClient.GenerateSeedreamV5RouteAsync(auth[1], new List<string> { Reference(Color.Blue) }, "physical image", "3:4", _dir, 2);

            AssertImage(path, 3, 4);
        }

        [Fact]
        public async Task TextFallsBackToTheSecondRouteWhenTheFirstFails()
        {
            string[] auth = await StandIns.PaidKeyAsync(Seg.EZ(), 10, "ai", 1);
            // Which text route goes first is global program state. The test reads it and breaks
            // that route: TextApi2 as primary means the chat route is tried first.
            bool chatFirst = TextApiRouteState.Primary == "TextApi2";
            string failing = chatFirst ? "chat" : "generateContent";
            _set.Ai.SetTextRouteFailing(failing, true);
            try
            {
                VideoScriptResult script = await ApiClient.GenerateVideoScriptAsync(auth[1], auth[0], Version, new List<string> { Reference(Color.Gray) }, "夏季连衣裙");

                object[] shots = (object[])new JavaScriptSerializer().DeserializeObject(script.ScriptJson);
                // The script still arrives with six shots, and the primary has switched to the
                // other route, so the route that worked is remembered.
                Assert.Equal(6, shots.Length);
                Assert.Equal(chatFirst ? "TextApi1" : "TextApi2", TextApiRouteState.Primary);
            }
            finally
            {
                // Clearing the failure in finally keeps the routes working for the later tests in
                // the collection.
                _set.Ai.SetTextRouteFailing(failing, false);
            }
        }
    }
}
