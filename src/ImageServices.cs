using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AIModelStudioWpf
{
    /// <summary>What the model task's prompt step hands on: its titles and the item that overrides the plan.</summary>
    internal sealed class PromptGenerateRunResult
    {
        public string PromptShortTitle;
        public string PromptShortSummary;
        public string PlatformTitle;
        public string BilingualTitle;
        public string GeneratedImagePath;
        public PromptItem ItemOverride;
    }

    /// <summary>
    /// The storyboard reference image and the front and back prompts that go with it. A refused
    /// request leaves RequestAccepted false and the reason in ErrorMessage.
    /// </summary>
    internal sealed class GeneratedReferenceImageResult
    {
        public string ImagePath;
        public string ForwardEnglishPrompt;
        public string BackEnglishPrompt;
        public string ErrorMessage;
        public bool EnglishPromptReady;
        public bool RequestAccepted;
    }

    internal sealed class ImageReferenceSelection
    {
        public string PrimaryPath;
        public string BackupPath;
    }

    internal sealed class ImageApiRequest
    {
        public string Prompt;
    }

    internal static class ApiPromptBuilder
    {
        /// <summary>Adds the requirement after the prompt; a blank part is left out.</summary>
        public static string AppendRequirement(string prompt, string requirement)
        {
            if (string.IsNullOrWhiteSpace(requirement)) return prompt ?? "";
            if (string.IsNullOrWhiteSpace(prompt)) return requirement.Trim();
            return prompt.Trim() + "；" + requirement.Trim();
        }
    }

    /// <summary>The prompt file of a model task: one line per planned image.</summary>
    internal static class PromptTask
    {
        private const string Header = "序号\t标题\t提示词";

        public static void EnsureSheet(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path)) File.WriteAllText(path, Header + Environment.NewLine);
        }

        /// <summary>Writes the whole sheet, header first, over any earlier one.</summary>
        public static void Save(string path, List<PromptItem> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            List<string> lines = new List<string> { Header };
            foreach (PromptItem item in items ?? new List<PromptItem>())
                if (item != null) lines.Add(item.Index + "\t" + (item.Title ?? "") + "\t" + (item.Prompt ?? "").Replace("\r", " ").Replace("\n", " "));
            File.WriteAllLines(path, lines.ToArray());
        }
    }

    /// <summary>
    /// Chooses the reference of a result prompt and the prompt it goes out with. The image itself
    /// is made by ApiClient's routes.
    /// </summary>
    internal static class ImageGenService
    {
        /// <summary>
        /// The generated reference comes first, then the item's own image, then the first collected
        /// reference; the model board, or else the next collected reference, is the backup.
        /// </summary>
        public static ImageReferenceSelection SelectFluxReferenceByApi(string apiName, string preferredPath, string primaryPath, string boardPath, PromptItem item, List<string> collected)
        {
            List<string> candidates = new List<string> { preferredPath, primaryPath };
            if (collected != null) candidates.AddRange(collected);
            candidates.RemoveAll(string.IsNullOrWhiteSpace);
            ImageReferenceSelection selection = new ImageReferenceSelection { PrimaryPath = candidates.Count > 0 ? candidates[0] : "" };
            selection.BackupPath = !string.IsNullOrWhiteSpace(boardPath) ? boardPath : (candidates.Count > 1 ? candidates[1] : "");
            return selection;
        }

        /// <summary>The prompt with the clothing and the extra requirement added, as the image route gets it.</summary>
        public static ImageApiRequest BuildFluxRequestForApi(string apiName, string prompt, string primaryPath, string apiKey, string model, string outputDir, int timeoutSeconds, string extraText, string backupPath, string promptModel, string title, string background, string clothingText, int index, PromptItem item)
        {
            return new ImageApiRequest { Prompt = ApiPromptBuilder.AppendRequirement(ApiPromptBuilder.AppendRequirement(prompt, clothingText), extraText) };
        }
    }

    /// <summary>
    /// The model task's storyboard reference: the reference image goes through ApiClient's banana
    /// route with the key the window was given, and its prompts come from the local templates.
    /// </summary>
    internal sealed class PromptGenService
    {
        public delegate void TranslationProgressHandler(int finished, int total, string phase);

        private readonly AppConfig _config;

        public PromptGenService(AppConfig config)
        {
            _config = config ?? new AppConfig();
        }

        /// <summary>The instruction for the front or back views of the reference, from the cloud prompts.</summary>
        public static string Make4ViewReferenceInstruction(bool front)
        {
            return PromptTemplateStore.GetRequired(front ? "FLUX_REFERENCE_FRONT" : "FLUX_REFERENCE_BACK");
        }

        public async Task<GeneratedReferenceImageResult> GenerateFluxReferenceImageFullAsync(string frontInstruction, string backInstruction, string apiName, string model, string outputDir, string name, string ratio, string clothingText, string extraText, string photoStyle, string clothingFront, string clothingBack, string clothingFrontLabel, string clothingBackLabel, string primaryModel, string primaryModel2, string secondaryModel, string secondaryModel2, List<string> apiPaths, List<PoseImageInput> poseImages, PromptItem frontTemplate, PromptItem backTemplate, TranslationProgressHandler progress)
        {
            GeneratedReferenceImageResult result = new GeneratedReferenceImageResult();
            List<string> images = new List<string>();
            foreach (string path in new[] { clothingFront, clothingBack }) AddExisting(images, path);
            foreach (string path in apiPaths ?? new List<string>()) AddExisting(images, path);
            foreach (PoseImageInput input in poseImages ?? new List<PoseImageInput>()) AddExisting(images, input == null ? "" : input.Path);
            string prompt = Join(frontInstruction, backInstruction, clothingText, extraText, photoStyle, primaryModel, primaryModel2, secondaryModel, secondaryModel2);
            try
            {
                result.ImagePath = await ApiClient.GeneratePoseImageToPathAsync(_config.ApiKey, images, prompt, Path.Combine(outputDir, name + ".jpg"));
                result.RequestAccepted = true;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return result;
            }
            result.ForwardEnglishPrompt = frontTemplate == null ? "" : frontTemplate.Prompt;
            result.BackEnglishPrompt = backTemplate == null ? "" : backTemplate.Prompt;
            result.EnglishPromptReady = !string.IsNullOrWhiteSpace(result.ForwardEnglishPrompt);
            if (progress != null) progress(1, 1, "");
            return result;
        }

        /// <summary>The prompt that goes with the reference image: its local template with the models named.</summary>
        public Task<string> TranslateTTReferencePromptAsync(string clothingText, string model, string secondModel, string extraText, string apiName, string apiModel, string referenceImagePath, PromptItem template, TranslationProgressHandler progress)
        {
            string prompt = Join(template == null ? "" : template.Prompt, model, secondModel);
            if (progress != null) progress(1, 1, "TT");
            return Task.FromResult(prompt);
        }

        /// <summary>Uploads one image to the account's signed address and gives its public address.</summary>
        public async Task<string> PrepareImageReferenceAsync(string path, string name)
        {
            List<string> urls = await ApiClient.UploadImagesToAccountUrlsAsync(_config.AuthToken, name, new List<string> { path }, AuthGate.AppVersion, CancellationToken.None);
            return urls.Count > 0 ? urls[0] : "";
        }

        private static void AddExisting(List<string> images, string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && !images.Contains(path)) images.Add(path);
        }

        private static string Join(params string[] parts)
        {
            List<string> kept = new List<string>();
            foreach (string part in parts) if (!string.IsNullOrWhiteSpace(part)) kept.Add(part.Trim());
            return string.Join("；", kept.ToArray());
        }
    }
}
