/*
 * Turns a main-image draft into a flat list of image prompts, one for each supported ratio of each
 * row that resolves to at least one reference file. Build walks the rows in order: NormalizeRatios
 * filters the row's ratio text, RowImages resolves its picks to existing files, and BuildPrompt
 * assembles the fixed Chinese instructions with the row's copy choice. Index runs 1, 2, 3 across
 * all rows, so it numbers prompts, not rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace AIModelStudioWpf
{
    internal static class MainImagePromptBuilder
    {
        public static List<PromptItem> Build(MainImageDraft draft, List<string> allImages)
        {
            List<PromptItem> result = new List<PromptItem>();
            if (draft == null || draft.Rows == null) return result;
            for (int rowPos = 0; rowPos < draft.Rows.Count; rowPos++)
            {
                MainImageRowDraft row = draft.Rows[rowPos];
                if (row == null) continue;
                List<string> ratios = NormalizeRatios(row.Ratios);
                List<string> images = RowImages(row.ReferenceMode, draft.ReferenceImages, allImages);
                // A row with no usable image or no supported ratio adds nothing, and the next
                // prompt's Index follows on without a gap.
                if (images.Count == 0 || ratios.Count == 0) continue;
                for (int i = 0; i < ratios.Count; i++)
                {
                    string ratio = ratios[i];
                    // All prompts of one row share the same images list object. A row whose Index
                    // is 0 or below is named by its position, so the third row with ratio 2:3 gets
                    // the title "主图第3行-2:3".
                    result.Add(new PromptItem
                    {
                        Index = result.Count + 1,
                        Prompt = BuildPrompt(row.Index <= 0 ? rowPos + 1 : row.Index, ratio, images.Count, row.CopyText, row.AiCopy),
                        ApiName = "gpt-image-2",
                        Ratio = ratio,
                        PixelSize = "",
                        Title = "主图第" + (row.Index <= 0 ? rowPos + 1 : row.Index) + "行-" + ratio,
                        ImagePaths = images
                    });
                }
            }
            return result;
        }

        private static string BuildPrompt(int index, string ratio, int referenceImageCount, string copyText, bool aiCopy)
        {
            bool hasCopy = !string.IsNullOrWhiteSpace(copyText);
            string common = "基于用户提供的 " + Math.Max(1, referenceImageCount) + " 张参考图，制作电商主图。画布比例必须严格为 " + ratio + "；不要擅自更换为其他比例。画面要有拍摄视角变化和高级光影，不能只是平铺同角度重复。";
            string danceRule = "不要让模特全身照正面并列；模特需要做跳舞、摆拍或灵动动作。动作表达青春活泼的情绪，可在舞蹈动作中搭配惊讶、喜悦、鄙夷等夸张表情，突出人物情绪和戏剧张力;主图、海报文字内容可参考用户提供的商品参考图信息。";
            // With neither AI copy nor typed copy, the prompt asks for the shown size instead of
            // text. Otherwise AI copy takes precedence over typed copy, which is quoted after
            // trimming.
            if (!aiCopy && !hasCopy) return common + "参考用户展示的正确展示尺寸。" + danceRule;
            string copy = aiCopy ? "同时自动制作适合电商商品主图的中文营销文案，要求简洁、有点击欲望，文字需要清晰排版在画面边缘安全区，不遮挡人物和商品。" : "画面上需要添加营销文案：“" + copyText.Trim() + "”，文字必须完整、清晰、排版美观，放在画布边缘安全区；不要遮挡人物脸部和商品主体。";
            return common + copy + "不要让模特全身照正面并列；模特需要做跳舞、摆拍或灵动动作。动作表达青春活泼的情绪，可在舞蹈动作中搭配惊讶、喜悦、鄙夷等夸张表情，突出人物情绪和戏剧张力;主图、海报文字内容可参考用户提供的商品参考图信息。";
        }

        private static List<string> NormalizeRatios(string text)
        {
            List<string> result = new List<string>();
            string[] supported = new string[] { "1:1", "2:3", "3:4" };
            // Output follows the supported order, not the input order: "3:4;1:1;5:4" gives 1:1
            // then 3:4. Tokens are not trimmed, so " 1:1" is dropped.
            HashSet<string> wanted = new HashSet<string>((text ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string item in supported)
            {
                if (wanted.Contains(item)) result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Each token's first number, as in the rows' "Image n", selects ReferenceImages[n-1]. Numbers
        /// past the list end and missing files are skipped. If nothing usable remains, up to three
        /// existing files from allImages are used instead.
        /// </summary>
        private static List<string> RowImages(string mode, List<string> referenceImages, List<string> allImages)
        {
            List<string> result = new List<string>();
            string[] tokens = (mode ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                Match match = Regex.Match(token, @"(\d+)");
                if (!match.Success) continue;
                int number;
                if (!int.TryParse(match.Groups[1].Value, out number)) continue;
                // With two reference images, a token holding 3 yields an empty path, which
                // AddIfExists skips.
                string path = referenceImages != null && referenceImages.Count >= number ? referenceImages[number - 1] : "";
                AddIfExists(result, path);
            }
            if (result.Count == 0 && allImages != null)
            {
                // The fallback takes up to three existing, distinct files in allImages order;
                // missing files are passed over and do not use up a place.
                for (int i = 0; i < allImages.Count && result.Count < 3; i++) AddIfExists(result, allImages[i]);
            }
            return result;
        }

        private static void AddIfExists(List<string> target, string path)
        {
            // Repeats are dropped, so two tokens naming the same picture add it once.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !target.Contains(path)) target.Add(path);
        }
    }
}
