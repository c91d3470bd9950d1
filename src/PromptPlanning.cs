/*
 * Declares plain data types shared by image, detail and video generation: PromptItem for one
 * planned image request, result holders for detail recognition, video tasks and video scripts, an
 * exception carrying a numeric status code, pose inputs, and PosePlan. None holds logic apart from
 * VideoTaskResult's status checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Imaging;

namespace AIModelStudioWpf
{
    /// <summary>
    /// All fields are public and stay null unless set. The builders here set Index, Prompt,
    /// ApiName, Ratio, PixelSize, Title and ImagePaths, and the physical builder also sets Sku,
    /// Spec, Color and ImageLabels.
    /// </summary>
    internal sealed class PromptItem
    {
        public int Index;
        public string Prompt;
        public string ApiName;
        public string Ratio;
        public string PixelSize;
        public string Title;
        public string Background;
        public string ResponseFormat;
        public int BoardIndex;
        public string Sku;
        public string Spec;
        public string Color;
        public List<string> ImagePaths;
        /// <summary>
        /// When set, ImageLabels runs parallel to ImagePaths: the physical builder gives two paths
        /// and two labels in the same order.
        /// </summary>
        public List<string> ImageLabels;
        // Read by the image engine: the reference paths it picks, the plan's description and
        // model, and the flags of a fixed or result prompt.
        public string Primary;
        public string Secondary;
        public string ExtraPrimary;
        public string ExtraSecondary;
        public string Description;
        public string Gender;
        public string Age;
        public string Label;
        public bool IsResultPrompt;
        public bool FixedPrompt;
    }

    internal sealed class DetailBoardSelection
    {
        public int BoardIndex;
        public string ReferenceMode;
    }

    internal sealed class DetailRecognitionResult
    {
        public string StyleName = "";
        public string Color = "";
        public string Fabric = "";
        public string Highlights = "";
        public string SizeInfo = "";
        public string SizeDetail = "";
    }

    internal sealed class VideoTaskResult
    {
        public bool Failed;
        public string TaskId = "";
        public string Status = "";
        public string VideoUrl = "";
        public string RawJson = "";
        public string ErrorMessage = "";

        /// <summary>Done: the query answered with a video to download.</summary>
        public bool IsSucceeded { get { return !Failed && !string.IsNullOrWhiteSpace(VideoUrl); } }
        /// <summary>
        /// Status is compared ignoring case, so "Canceled" and "CANCELED" both count; a null Status
        /// is not canceled.
        /// </summary>
        public bool IsCanceled { get { return string.Equals(Status, "canceled", System.StringComparison.OrdinalIgnoreCase); } }
        /// <summary>
        /// A canceled task is kept out of IsFailed even when Failed is set, so cancelling and
        /// failing can be told apart. A result with Failed unset and no VideoUrl is none of the
        /// three.
        /// </summary>
        public bool IsFailed { get { return Failed && !IsCanceled; } }
    }

    internal sealed class ApiResponseException : Exception
    {
        /// <summary>
        /// Stored as given, with no check on its value.
        /// </summary>
        public int StatusCode;

        public ApiResponseException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    internal sealed class VideoScriptResult
    {
        public string GridPrompt = "";
        public string ScriptJson = "";
        public string RawText = "";
    }

    internal sealed class PoseImageInput
    {
        public string Path;
        public string Label;
    }

    /// <summary>
    /// Every field except index is a string, so every pose attribute is free text.
    /// </summary>
    internal sealed class PosePlan
    {
        public int index;
        public string view;
        public string description;
        public string body_orientation;
        public string body_angle;
        public string face_direction;
        public string eye_direction;
        public string right_arm;
        public string left_arm;
        public string right_leg;
        public string left_leg;
        public string emotion;
        public string mouth;
        public string eyes;
        public string garment_style;
        public string fabric;
        public string upper_outline;
        public string lower_outline;
        public string hem_position;
        public string gravity_behavior;
        public string decorations;
        public string color_codes;
        public string shadow_highlight_colors;
        public string front_description;
        public string back_description;
        public string person_composition;
        public string task_goal;
        public string shooting_theme;
        public string image_atmosphere;
        public string garment_info;
        public string outfit_info;
        public string action_expression;
        public string model_angle;
        public string camera_angle;
        public string photography_style;
    }
}
