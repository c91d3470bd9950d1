/*
 * The physical-photo job in two forms. PhysicalImageDraft and its PhysicalImageRowDraft rows are
 * the saved shape read by PhysicalImagePromptBuilder. PhysicalImageRowUi holds a row's WPF buttons
 * and text boxes together with the values they show.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace AIModelStudioWpf
{
    internal sealed class PhysicalImageDraft
    {
        public DateTime CreatedAt;
        public string Title = "";
        public List<PhysicalImageRowDraft> Rows = new List<PhysicalImageRowDraft>();
    }

    internal sealed class PhysicalImageRowDraft
    {
        public int Index;
        public string ModelImage = "";
        public string ClothingImage = "";
        /// <summary>
        /// Defaults to 2:3, which the builder also uses for blank or unsupported ratios.
        /// </summary>
        public string Ratios = "2:3";
        public string Sku = "";
        public string Spec = "";
        public string Color = "";
    }

    internal sealed class PhysicalImageRowUi
    {
        public int Index;
        public Button ModelButton;
        public Button ClothingButton;
        public Button RatioButton;
        public TextBox SkuBox;
        public TextBox SpecBox;
        public TextBox ColorBox;
        public string ModelImage = "";
        public string ClothingImage = "";
        public string RatioTag = "2:3";
        public string Sku = "";
        public string Spec = "";
        public string Color = "";
    }
}
