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
        public string ActiveGenerator { get; set; }
        public int DraftSerial { get; set; }
        public DraftTask Current { get; set; }
        public DetailDraft DetailCurrent { get; set; }
        public MainImageDraft MainImageCurrent { get; set; }
        public PhysicalImageDraft PhysicalImageCurrent { get; set; }
        public VideoDraft VideoCurrent { get; set; }
        public List<DraftTask> Drafts { get; set; }
        public List<DetailDraft> DetailDrafts { get; set; }
        public List<MainImageDraft> MainImageDrafts { get; set; }
        public List<PhysicalImageDraft> PhysicalImageDrafts { get; set; }
        public List<VideoDraft> VideoDrafts { get; set; }
        public List<TaskSnapshot> Tasks { get; set; }
    }

    /// <summary>
    /// One video draft: the materials, the script, the storyboard grid and the shots.
    /// </summary>
    internal sealed class VideoDraft
    {
        public string Title { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Sku { get; set; }
        public List<string> MaterialImages { get; set; }
        public string Requirement { get; set; }
        public string Ratio { get; set; }
        public string Resolution { get; set; }
        public string Mode { get; set; }
        public string ScriptText { get; set; }
        public string ScriptImprove { get; set; }
        public string GridImprove { get; set; }
        public string GridPrompt { get; set; }
        public string ScriptJson { get; set; }
        public string GridPath { get; set; }
        public string ScriptVersionId { get; set; }
        public string GridScriptVersionId { get; set; }
        public List<string> ShotPaths { get; set; }
        public string StatusText { get; set; }
    }
}
