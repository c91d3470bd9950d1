using System.Collections.Generic;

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
    }
}
