/*
 * Builds multimodal text-API requests from local image files plus an instruction text, then passes
 * them to RunTextApisWithFallbackAsync with a parser delegate that turns the returned content text
 * into a typed result. Detail recognition and pose planning each assemble an ordered list of
 * parts: for every usable image a text part and then the image part, and a closing instruction
 * text part last. Blank or nonexistent paths are skipped without error. The two
 * GenerateBananaAsync overloads forward to a fuller overload, fixing "1K" as an argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal static partial class ApiClient
    {
        /// <summary>
        /// Returns whatever ParseDetailRecognition produces from the content text of the call that
        /// RunTextApisWithFallbackAsync completes.
        /// </summary>
        private static async Task<DetailRecognitionResult> RecognizeDetailsAsync(string apiKey, string authToken, string appVersion, List<string> imagePaths, string sizeInfo)
        {
            var parts = new List<TextApiPart>();
            if (imagePaths == null)
                imagePaths = new List<string>();
            // The label uses the position in the original list, so skipped files leave gaps: if
            // image 2 of 3 is missing, the labels read 1 and 3.
            for (int i = 0; i < imagePaths.Count; i++)
            {
                string path = imagePaths[i];
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                parts.Add(TextPart("【图片" + (i + 1) + "】"));
                parts.Add(ImagePart(path));
            }

            // A null sizeInfo concatenates as empty text. This line is added after all images, so
            // it follows them in the request.
            string sizeLine = "模特最终拍摄尺码：" + sizeInfo + "码（你必须严格按此尺码分析，不可自行推断或更改尺码）\n" +
                "重要说明：红字拍摄尺码指模特实际穿着的尺码，配图中标注的尺码和尺码表，均为模特自身的尺码参数（胸围、腰围、肩宽等），用于判断服装与模特体型的匹配度。\n" +
                "细节图生成要求：生成的细节图中，如果需要特定尺码的参考标尺或测量标注，必须使用模特自身尺码的规格（例如模特穿M码，标注均按M码标尺，而不是按服装尺码标注）。";
            parts.Add(TextPart(sizeLine));

            // Passes CancellationToken.None, so unlike pose planning this call has no timeout of
            // its own. The log key is a timestamp only.
            return await RunTextApisWithFallbackAsync(apiKey, authToken, appVersion, parts, TextGenerationConfig(0.35, 40, 0.9, 5000), "细节识别", "detail_" + DateTime.Now.ToString(AppConstants.LogTimestampFormat), CancellationToken.None, call =>
            {
                return ParseDetailRecognition(call.ContentText);
            });
        }

        private static async Task<List<PosePlan>> IdeaPosesAsync(
            string apiKey,
            string authToken,
            string appVersion,
            List<PoseImageInput> imageInputs,
            int count,
            int backCount,
            string gender,
            string age,
            string gender2,
            string age2,
            string clothing,
            string extra,
            string photoStyle,
            bool hasScene,
            bool hasSecondModel,
            bool hasClothingBack)
        {
            // The instruction is built before the images are collected, but it is appended after
            // them.
            string instruction = BuildPosePlanInstruction(count, backCount, gender, age, gender2, age2, clothing, extra, photoStyle, hasScene, hasSecondModel, hasClothingBack);
            var parts = new List<TextApiPart>();
            if (imageInputs == null) imageInputs = new List<PoseImageInput>();
            foreach (var image in imageInputs)
            {
                if (image == null) continue;
                string path = image.Path;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                // A non-blank label is added directly before its image. Without one, the image
                // part stands alone.
                if (!string.IsNullOrWhiteSpace(image.Label))
                {
                    parts.Add(TextPart(image.Label));
                }
                parts.Add(ImagePart(path));
            }

            parts.Add(TextPart(instruction));

            // The five-minute limit covers the whole fallback run. The source is disposed only
            // after the awaited call finishes.
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
            {
                var token = cts.Token;
                // Logs the raw content and the parsed count against the requested count. The
                // parsed count can differ from count, because the list is returned as parsed.
                Func<TextApiCallResult, List<PosePlan>> posePlanParser = call =>
                {
                    ApiDebugLogger.Log(AppConstants.LogAreaAI, "姿势规划返回：" + call.ApiName + "\n" + call.ContentText);
                    List<PosePlan> parsed = ParsePosePlans(call.ContentText, count);
                    ApiDebugLogger.Log(AppConstants.LogAreaAI, "姿势规划解析完成：" + call.ApiName + "，需求 " + count + " 组，解析 " + parsed.Count + " 组");
                    return parsed;
                };

                return await RunTextApisWithFallbackAsync(
                    apiKey,
                    authToken,
                    appVersion,
                    parts,
                    TextGenerationConfig(1.0, 60, 0.9, BananaFastRetryThresholdMs),
                    "创意姿势生成",
                    "idea_" + DateTime.Now.ToString(AppConstants.LogTimestampFormat) + "_" + Guid.NewGuid().ToString("N"),
                    token,
                    posePlanParser);
            }
        }

        /// <summary>
        /// This overload passes null for the image labels.
        /// </summary>
        private static async Task<string> GenerateBananaAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string outputDir, int index)
        {
            return await GenerateBananaAsync(apiKey, imagePaths, prompt, ratio, outputDir, index, "1K", null);
        }

        private static async Task<string> GenerateBananaAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string outputDir, int index, List<string> imageLabels)
        {
            return await GenerateBananaAsync(apiKey, imagePaths, prompt, ratio, outputDir, index, "1K", imageLabels);
        }
    }
}
