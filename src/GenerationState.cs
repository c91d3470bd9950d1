using System.Collections.Generic;
using System.IO;

namespace AIModelStudioWpf
{
    /// <summary>
    /// In-memory state of a running generation task. It carries the API key and progress card,
    /// which TaskSnapshot does not.
    /// </summary>
    internal sealed class GenerationState
    {
        public string TaskId;
        public string Folder;
        public string OutputDir;
        public string ApiName;
        public string ApiKey;
        public string Sku;
        public string Ratio;
        public List<string> ImagePaths;
        public List<PromptItem> Prompts;
        public TaskProgressCard Card;
        public bool HasPromptPlan;
        public bool IsDetail;
        public bool IsMainImage;
        public bool IsPhysicalImage;
        public bool IsVideo;
        public bool AllowForcedGptModelImage;
        public bool CompletionSoundPlayed;
        // What the image engine reads besides the above. The window fills the texts of a model
        // task when it starts; the others keep their defaults unless a task sets them.
        public string Prompt;
        public string PixelSize;
        public string Model;
        public string ClothingText;
        public string ExtraText;
        public string PhotoStyle;
        public string PromptImageApi;
        public string PromptImageModel;
        public string PromptImagePath;
        public string PromptGenModel;
        public string ReferencePhase;
        public string ModelBoardImagePath;
        public string ModelImagePath;
        public string SecondModelImagePath;
        public string SecondaryPath;
        public string ReplaceBaseImagePath;
        public string ReplaceTargetImagePath;
        public string PhysicalInputPath;
        public string PhysicalProductTitle;
        public bool UsePromptImage;
        public bool AlternateSecondary;
        public int RequestTimeoutSeconds;
        public int Duration;
        public List<int> VideoDurations;
        public List<string> VideoPrompts;
        public PromptGenerateRunResult PromptRunResult;

        /// <summary>
        /// The first task image: the model front photo, or the first clothing photo when the task
        /// has no model photo. Read from ImagePaths, so a restored task has it too.
        /// </summary>
        public string Primary
        {
            get { return ImagePaths != null && ImagePaths.Count > 0 ? ImagePaths[0] : ""; }
        }

        /// <summary>The file the model task's planned prompts are written to, in its output folder.</summary>
        public string PromptWorkbookPath
        {
            get { return Path.Combine(OutputDir ?? "", "提示词.txt"); }
        }

        /// <summary>Shows a step's progress on its row, which stays running.</summary>
        public void ReportProgress(int index, string message)
        {
            if (Card != null) Card.UpdateRow(index, "生成中...", message, "");
        }
    }
}
