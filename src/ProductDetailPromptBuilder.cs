/*
 * Turns a product draft and a list of chosen boards into numbered image-generation tasks, one per
 * valid selection. Build fills all twelve board prompts up front: boards 1–6 from product fields,
 * board 7 from a titled template, and boards 8–12 from a shared untitled one. It then walks the
 * selections in order, attaches board 7's size table, and cleans each prompt. BoardImages resolves
 * each selection's reference mode into existing, de-duplicated file paths, with fallbacks when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AIModelStudioWpf
{
    // 将商品详情 12 套模板和商品资料字段拼成生成任务。
    internal static class ProductDetailPromptBuilder
    {
        /// <summary>
        /// Board titles by board number minus one; Build and DisplayName rely on it having the same
        /// twelve entries as Sizes and the template array.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            "服装主图", "模特主图-白底图", "细节图1-领口与面料", "细节图2-袖口与纽扣", "细节图3-拉链与裤褪",
            "细节图4-腰部与松紧带", "产品规格", "卖点-防静电", "卖点-耐刮磨", "卖点-优质材料", "卖点-防羽", "卖点-易清洗"
        };

        /// <summary>
        /// Pixel-size label per board, indexed like Names.
        /// </summary>
        private static readonly string[] Sizes = new string[]
        {
            "全图 1328×1328", "全图 1328×1328", "细节特写 1328×1328", "细节特写 1328×1328", "细节特写 1328×1328",
            "全图 1328×1328", "海报画面 1328×1328", "海报画面 1328×1328", "海报画面 1328×1328", "海报画面 1328×1328",
            "海报画面 1328×1328", "海报画面 1328×1328"
        };

        /// <summary>返回板块名称。</summary>
        public static string DisplayName(int index)
        {
            // Numbers outside 1..12 still get a label, e.g. 13 yields "板块13", so callers never see
            // an exception here.
            return index >= 1 && index <= Names.Length ? Names[index - 1] : "板块" + index;
        }

        /// <summary>构建确认板块后的生成任务列表。</summary>
        public static List<PromptItem> Build(DetailDraft product,
            List<DetailBoardSelection> selections, List<string> allImages,
            List<string> clothingImages, List<string> modelImages)
        {
            // A null draft becomes an empty one, so every field resolves to an empty string rather
            // than failing.
            if (product == null)
            {
                product = new DetailDraft();
            }
            List<PromptItem> items = new List<PromptItem>();
            Dictionary<string, string> fields = ProductTemplateFields(product);
            // Position in this array is the board number minus one; the twelve entries must stay
            // aligned with Names and Sizes.
            string[] templates = new string[]
            {
                PromptTemplateStore.Fill(BuiltInPromptTemplates.Template1, fields),
                PromptTemplateStore.Fill(BuiltInPromptTemplates.Template2, fields),
                PromptTemplateStore.Fill(BuiltInPromptTemplates.Template3, fields),
                PromptTemplateStore.Fill(BuiltInPromptTemplates.Template4, fields),
                PromptTemplateStore.Fill(BuiltInPromptTemplates.Template5, fields),
                PromptTemplateStore.Fill(BuiltInPromptTemplates.Template6, fields),
                ModelBoardPrompt(true, product.Requirement),
                ModelBoardPrompt(false, product.Requirement),
                ModelBoardPrompt(false, product.Requirement),
                ModelBoardPrompt(false, product.Requirement),
                ModelBoardPrompt(false, product.Requirement),
                ModelBoardPrompt(false, product.Requirement)
            };

            // The templates above are already filled at this point, but no task is produced
            // without selections.
            if (selections == null || selections.Count == 0)
            {
                return items;
            }
            for (int i = 0; i < selections.Count; i++)
            {
                int index = selections[i].BoardIndex;
                // Out-of-range board numbers are skipped silently; a board selected twice produces
                // two tasks.
                if (index < 1 || index > templates.Length)
                {
                    continue;
                }
                string prompt = templates[index - 1];
                if (index == 7)
                {
                    // The product specification board carries the size table. Added after filling
                    // and before Clean, so the size detail is not treated as a template field.
                    prompt = prompt + "。表格必尊严格尺寸表，并且根据给出的尺寸表判断每个产品适配的尺寸" + Field(product.SizeDetail);
                }
                // Images are resolved per selection, so the same board with a different reference
                // mode can use different images.
                List<string> imagePaths = BoardImages(index, selections[i].ReferenceMode, allImages, clothingImages, modelImages);
                // Index numbers only the tasks kept, e.g. selections for boards 3, 15 and 9 give
                // tasks 1 (board 3) and 2 (board 9).
                items.Add(new PromptItem
                {
                    Index = items.Count + 1,
                    Prompt = Clean(prompt),
                    ApiName = "banana2_2k",
                    Ratio = string.Empty,
                    PixelSize = Sizes[index - 1],
                    Title = DisplayName(index),
                    BoardIndex = index,
                    ImagePaths = imagePaths
                });
            }
            return items;
        }

        /// <summary>构建模特主图或细节图的定制提示词。</summary>
        private static string ModelBoardPrompt(bool withTitle, string requirement)
        {
            // Only the product-name field is filled here; any other placeholders in these
            // templates get no value from this method.
            string template = withTitle ? BuiltInPromptTemplates.Template7 : BuiltInPromptTemplates.Template8;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("产品名字", Field(requirement));
            return PromptTemplateStore.Fill(template, fields);
        }

        /// <summary>把当前商品资料映射成模板字段。</summary>
        private static Dictionary<string, string> ProductTemplateFields(DetailDraft product)
        {
            // Repeats the null guard so this helper also works when called on its own.
            if (product == null)
            {
                product = new DetailDraft();
            }
            // Each template placeholder key maps to one draft property, trimmed or emptied by
            // Field.
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("款名", Field(product.StyleName));
            fields.Add("产品名字", Field(product.Requirement));
            fields.Add("卖点", Field(product.Highlights));
            fields.Add("成分面料", Field(product.Fabric));
            fields.Add("颜色", Field(product.Color));
            fields.Add("货号", Field(product.Sku));
            fields.Add("尺寸", Field(product.SizeInfo));
            return fields;
        }

        /// <summary>按详情参考图模式（服装 / 模特 / 资料包）返回生图参考图。</summary>
        private static List<string> BoardImages(int index, string mode,
            List<string> allImages, List<string> clothingImages, List<string> modelImages)
        {
            // An empty mode returns an empty list immediately, skipping both fallbacks below.
            List<string> images = new List<string>();
            mode = string.IsNullOrWhiteSpace(mode) ? string.Empty : mode;
            if (string.IsNullOrWhiteSpace(mode))
            {
                return images;
            }

            // The full-package mode hands back the all-images list as given, without the existence
            // and duplicate checks.
            if (mode == DetailReferenceModes.FullPackage)
            {
                return allImages;
            }

            // A mode may combine several aliases separated by semicolons; their images are
            // collected in that order.
            string[] aliases = mode.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < aliases.Length; k++)
            {
                string alias = aliases[k];
                if (alias == DetailReferenceModes.Model1 || alias == DetailReferenceModes.Model2)
                {
                    // Model1 selects the first model image and Model2 the second; a missing entry
                    // becomes an empty path that AddIfExists ignores.
                    int modelIndex = alias == DetailReferenceModes.Model1 ? 0 : 1;
                    string modelPath = modelImages != null && modelImages.Count > modelIndex
                        ? modelImages[modelIndex] : string.Empty;
                    AddIfExists(images, modelPath);
                }
                else if (alias == DetailReferenceModes.Clothing)
                {
                    if (clothingImages != null && clothingImages.Count > 0) AddIfExists(images, clothingImages[0]);
                    if (clothingImages != null && clothingImages.Count > 1) AddIfExists(images, clothingImages[1]);
                }
                else if (alias == DetailReferenceModes.Other0)
                {
                    if (clothingImages != null)
                    {
                        // Clothing images from position 2 onward are the "other" images; the first
                        // two belong to the clothing alias.
                        for (int o = 2; o < clothingImages.Count; o++) AddIfExists(images, clothingImages[o]);
                    }
                }
                else
                {
                    // Suffixed aliases are built by appending the number to the base alias, e.g.
                    // Model1 followed by 3 selects the third model image.
                    for (int m = 1; m <= 4; m++)
                    {
                        if (alias == DetailReferenceModes.Model1 + m)
                        {
                            string path = modelImages != null && modelImages.Count >= m ? modelImages[m - 1] : string.Empty;
                            AddIfExists(images, path);
                        }
                    }
                    if (alias == DetailReferenceModes.Clothing1 && clothingImages != null && clothingImages.Count > 0)
                        AddIfExists(images, clothingImages[0]);
                    if (alias == DetailReferenceModes.Clothing2 && clothingImages != null && clothingImages.Count > 1)
                        AddIfExists(images, clothingImages[1]);
                    // Other0 followed by o selects clothing image o+1, so o=1 gives the third
                    // clothing image.
                    for (int o = 1; o <= 4; o++)
                    {
                        if (alias == DetailReferenceModes.Other0 + o && clothingImages != null && clothingImages.Count > o + 1)
                            AddIfExists(images, clothingImages[o + 1]);
                    }
                }
            }
            // Boards 3–6 fall back to every clothing image before the general fallback applies.
            if (index >= 3 && index <= 6)
            {
                if (images.Count == 0)
                {
                    AddRange(images, clothingImages);
                }
            }
            // Any board that still has no images falls back to all available images.
            if (images.Count == 0)
            {
                AddRange(images, allImages);
            }
            return images;
        }

        private static void AddRange(List<string> target, List<string> source)
        {
            if (target == null || source == null)
            {
                return;
            }
            foreach (string path in source)
            {
                AddIfExists(target, path);
            }
        }

        private static void AddIfExists(List<string> target, string path)
        {
            // A path is added only when it is non-blank, exists on disk, and is not already in the
            // list, so the result never holds duplicates.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !target.Contains(path))
            {
                target.Add(path);
            }
        }

        private static string Field(string value)
        {
            // Whitespace-only and null values both become empty strings, so templates never
            // receive null.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>清理重复标点并补上中文句号。</summary>
        private static string Clean(string value)
        {
            // Repeated full-width commas are collapsed until none remain, then leading and
            // trailing separators are stripped and one full stop is added. For example, "abc，，。"
            // becomes "abc，。", is trimmed to "abc", and ends as "abc。"; empty input yields "。".
            string result = value ?? string.Empty;
            while (result.Contains("，，")) result = result.Replace("，，", "，");
            return result.Trim('、', '，', ',', ' ', '。') + "。";
        }
    }
}
