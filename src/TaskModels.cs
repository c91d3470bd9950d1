/*
 * A plain copy of a task's identifying fields and flags, matching GenerationState's but without
 * its card and engine inputs. It also holds a SubTaskSnapshot for each row, with that row's index,
 * status, error and path.
 */
using System.Collections.Generic;

namespace AIModelStudioWpf
{
    internal sealed class TaskSnapshot
    {
        public string TaskId;
        public string Folder;
        public string OutputDir;
        public string ApiName;
        public string Sku;
        public string Ratio;
        public List<string> ImagePaths;
        public List<PromptItem> Prompts;
        public bool HasPromptPlan;
        public bool IsDetail;
        public bool IsMainImage;
        public bool IsPhysicalImage;
        public bool IsVideo;
        public bool AllowForcedGptModelImage;
        public List<SubTaskSnapshot> Rows;
    }

    internal sealed class SubTaskSnapshot
    {
        public int Index;
        public string Status;
        public string Error;
        public string Path;
    }
}
