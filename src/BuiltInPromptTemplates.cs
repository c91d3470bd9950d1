namespace AIModelStudioWpf
{
    /// <summary>
    /// Keys of the detail-poster templates in the cloud prompt bundle: boards 1 to 6, then the
    /// titled and plain model boards.
    /// </summary>
    internal static class BuiltInPromptTemplates
    {
        public const string Template1 = "Template1";
        public const string Template2 = "Template2";
        public const string Template3 = "Template3";
        public const string Template4 = "Template4";
        public const string Template5 = "Template5";
        public const string Template6 = "Template6";
        public const string Template7 = "Template7";
        public const string Template8 = "Template8";
    }

    /// <summary>
    /// The reference tags a detail board can hold, as the detail page writes them: a model photo
    /// is Model1 followed by its number, the garment front and back photos are Clothing, and the
    /// detail photos are Other0.
    /// </summary>
    internal static class DetailReferenceModes
    {
        public const string FullPackage = "FullPackage";
        public const string Model1 = "模特实景图";
        public const string Model2 = "Model2";
        public const string Clothing = "服装正背图";
        public const string Clothing1 = "Clothing1";
        public const string Clothing2 = "Clothing2";
        public const string Other0 = "细节图";
    }
}
