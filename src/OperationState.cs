using System;
using System.Collections.Generic;

namespace AIModelStudioWpf
{
    /// <summary>
    /// The last session as OperationStateStore keeps it: the current draft of each generator,
    /// their draft histories, the task cards and the page that was open.
    /// </summary>
    internal sealed class OperationState
    {
        public string ActiveGenerator;
        public int DraftSerial;
        public DraftTask Current;
        public DetailDraft DetailCurrent;
        public MainImageDraft MainImageCurrent;
        public PhysicalImageDraft PhysicalImageCurrent;
        public VideoDraft VideoCurrent;
        public List<DraftTask> Drafts;
        public List<DetailDraft> DetailDrafts;
        public List<MainImageDraft> MainImageDrafts;
        public List<PhysicalImageDraft> PhysicalImageDrafts;
        public List<VideoDraft> VideoDrafts;
        public List<TaskSnapshot> Tasks;
    }

    /// <summary>
    /// One video draft: the materials, the script, the storyboard grid and the shots.
    /// </summary>
    internal sealed class VideoDraft
    {
        public string Title;
        public DateTime CreatedAt;
        public string Sku;
        public List<string> MaterialImages;
        public string Requirement;
        public string Ratio;
        public string Resolution;
        public string Mode;
        public string ScriptText;
        public string ScriptImprove;
        public string GridImprove;
        public string GridPrompt;
        public string ScriptJson;
        public string GridPath;
        public string ScriptVersionId;
        public string GridScriptVersionId;
        public List<string> ShotPaths;
        public string StatusText;
    }
}
