// String table of the video and script requests. Each member holds its own name, except the
// media type, which StringContent must be able to parse, the auth scheme the other keyed routes
// send, the query that carries the task id, and the standard quality, which the window passes as
// "720P" (GUIDE.md, hidden strings).
namespace AIModelStudioWpf
{
    /// <summary>
    /// Going by the values, only ApiContentTypeJsonUtf8Parameter and VideoQualityStandardDisplay
    /// differ from their member names. Every other member, ApiAuthorizationScheme and
    /// VideoQueryIDQueryParameter included, holds its own name.
    /// </summary>
    internal static class PrivateSecrets
    {
        /// <summary>
        /// The scene script key and the Feature A log and message pieces are all plain names. Their
        /// labels, prefixes and suffixes contain no spacing or punctuation of their own.
        /// </summary>
        public const string TextApiSceneScript = "TextApiSceneScript";
        public const string FeatureALogBlockFinish = "FeatureALogBlockFinish";
        public const string FeatureALogBlockReason = "FeatureALogBlockReason";
        public const string FeatureALogBlockLabel = "FeatureALogBlockLabel";
        public const string FeatureALogBlockApiPrefix = "FeatureALogBlockApiPrefix";
        public const string FeatureALogBlockApiSuffix = "FeatureALogBlockApiSuffix";
        public const string FeatureALogBlockReasonPrefix = "FeatureALogBlockReasonPrefix";
        public const string FeatureALogBlockResponseSuffix = "FeatureALogBlockResponseSuffix";
        public const string FeatureABlockedPrefix = "FeatureABlockedPrefix";
        public const string FeatureAGenerationReasonPrefix = "FeatureAGenerationReasonPrefix";
        public const string FeatureAEmptyScriptLogMessage = "FeatureAEmptyScriptLogMessage";
        public const string FeatureAEmptyScriptMessage = "FeatureAEmptyScriptMessage";
        public const string FeatureALogRawLabel = "FeatureALogRawLabel";
        public const string FeatureALogRawMessage = "FeatureALogRawMessage";
        public const string FeatureALogBlockUsableSuffix = "FeatureALogBlockUsableSuffix";
        public const string FeatureAInvalidScriptMessage = "FeatureAInvalidScriptMessage";
        /// <summary>
        /// Neither of these is a ratio or a model value; each holds its own name.
        /// </summary>
        public const string PoseAspectRatioSquare = "PoseAspectRatioSquare";
        public const string BananaFastScenePose = "BananaFastScenePose";
        /// <summary>
        /// One member per video request field: client reference id, prompt, reference image URLs
        /// and length, followed by the quality members and then the ratio.
        /// </summary>
        public const string VideoRequestParamClientRefID = "VideoRequestParamClientRefID";
        public const string VideoRequestParamPrompt = "VideoRequestParamPrompt";
        public const string VideoRequestParamReferenceImageURLs = "VideoRequestParamReferenceImageURLs";
        public const string VideoRequestParamLength = "VideoRequestParamLength";
        public const string VideoQualityStandard = "VideoQualityStandard";
        /// <summary>
        /// The two standard-quality members differ: VideoQualityStandard holds its name, while this
        /// one holds 720P, so the two never compare equal.
        /// </summary>
        public const string VideoQualityStandardDisplay = "720P";
        public const string VideoQualityHighQuality = "VideoQualityHighQuality";
        public const string VideoRequestParamRatio = "VideoRequestParamRatio";
        /// <summary>
        /// The log, message and separator members from here on hold their own names, so separators
        /// such as LogApiMillisecondsSeparator are not punctuation.
        /// </summary>
        public const string LogVideoTaskRequest = "LogVideoTaskRequest";
        public const string LogVideoTaskRequestUrlPrefix = "LogVideoTaskRequestUrlPrefix";
        public const string LogVideoTaskRequestBodyPrefix = "LogVideoTaskRequestBodyPrefix";
        /// <summary>
        /// Holds its own name. That name is a single token of letters, so it parses as an
        /// authentication scheme.
        /// </summary>
        public const string ApiAuthorizationScheme = "ApiAuthorizationScheme";
        /// <summary>
        /// This value must parse as a media type, because the StringContent constructor throws on
        /// one that does not. When StringContent is also given an Encoding, it adds the charset
        /// itself, so the value needs no charset parameter.
        /// </summary>
        public const string ApiContentTypeJsonUtf8Parameter = "application/json";
        public const string LogVideoTaskCreateResponse = "LogVideoTaskCreateResponse";
        public const string LogApiElapsedPrefix = "LogApiElapsedPrefix";
        public const string LogApiMillisecondsSeparator = "LogApiMillisecondsSeparator";
        public const string LogApiStatusPrefix = "LogApiStatusPrefix";
        public const string LogApiBodyPrefix = "LogApiBodyPrefix";
        public const string VideoTaskSubmitFailedMessagePrefix = "VideoTaskSubmitFailedMessagePrefix";
        public const string FeatureGStatusCodeSuffix = "FeatureGStatusCodeSuffix";
        /// <summary>
        /// Each response field has one camel case and one snake case member. Both hold their names,
        /// so the two are distinct keys.
        /// </summary>
        public const string ApiResponseFieldTaskIDCamelCase = "ApiResponseFieldTaskIDCamelCase";
        public const string ApiResponseFieldTaskIDSnakeCase = "ApiResponseFieldTaskIDSnakeCase";
        public const string LogVideoTaskCreateException = "LogVideoTaskCreateException";
        public const string LogApiExceptionSeparator = "LogApiExceptionSeparator";
        /// <summary>
        /// Holds its own name rather than a query parameter name.
        /// </summary>
        public const string VideoQueryIDQueryParameter = "VideoQueryIDQueryParameter";
        public const string LogVideoTaskQuery = "LogVideoTaskQuery";
        public const string LogVideoTaskQueryMethodSuffix = "LogVideoTaskQueryMethodSuffix";
        public const string LogVideoTaskQueryResponse = "LogVideoTaskQueryResponse";
        public const string VideoQueryErrorPrefix = "VideoQueryErrorPrefix";
        public const string ApiResponseFieldStatusCamelCase = "ApiResponseFieldStatusCamelCase";
        public const string ApiResponseFieldStatusSnakeCase = "ApiResponseFieldStatusSnakeCase";
        /// <summary>
        /// The download log pieces, from the progress entry to the finished prefix, are plain names
        /// like the rest.
        /// </summary>
        public const string LogDownloadProgress = "LogDownloadProgress";
        public const string LogDownloadStartRequestPrefix = "LogDownloadStartRequestPrefix";
        public const string LogDownloadToPathSeparator = "LogDownloadToPathSeparator";
        public const string DownloadFailedMessagePrefix = "DownloadFailedMessagePrefix";
        public const string FeatureGStatusResponseSuffix = "FeatureGStatusResponseSuffix";
        public const string LogDownloadFinishedPrefix = "LogDownloadFinishedPrefix";
    }
}
