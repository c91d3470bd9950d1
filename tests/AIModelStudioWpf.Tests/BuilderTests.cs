/*
 * Checks the two prompt builders that turn a draft's rows into numbered PromptItems without any
 * server. Main-image rows expand into one item for each ratio kept, with the references their mode
 * names. Physical-image rows are kept only when they have both a model image and a clothing image.
 * This class is in no collection, so xUnit may run it alongside the others.
 */
using System.Collections.Generic;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    public class BuilderTests
    {
        [Fact]
        public void MainImagePromptsFollowRowsRatiosTagsAndCopy()
        {
            string first = StandIns.TempImage("ref1"), second = StandIns.TempImage("ref2");
            var draft = new MainImageDraft
            {
                ReferenceImages = new List<string> { first, second },
                Rows = new List<MainImageRowDraft>
                {
                    new MainImageRowDraft { Index = 1, ReferenceMode = "Image 2", Ratios = "3:4;1:1;4:5", CopyText = "夏季新品" },
                    new MainImageRowDraft { Index = 2, ReferenceMode = "Image 1;Image 2", Ratios = "2:3", AiCopy = true }
                }
            };

            List<PromptItem> items = MainImagePromptBuilder.Build(draft, new List<string>());

            // Row 1 asks for 3:4, 1:1 and 4:5 but yields only 1:1 then 3:4, and row 2 adds 2:3.
            // The builder filters and reorders the ratios instead of copying them, and numbers the
            // items 1 to 3 across rows.
            Assert.Equal(new[] { "1:1", "3:4", "2:3" }, items.ConvertAll(i => i.Ratio).ToArray());
            Assert.Equal(new[] { 1, 2, 3 }, items.ConvertAll(i => i.Index).ToArray());
            // "Image 2" picks only the second reference, while "Image 1;Image 2" picks both in
            // that order.
            Assert.Equal(new List<string> { second }, items[0].ImagePaths);
            Assert.Equal(new List<string> { first, second }, items[2].ImagePaths);
            Assert.Contains("夏季新品", items[0].Prompt);
            Assert.Contains("画布比例必须严格为 2:3", items[2].Prompt);
            // Row 2 uses AiCopy and has no CopyText, so row 1's copy must not carry over into its
            // prompt.
            Assert.DoesNotContain("夏季新品", items[2].Prompt);
        }

        [Fact]
        public void PhysicalPromptsNeedBothImagesAndKeepTheRowRatio()
        {
            var draft = new PhysicalImageDraft
            {
                Rows = new List<PhysicalImageRowDraft>
                {
                    new PhysicalImageRowDraft { Index = 1, ModelImage = "m.png", ClothingImage = "c.png", Ratios = "3:4", Sku = "A1", Spec = "XL", Color = "红" },
                    new PhysicalImageRowDraft { Index = 2, ModelImage = "m.png", ClothingImage = "" },
                    new PhysicalImageRowDraft { Index = 3, ModelImage = "m2.png", ClothingImage = "c2.png", Ratios = "4:5" },
                    new PhysicalImageRowDraft { Index = 4, ModelImage = "m3.png", ClothingImage = "c3.png", Ratios = "1:1" }
                }
            };

            List<PromptItem> items = PhysicalImagePromptBuilder.Build(draft);

            // Row 2 has no clothing image and is skipped, which leaves 3 items.
            Assert.Equal(3, items.Count);
            Assert.Equal("3:4", items[0].Ratio);
            // items[1] is row 3. Its 4:5 becomes 2:3, and its prompt forbids 1:1. Row 4 keeps 1:1,
            // its prompt demands that ratio, and it carries no such prohibition.
            Assert.Equal("2:3", items[1].Ratio);
            Assert.Contains("不要生成 1:1 比例", items[1].Prompt);
            Assert.Contains("画布比例必须严格为 1:1", items[2].Prompt);
            Assert.DoesNotContain("不要生成 1:1 比例", items[2].Prompt);
            Assert.Contains("款号为 A1 规格为 XL 颜色为 红", items[0].Prompt);
            // The images go in model-then-clothing order.
            Assert.Equal(new List<string> { "m.png", "c.png" }, items[0].ImagePaths);
            // FirstSku reads the first row's Sku.
            Assert.Equal("A1", PhysicalImagePromptBuilder.FirstSku(draft));
        }
    }
}
