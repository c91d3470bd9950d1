namespace AIModelStudioWpf
{
    /// <summary>
    /// The text ids the window passes to Tx.Txt. Each holds its own name, except where the code
    /// needs a value it can work with (marked).
    /// </summary>
    internal static partial class UiText
    {
        public const string DefaultKeyType = "DefaultKeyType";
        public const string PleaseLoginFirst = "PleaseLoginFirst";
        public const string UsageLoading = "UsageLoading";
        public const string VideoKeyType = "VideoKeyType";
        public const string YuanUnit = "YuanUnit";
        public const string TokenUpdateTime = "TokenUpdateTime";
        public const string MetricPlaceholder = "MetricPlaceholder";
        public const string UsedPlaceholder = "UsedPlaceholder";
        public const string NoRecords = "NoRecords";
        // The model generator name that session restore and the generator checks compare with.
        public const string ModelGenerator = "Model";
        // The physical-image generator name that session restore and the task checks compare with.
        public const string PhysicalImageGenerator = "PhysicalImage";
        public const string SettingsSaved = "SettingsSaved";
        public const string AppTitle = "AppTitle";
        public const string ClickAddTask = "ClickAddTask";
        public const string CreateModelTask = "CreateModelTask";
        public const string ModelDraftTitle = "ModelDraftTitle";
        public const string DefaultTaskPrefix = "DefaultTaskPrefix";
        public const string ClickAddDetailTask = "ClickAddDetailTask";
        public const string CreateDetailTask = "CreateDetailTask";
        public const string EnterSkuFirst = "EnterSkuFirst";
        public const string PromptTitle = "PromptTitle";
        public const string DetailGeneratorTitle = "DetailGeneratorTitle";
        public const string ClickAddMainImageTask = "ClickAddMainImageTask";
        public const string CreateMainImageTask = "CreateMainImageTask";
        public const string MainImageDraftTitle = "MainImageDraftTitle";
    }
}
