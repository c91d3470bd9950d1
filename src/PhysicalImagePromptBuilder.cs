/*
 * Converts each physical-photo row that has both a model image and a clothing image into one
 * gpt-image-2 prompt, sending those two paths with matching labels. The prompt is a fixed list of
 * Chinese instructions joined by newlines. It includes the row's ratio, and it folds the SKU, spec
 * and color into one sentence while asking that these values not be shown in the image. FirstSku
 * gives the first non-blank SKU across the rows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AIModelStudioWpf
{
    internal static class PhysicalImagePromptBuilder
    {
        public static List<PromptItem> Build(PhysicalImageDraft draft)
        {
            List<PromptItem> result = new List<PromptItem>();
            if (draft == null || draft.Rows == null) return result;
            for (int rowPos = 0; rowPos < draft.Rows.Count; rowPos++)
            {
                PhysicalImageRowDraft row = draft.Rows[rowPos];
                if (row == null) continue;
                string ratio = NormalizeRatio(row.Ratios);
                // Only blank paths are skipped. Unlike the main-image builder, this does not check
                // whether the files exist.
                if (string.IsNullOrWhiteSpace(row.ModelImage) || string.IsNullOrWhiteSpace(row.ClothingImage)) continue;
                // Index counts prompts while number names the row: if only rows 1 and 3 are
                // filled, prompts 1 and 2 are titled with rows 1 and 3.
                int number = row.Index <= 0 ? rowPos + 1 : row.Index;
                result.Add(new PromptItem
                {
                    Index = result.Count + 1,
                    Prompt = BuildPrompt(ratio, row.Sku, row.Spec, row.Color),
                    ApiName = "gpt-image-2",
                    Ratio = ratio,
                    PixelSize = "",
                    Title = "实物第" + number + "行-" + ratio,
                    Sku = row.Sku ?? "",
                    Spec = row.Spec ?? "",
                    Color = row.Color ?? "",
                    ImagePaths = new List<string> { row.ModelImage, row.ClothingImage },
                    ImageLabels = new List<string> { "模特展示图", "衣物参考图" }
                });
            }
            return result;
        }

        public static string FirstSku(PhysicalImageDraft draft)
        {
            if (draft == null || draft.Rows == null) return "";
            foreach (PhysicalImageRowDraft row in draft.Rows)
            {
                if (row != null && !string.IsNullOrWhiteSpace(row.Sku)) return row.Sku;
            }
            return "";
        }

        private static string BuildPrompt(string ratio, string sku, string spec, string color)
        {
            List<string> lines = new List<string>();
            string identity = "衣物正反两面图案识别为款号为 " + (sku ?? "").Trim() + " 规格为 " + (spec ?? "").Trim() + " 颜色为 " + (color ?? "").Trim();
            // Any ratio other than 1:1 gets an extra clause forbidding a 1:1 canvas.
            lines.Add("画布比例必须严格为 " + ratio + "；画面要有拍摄视角变化，人物和镜头都可以变化" + (ratio == "1:1" ? "" : "；不要生成 1:1 比例"));
            lines.Add("基于上传的两张工程图片，分别是模特展示图衣物参考图");
            lines.Add("然后和衣物图片里面的衣物款式衣服纹路等进行合并融合");
            lines.Add("按照模特展示模特以及动作穿着衣服是图片的姿势，展示参考图中的衣物");
            lines.Add("要求和模特图图片保持一致，搭配得体，不能太过杂乱");
            lines.Add("同时避免幼稚的搭配和展示");
            lines.Add("且人体肢体不可以突破颈椎和大腿根部关节两条限制线");
            lines.Add("很好的可以把衣物展示的面料质感，版型设计感深底");
            lines.Add("图案里面隐藏着衣物的款号，规格，颜色" + identity);
            lines.Add("但是请记住款号规格和颜色不用再图片中显示，不要显示");
            lines.Add("删除掉图片中的花边文字信息");
            lines.Add("输出清晰真实的电商实物展示图");
            return string.Join("\n", lines.ToArray());
        }

        private static string NormalizeRatio(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "2:3";
            string[] parts = text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first ';' token is used. "3:4;1:1" gives 3:4, and "5:4;1:1" falls back to
            // 2:3 without trying the second token.
            string first = parts.Length > 0 ? parts[0].Trim() : text.Trim();
            if (first == "1:1" || first == "2:3" || first == "3:4") return first;
            return "2:3";
        }
    }
}
