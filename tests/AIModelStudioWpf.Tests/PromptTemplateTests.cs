/*
 * Checks the prompt side of the program: templates fetched from the prompt service and filled by
 * key, the sealed bundle they arrive in, and the builders that turn those templates into numbered
 * PromptItem lists for model shots, white backgrounds, details and product-detail boards. Expected
 * template text is read back through PromptTemplateStore itself, so the tests hold whatever text
 * the service serves.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    /// <summary>
    /// Joining the Program state collection shares the AppDataFiles fixture and keeps these tests
    /// from running in parallel with the other classes that write the same app-data files.
    /// </summary>
    [Collection("Program state")]
    public class PromptTemplateTests
    {
        public PromptTemplateTests()
        {
            // The store loads once per process, from the address set here.
            _ = StandIns.Shared;
        }

        [Fact]
        public void TemplatesLoadFromThePromptServiceAndFill()
        {
            // Fill swaps each {KEY} placeholder for its value, so the size text must appear and
            // the raw {SIZE_INFO} token must be gone.
            string prompt = PromptTemplateStore.Fill("DETAIL_RECOGNITION_PROMPT", new Dictionary<string, string> { { "SIZE_INFO", "S 80cm, M 84cm" } });

            Assert.Contains("S 80cm, M 84cm", prompt);
            Assert.DoesNotContain("{SIZE_INFO}", prompt);
            // An unknown key reads as an empty string through Get but makes GetRequired throw;
            // Assert.Throws demands exactly Exception, not a subclass.
            Assert.Equal("", PromptTemplateStore.Get("no-such-key"));
            Assert.Throws<Exception>(() => PromptTemplateStore.GetRequired("no-such-key"));
        }

        [Fact]
        public void BundleWithAChangedByteIsRefused()
        {
            // DecryptBundle is private and static, so it is reached by reflection with a null
            // target; its arguments are the bundle and the 32-byte key.
            MethodInfo decrypt = typeof(PromptTemplateStore).GetMethod("DecryptBundle", BindingFlags.NonPublic | BindingFlags.Static);
            byte[] key = new byte[32];
            new Random(3).NextBytes(key);
            byte[] bundle = PromptService.Seal(Encoding.UTF8.GetBytes("{\"templates\":{}}"), key);
            Assert.Equal("{\"templates\":{}}", Encoding.UTF8.GetString((byte[])decrypt.Invoke(null, new object[] { bundle, key })));

            bundle[30] ^= 1;
            // Flipping one bit of the sealed bundle must make decryption fail; reflection wraps
            // the CryptographicException in a TargetInvocationException, hence the check on
            // InnerException.
            var error = Assert.Throws<TargetInvocationException>(() => decrypt.Invoke(null, new object[] { bundle, key }));
            Assert.IsType<CryptographicException>(error.InnerException);
        }

        [Fact]
        public void ModelPromptsTakeTheCloudTemplates()
        {
            List<PromptItem> items = PromptBuilder.BuildFromPlans(new List<PosePlan> { new PosePlan(), new PosePlan() }, 2, 1, "F", "25", "", "", "3:4", "dress", "", "ST-TAG-1", false, false, true);
            PromptItem lower = PromptBuilder.BuildFromPlans(null, 1, 0, "F", "25", "", "", "3:4", "", "CB-TAG-3", "ST-TAG-1", false, false, false)[0];
            PromptItem white = PromptBuilder.BuildWhiteBackground("back", "F", "25", true, true);
            PromptItem detail = PromptBuilder.BuildDetail("zip");

            // Two plans give items numbered from 1; the PT-BOUND-16 text goes into every prompt,
            // PT-BOUND-13 only into the first.
            Assert.Equal(new[] { 1, 2 }, items.ConvertAll(i => i.Index).ToArray());
            Assert.All(items, i => Assert.Contains(PromptTemplateStore.GetRequired("PT-BOUND-16"), i.Prompt));
            Assert.Contains("PT-BOUND-13", items[0].Prompt);
            Assert.DoesNotContain("PT-BOUND-13", items[1].Prompt);
            Assert.Contains(PromptTemplateStore.GetRequired("PT-BOUND-49"), lower.Prompt);
            Assert.Contains("PT-BOUND-184", white.Prompt);
            Assert.Equal("back", white.Title);
            Assert.Contains("detail: zip,", detail.Prompt);
            Assert.Equal("zip", detail.Title);
        }

        [Fact]
        public void DetailBoardsAreBuiltFromTheDraft()
        {
            string front = StandIns.TempImage("front"), back = StandIns.TempImage("back");
            var draft = new DetailDraft { StyleName = "Coat A", Requirement = "wool coat", Color = "navy", Sku = "C-100", SizeInfo = "S,M", SizeDetail = "S 60cm" };
            var boards = new List<DetailBoardSelection>
            {
                new DetailBoardSelection { BoardIndex = 6, ReferenceMode = DetailReferenceModes.Clothing },
                new DetailBoardSelection { BoardIndex = 13, ReferenceMode = "" },
                new DetailBoardSelection { BoardIndex = 7, ReferenceMode = "" }
            };

            List<PromptItem> items = ProductDetailPromptBuilder.Build(draft, boards, new List<string>(), new List<string> { front, back }, new List<string>());

            // Three boards are selected but two items come back, so one selection yields no
            // prompt, and the items are still numbered without a gap.
            Assert.Equal(2, items.Count);
            Assert.Contains("style Coat A, product wool coat", items[0].Prompt);
            Assert.Contains("item number C-100, sizes S,M", items[0].Prompt);
            // The size detail is kept out of the first board's prompt and closes the model board's
            // prompt instead.
            Assert.DoesNotContain("S 60cm", items[0].Prompt);
            Assert.Equal(new List<string> { front, back }, items[0].ImagePaths);
            Assert.Equal(2, items[1].Index);
            Assert.Contains("a model wearing wool coat", items[1].Prompt);
            Assert.EndsWith("S 60cm。", items[1].Prompt);
            Assert.Empty(items[1].ImagePaths);
        }
    }
}
