// String table of the image routes. Each member returns its own name; the members that build
// the request body, the address or the media type, and EmptyText, which the code compares as
// empty, hold the value their use needs (GUIDE.md, hidden strings).
namespace AIModelStudioWpf
{
    internal static partial class UiText
    {
        /// <summary>
        /// Comes after the model name that follows ModelPathPrefix, so "/models/" + model + this +
        /// key gives the path and query of the call. The key is placed into the query string as it
        /// is.
        /// </summary>
        public static string ApiKeyQuery() { return ":generateContent?key="; }
        /// <summary>
        /// Closes the parts array, the user content and the contents array that RequestBodyStart
        /// opened. It then opens generationConfig, which asks for both TEXT and IMAGE output, and
        /// imageConfig, and leaves the aspectRatio string open for the ratio, such as "1:1". It
        /// fits only after a finished part, one ending with TextPartEnd or InlineDataEnd.
        /// </summary>
        public static string AspectRatioField() { return "]}],\"generationConfig\":{\"responseModalities\":[\"TEXT\",\"IMAGE\"],\"imageConfig\":{\"aspectRatio\":\""; }
        public static string BackupFailedMessage() { return "BackupFailedMessage"; }
        public static string BackupFailedReason() { return "BackupFailedReason"; }
        public static string BackupFastReason() { return "BackupFastReason"; }
        public static string BackupModelLabel() { return "BackupModelLabel"; }
        public static string BackupSlowReason() { return "BackupSlowReason"; }
        public static string BananaBackupDoneTag() { return "BananaBackupDoneTag"; }
        public static string BananaBackupFailTag() { return "BananaBackupFailTag"; }
        public static string BananaFailTag() { return "BananaFailTag"; }
        public static string BananaFallbackTag() { return "BananaFallbackTag"; }
        public static string BananaFileTag() { return "BananaFileTag"; }
        public static string BananaForcedDoneTag() { return "BananaForcedDoneTag"; }
        public static string BananaForcedFailTag() { return "BananaForcedFailTag"; }
        public static string BananaForcedStartTag() { return "BananaForcedStartTag"; }
        public static string BananaHeadersTag() { return "BananaHeadersTag"; }
        public static string BananaImagePickTag() { return "BananaImagePickTag"; }
        public static string BananaNoFallbackTag() { return "BananaNoFallbackTag"; }
        public static string BananaPrimaryStartTag() { return "BananaPrimaryStartTag"; }
        public static string BananaRequestTag() { return "BananaRequestTag"; }
        public static string BananaResponseTag() { return "BananaResponseTag"; }
        public static string BananaSavedTag() { return "BananaSavedTag"; }
        public static string BananaUrlSavedTag() { return "BananaUrlSavedTag"; }
        public static string BananaUrlTag() { return "BananaUrlTag"; }
        public static string BodyLabel() { return "BodyLabel"; }
        public static string CandidateCountLabel() { return "CandidateCountLabel"; }
        public static string DefaultGptImageModel() { return "DefaultGptImageModel"; }
        /// <summary>
        /// The imageSize value placed between ImageSizeField and RequestBodyEnd when no other size
        /// is given.
        /// </summary>
        public static string DefaultImageSize() { return "1K"; }
        public static string ElapsedLabel() { return "ElapsedLabel"; }
        public static string EmptyText() { return ""; }
        public static string ErrorDetailSeparator() { return "ErrorDetailSeparator"; }
        public static string ErrorLabel() { return "ErrorLabel"; }
        public static string FallbackBackupLabel() { return "FallbackBackupLabel"; }
        public static string FallbackElapsedLabel() { return "FallbackElapsedLabel"; }
        public static string FallbackPrimaryLabel() { return "FallbackPrimaryLabel"; }
        public static string FieldsLabel() { return "FieldsLabel"; }
        public static string FilesLabel() { return "FilesLabel"; }
        public static string ForcedModelLabel() { return "ForcedModelLabel"; }
        public static string HasImageLabel() { return "HasImageLabel"; }
        public static string HttpErrorPrefix() { return "HttpErrorPrefix"; }
        /// <summary>
        /// Closes the aspectRatio string and opens imageSize. The size, such as "1K", follows, and
        /// RequestBodyEnd closes it.
        /// </summary>
        public static string ImageSizeField() { return "\",\"imageSize\":\""; }
        public static string IndexPrefix() { return "IndexPrefix"; }
        /// <summary>
        /// Closes the data string, the inlineData object and the part. The parts array stays open
        /// for another part or for AspectRatioField.
        /// </summary>
        public static string InlineDataEnd() { return "\"}}"; }
        /// <summary>
        /// Closes the mimeType string and opens the data string that holds the image content.
        /// </summary>
        public static string InlineDataSeparator() { return "\",\"data\":\""; }
        /// <summary>
        /// Starts an image part. Its leading comma means it can only follow an earlier part and
        /// never open the parts list. The media type, such as "image/png", follows, then
        /// InlineDataSeparator.
        /// </summary>
        public static string InlineDataStart() { return ",{\"inlineData\":{\"mimeType\":\""; }
        /// <summary>
        /// Content type of the assembled request body.
        /// </summary>
        public static string JsonContentType() { return "application/json"; }
        public static string JsonPathLabel() { return "JsonPathLabel"; }
        public static string KeyLabel() { return "KeyLabel"; }
        /// <summary>
        /// A further text part with a leading comma, such as a label placed after the prompt or
        /// before an image. TextPartEnd closes it.
        /// </summary>
        public static string LabelPartStart() { return ",{\"text\":\""; }
        public static string LengthLabel() { return "LengthLabel"; }
        public static string MimeTypeLabel() { return "MimeTypeLabel"; }
        public static string ModelLabel() { return "ModelLabel"; }
        /// <summary>
        /// The path is built as "/models/" + model + ApiKeyQuery + key. For example, model m and
        /// key k give "/models/m:generateContent?key=k".
        /// </summary>
        public static string ModelPathPrefix() { return "/models/"; }
        public static string NoFallbackSuffix() { return "NoFallbackSuffix"; }
        public static string NoImageMessage() { return "NoImageMessage"; }
        public static string NoneText() { return "NoneText"; }
        public static string OutputDirLabel() { return "OutputDirLabel"; }
        public static string PartIndexLabel() { return "PartIndexLabel"; }
        public static string PathLabel() { return "PathLabel"; }
        public static string PrimaryFailedReason() { return "PrimaryFailedReason"; }
        public static string PrimaryFastReason() { return "PrimaryFastReason"; }
        public static string PrimaryModelLabel() { return "PrimaryModelLabel"; }
        public static string PrimarySlowReason() { return "PrimarySlowReason"; }
        /// <summary>
        /// The first part, with no leading comma, so it must come straight after RequestBodyStart.
        /// The prompt text must already be JSON-escaped: a bare quote or backslash in it would end
        /// the string early and break the body.
        /// </summary>
        public static string PromptPartStart() { return "{\"text\":\""; }
        public static string RatioLabel() { return "RatioLabel"; }
        /// <summary>
        /// Closes the imageSize string, imageConfig, generationConfig and the root object, which
        /// ends the body.
        /// </summary>
        public static string RequestBodyEnd() { return "\"}}}"; }
        /// <summary>
        /// Opens the root object, the contents array, one user content and its parts array. Traced:
        /// this + PromptPartStart + "hi" + TextPartEnd + AspectRatioField + "1:1" + ImageSizeField
        /// + "1K" + RequestBodyEnd gives
        /// {"contents":[{"role":"user","parts":[{"text":"hi"}]}],"generationConfig":{…,"imageConfig":{"aspectRatio":"1:1","imageSize":"1K"}}}.
        /// </summary>
        public static string RequestBodyStart() { return "{\"contents\":[{\"role\":\"user\",\"parts\":["; }
        public static string StatusLabel() { return "StatusLabel"; }
        /// <summary>
        /// Closes the string and object of a text part. It ends both PromptPartStart and
        /// LabelPartStart parts.
        /// </summary>
        public static string TextPartEnd() { return "\"}"; }
        public static string ThoughtLabel() { return "ThoughtLabel"; }
        public static string UrlLabel() { return "UrlLabel"; }
        public static string YesText() { return "YesText"; }
    }
}
