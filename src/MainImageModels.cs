/*
 * One main-image job in three shapes. MainImageDraft and its MainImageRowDraft rows are the saved
 * form that MainImagePromptBuilder turns into prompts. MainImageRowUi pairs a row's WPF controls
 * with the tag strings they show.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace AIModelStudioWpf
{
    internal sealed class MainImageDraft
    {
        public DateTime CreatedAt;
        public string Title = "";
        public string Sku = "";
        public List<string> ReferenceImages = new List<string>();
        public List<MainImageRowDraft> Rows = new List<MainImageRowDraft>();
    }

    internal sealed class MainImageRowDraft
    {
        public int Index;
        public bool AiCopy;
        public string ReferenceMode = "";
        /// <summary>
        /// Holds ';'-separated ratios. The builder keeps only 1:1, 2:3 and 3:4, and the state store
        /// treats plain "1:1" as untouched.
        /// </summary>
        public string Ratios = "1:1";
        public string CopyText = "";
    }

    internal sealed class MainImageRowUi
    {
        public int Index;
        public bool AiCopy;
        public TextBox TitleBox;
        public Button ReferenceButton;
        public Button RatioButton;
        public TextBox CopyBox;
        public CheckBox AiCopyBox;
        public string ReferenceTag = "";
        public string RatioTag = "1:1";
        public string CopyText = "";
    }
}
