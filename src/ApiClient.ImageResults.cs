/*
 * Turns image-generation API responses into saved image files, and computes the size strings sent
 * with requests. The size helpers read an explicit pixel size or a ratio, fall back to 3:4, and
 * return a "WxH" string. That string is either scaled to a target edge or found by searching
 * 16-pixel steps within fixed area and aspect limits. Response parsing deserializes the JSON,
 * walks its dictionaries and arrays, and collects every base64-shaped string under a known image
 * key; the longest candidate wins, and a raw text scan is used when the walk finds none. Saving
 * cleans and decodes the base64, picks the extension from the leading bytes, writes a uniquely
 * named file and then validates it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal static partial class ApiClient
    {
        /// <summary>
        /// Scales the source aspect so its longer side equals targetLongEdge. For example,
        /// 3000x4000 with a target of 2048 gives a scale of 0.512, so the result is "1536x2048". A
        /// non-positive side switches to 3:4, and each side stays at least 1 after rounding. No
        /// 16-pixel snapping or area limit is applied here.
        /// </summary>
        private static string ScaleToLongEdge(int sourceWidth, int sourceHeight, int targetLongEdge)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                sourceWidth = 3;
                sourceHeight = 4;
            }

            int sourceLongEdge = Math.Max(sourceWidth, sourceHeight);
            // The division is done in double because integer division would give 0 whenever the
            // target is shorter than the source long edge.
            double scale = (double)targetLongEdge / sourceLongEdge;
            int width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
            int height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
            return width + "x" + height;
        }

        /// <summary>
        /// Takes the aspect from a pixel size found in sourceSize first, then from the ratio
        /// string, then from a 3:4 default. Only proportions matter, so "1024x1536" and "2x3" give
        /// the same output for the same targetShortEdge.
        /// </summary>
        private static string NormalizeGptImage2Size(string sourceSize, string ratio, int targetShortEdge)
        {
            int width;
            int height;
            if (!TryParsePixelSize(sourceSize, out width, out height))
            {
                if (!TryParseRatioSize(ratio, out width, out height))
                {
                    width = 3;
                    height = 4;
                }
            }

            return ScaleToGptImage2ShortEdge(width, height, targetShortEdge);
        }

        /// <summary>
        /// Resolves the aspect the same way as NormalizeGptImage2Size. Instead of scaling to a
        /// given edge, it searches for the largest allowed size with that aspect.
        /// </summary>
        private static string NormalizeGptImage2Size4K(string sourceSize, string ratio)
        {
            int width;
            int height;
            if (!TryParsePixelSize(sourceSize, out width, out height))
            {
                if (!TryParseRatioSize(ratio, out width, out height))
                {
                    width = 3;
                    height = 4;
                }
            }

            return BestGptImage2Size(width, height);
        }

        /// <summary>
        /// Brute-force search over every width and height that are multiples of 16 up to 3840, with
        /// the long side at most three times the short and the area inside the fixed bounds. The
        /// largest-area size whose aspect is within 0.001 of the source wins. For 3:4 that is
        /// "2448x3264": the next exact multiple, 2496x3328, is over the area bound, and no
        /// non-exact size comes within 0.001. If no size matches the aspect, the largest area
        /// overall is returned, with ties broken by closer aspect.
        /// </summary>
        private static string BestGptImage2Size(int sourceWidth, int sourceHeight)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                sourceWidth = 3;
                sourceHeight = 4;
            }

            // The target aspect is width divided by height, so portrait sources give values below
            // 1.
            double targetRatio = (double)sourceWidth / sourceHeight;
            // These starting values are replaced by the first size that passes the area check.
            int bestWidth = 1024;
            int bestHeight = 1024;
            int bestArea = 0;
            double bestRatioError = double.MaxValue;
            int bestExactRatioWidth = 0;
            int bestExactRatioHeight = 0;
            int bestExactRatioArea = 0;

            for (int width = 16; width <= 3840; width += 16)
            {
                // minHeight is width/3 rounded up to a multiple of 16, which keeps landscape
                // shapes at most 3:1. maxHeight caps portrait shapes at 1:3 and at 3840.
                int minHeight = (int)Math.Ceiling(width / 3.0 / 16.0) * 16;
                int maxHeight = Math.Min(3840, width * 3);
                for (int height = minHeight; height <= maxHeight; height += 16)
                {
                    int area = width * height;
                    // Sizes whose area falls outside the two fixed bounds are skipped. The bounds
                    // are the same as the pixel budget in ScaleToGptImage2ShortEdge.
                    if (area < 655360 || area > 8294400)
                    {
                        continue;
                    }

                    // The error compares ratios, not pixels, so the same 0.001 tolerance means
                    // fewer pixels of slack for small sizes than for large ones.
                    double ratioError = Math.Abs((double)width / height - targetRatio);
                    if (ratioError <= 0.001 && area > bestExactRatioArea)
                    {
                        bestExactRatioArea = area;
                        bestExactRatioWidth = width;
                        bestExactRatioHeight = height;
                    }

                    // The fallback favours area first and uses the aspect only to choose between
                    // sizes of equal area.
                    if (area > bestArea || (area == bestArea && ratioError < bestRatioError))
                    {
                        bestArea = area;
                        bestRatioError = ratioError;
                        bestWidth = width;
                        bestHeight = height;
                    }
                }
            }

            // bestExactRatioArea stays 0 only when no in-bounds size matched the aspect within
            // 0.001. In that case the returned shape follows area, not the source aspect.
            if (bestExactRatioArea > 0)
            {
                return bestExactRatioWidth + "x" + bestExactRatioHeight;
            }

            return bestWidth + "x" + bestHeight;
        }

        /// <summary>
        /// Reduces the format option to one of two values. Blank input, or "b64" or "b64_json" in
        /// any case, gives "b64_json"; every other value gives "url".
        /// </summary>
        private static string NormalizeGptImageResponseFormat(string responseFormat)
        {
            string value = string.IsNullOrWhiteSpace(responseFormat) ? "b64_json" : responseFormat.Trim();
            if (string.Equals(value, "b64", StringComparison.OrdinalIgnoreCase))
            {
                return "b64_json";
            }

            if (string.Equals(value, "b64_json", StringComparison.OrdinalIgnoreCase))
            {
                return "b64_json";
            }

            return "url";
        }

        private static bool TryParsePixelSize(string value, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Finds the first "WxH" pattern anywhere in the text. Each side has 2 to 5 digits, and
            // spaces around the x and either case of x are allowed, so "size: 1024 X 1536px"
            // parses to 1024 and 1536.
            Match match = Regex.Match(value.Trim(), @"(\d{2,5})\s*x\s*(\d{2,5})", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return false;
            }

            // A zero side such as "00x512" returns false. When false is returned, width may
            // already hold a parsed value.
            return int.TryParse(match.Groups[1].Value, out width)
                && int.TryParse(match.Groups[2].Value, out height)
                && width > 0
                && height > 0;
        }

        /// <summary>
        /// Unlike TryParsePixelSize, the whole trimmed string must be the ratio: 1 to 4 digits,
        /// then ':' or a lowercase 'x', then 1 to 4 digits. "16 : 9" passes because inner spaces
        /// are allowed, but "16X9" fails because this match is case-sensitive.
        /// </summary>
        private static bool TryParseRatioSize(string value, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            Match match = Regex.Match(value.Trim(), @"^\s*(\d{1,4})\s*[:x]\s*(\d{1,4})\s*$");
            if (!match.Success)
            {
                return false;
            }

            return int.TryParse(match.Groups[1].Value, out width)
                && int.TryParse(match.Groups[2].Value, out height)
                && width > 0
                && height > 0;
        }

        /// <summary>
        /// Fixes the short edge at targetShortEdge snapped to 16, scales the long edge to the
        /// source aspect and snaps it too, then clamps it and steps it into the area bounds.
        /// Orientation is restored at the end. For example, 3:4 with a target of 1024 gives a long
        /// edge of round(4*1024/3) = 1365, snapped to 1360, so the result is "1024x1360".
        /// </summary>
        private static string ScaleToGptImage2ShortEdge(int sourceWidth, int sourceHeight, int targetShortEdge)
        {
            int sourceShortEdge = Math.Min(sourceWidth, sourceHeight);
            int sourceLongEdge = Math.Max(sourceWidth, sourceHeight);
            if (sourceShortEdge <= 0 || sourceLongEdge <= 0)
            {
                sourceWidth = 3;
                sourceHeight = 4;
                sourceShortEdge = 3;
                sourceLongEdge = 4;
            }

            int width = RoundToMultiple(targetShortEdge, 16);
            int height = RoundToMultiple((int)Math.Round((double)sourceLongEdge * width / sourceShortEdge), 16);
            // This keeps height as the long side even when snapping would make it shorter than
            // width, so the swap at the end stays correct.
            height = Math.Max(width, height);

            // Clamp the long edge to 3840 and to three times the short edge.
            height = Math.Min(3840, Math.Min(height, width * 3));

            // If rounding pushed the output outside the API pixel budget, step
            // the long edge by 16px until it fits.
            int area = width * height;
            // Growing stops at the clamp limit, so the area can stay below the bound when that
            // limit is reached first.
            while (area < 655360 && height < Math.Min(3840, width * 3))
            {
                height += 16;
                area = width * height;
            }
            // Shrinking stops once the long edge equals the short edge. The short edge is never
            // reduced, so a large targetShortEdge can still leave the area above the bound.
            while (area > 8294400 && height > width)
            {
                height -= 16;
                area = width * height;
            }

            // Square and portrait sources keep the short edge as the width; landscape sources swap
            // the edges so the long one is the width.
            return sourceWidth <= sourceHeight ? width + "x" + height : height + "x" + width;
        }

        /// <summary>
        /// Rounds to the nearest multiple but never returns less than one multiple: (1365, 16)
        /// gives 1360 and (5, 16) gives 16, not 0. A multiple of 1 or less returns the value
        /// unchanged.
        /// </summary>
        private static int RoundToMultiple(int value, int multiple)
        {
            if (multiple <= 1)
            {
                return value;
            }
            // Math.Round rounds exact halves to even, so (24, 16) and (40, 16) both give 32.
            int rounded = (int)Math.Round(value / (double)multiple) * multiple;
            return Math.Max(multiple, rounded);
        }

        /// <summary>
        /// Returns the data of the largest base64 candidate. If there is none, it scans the text
        /// for a data value after an "inlineData" marker, then after an "inline_data" marker. The
        /// marker scans accept any string without the base64 shape check. The method returns ""
        /// rather than throwing when nothing is found.
        /// </summary>
        private static string ExtractBananaImage(string json)
        {
            ImageBase64Candidate selected = SelectLargestBase64Image(json);
            if (selected != null && !string.IsNullOrWhiteSpace(selected.Data))
            {
                return selected.Data;
            }

            string extracted = ExtractJsonStringAfterMarker(json, "\"inlineData\"", "data");
            if (string.IsNullOrEmpty(extracted))
            {
                extracted = ExtractJsonStringAfterMarker(json, "\"inline_data\"", "data");
            }
            if (string.IsNullOrEmpty(extracted))
            {
                extracted = ExtractLargestBase64Image(json);
            }
            return extracted;
        }

        /// <summary>
        /// Prefers the MIME type stored with the largest candidate. A candidate only gets one from
        /// a mimeType or mime_type field next to it during the tree walk, so raw-scan candidates
        /// have none. Otherwise the JSON is parsed again and the first inline MIME type in
        /// depth-first order is returned, or "" for blank or unparsable input.
        /// </summary>
        private static string ExtractBananaInlineMimeType(string json)
        {
            ImageBase64Candidate selected = SelectLargestBase64Image(json);
            if (selected != null && !string.IsNullOrWhiteSpace(selected.MimeType))
            {
                return selected.MimeType;
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return "";
            }

            try
            {
                object root = Json.DeserializeObject(json);
                return FindInlineImageMimeType(root);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Only a strictly longer candidate replaces the current pick, so the earliest of
        /// equal-length candidates wins. Returns null when the list is empty.
        /// </summary>
        private static ImageBase64Candidate SelectLargestBase64Image(string json)
        {
            List<ImageBase64Candidate> candidates = CollectBase64ImageCandidates(json);
            if (candidates.Count == 0)
            {
                return null;
            }

            ImageBase64Candidate selected = candidates[0];
            for (int i = 1; i < candidates.Count; i++)
            {
                if (candidates[i].NormalizedLength > selected.NormalizedLength)
                {
                    selected = candidates[i];
                }
            }
            return selected;
        }

        /// <summary>
        /// Runs the whole parse and walk again just to count, so each call deserializes the JSON
        /// anew.
        /// </summary>
        private static int Base64ImageCandidateCount(string json)
        {
            return CollectBase64ImageCandidates(json).Count;
        }

        /// <summary>
        /// Parse failures are swallowed and, like an empty walk, lead to the raw text scan, so
        /// malformed or cut-off JSON can still yield candidates. Blank input returns an empty list.
        /// </summary>
        private static List<ImageBase64Candidate> CollectBase64ImageCandidates(string json)
        {
            List<ImageBase64Candidate> results = new List<ImageBase64Candidate>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return results;
            }

            try
            {
                object root = Json.DeserializeObject(json);
                // The walk starts with no key, path "$", partIndex -1 and no thought flag. The
                // parsed tree is read as dictionaries and object arrays.
                CollectBase64ImageCandidates(root, "", "$", results, -1, false);
            }
            catch { }

            // The raw scan runs only when the tree walk found nothing, so candidates from the two
            // sources are never mixed.
            if (results.Count == 0)
            {
                CollectRawBase64ImageCandidates(json, results);
            }

            return results;
        }

        /// <summary>
        /// Depth-first walk over the parsed tree. In a dictionary, each of the seven image keys
        /// whose value passes the base64 shape check becomes a candidate, carrying that
        /// dictionary's mimeType or mime_type. Every entry is then recursed into, except for
        /// skipped subtrees. Arrays pass their key down to their elements, and a bare string
        /// becomes a candidate only when the key it came from is an image key.
        /// </summary>
        private static void CollectBase64ImageCandidates(object value, string key, string path, List<ImageBase64Candidate> results, int partIndex, bool inheritedThought)
        {
            if (value == null)
            {
                return;
            }

            Dictionary<string, object> dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                object thoughtValue;
                // A truthy thought flag on any ancestor marks every candidate below it, because
                // isThought is passed down the recursion.
                bool isThought = inheritedThought || (dict.TryGetValue("thought", out thoughtValue) && IsTruthy(thoughtValue));
                string[] imageKeys = new string[] { "b64_json", "image_base64", "imageBase64", "bytes", "content", "base64", "data" };
                for (int i = 0; i < imageKeys.Length; i++)
                {
                    string imageKey = imageKeys[i];
                    // TryReadBase64Field returns "" for values that fail the shape check, so a
                    // short "content" text or a nested object under "data" adds nothing here.
                    string field = TryReadBase64Field(dict, imageKey);
                    if (!string.IsNullOrWhiteSpace(field))
                    {
                        AddBase64ImageCandidate(results, field, ReadImageMimeType(dict), JoinJsonPath(path, imageKey), imageKey, partIndex, isThought);
                    }
                }

                foreach (KeyValuePair<string, object> pair in dict)
                {
                    // Strings under thoughtSignature and usage are never searched, so long values
                    // there cannot become candidates.
                    if (pair.Key == "thoughtSignature" || pair.Key == "usage")
                    {
                        continue;
                    }
                    // String values under image keys were already handled by the loop above;
                    // recursing into them would add each one twice.
                    if (IsLikelyImageBase64Key(pair.Key) && pair.Value is string)
                    {
                        continue;
                    }
                    CollectBase64ImageCandidates(pair.Value, pair.Key, JoinJsonPath(path, pair.Key), results, partIndex, isThought);
                }
                return;
            }

            object[] list = value as object[];
            if (list != null)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    // Only elements of a "parts" array set partIndex; other arrays pass down the
                    // enclosing index. For example,
                    // $.candidates[0].content.parts[2].inlineData.data gets partIndex 2.
                    int nextPartIndex = string.Equals(key, "parts", StringComparison.OrdinalIgnoreCase) ? i : partIndex;
                    CollectBase64ImageCandidates(list[i], key, path + "[" + i + "]", results, nextPartIndex, inheritedThought);
                }
                return;
            }

            string text = value as string;
            // Reached for strings inside arrays under an image key, such as "data": ["..."].
            // Numbers and booleans give null here, which fails the check, and these candidates
            // carry no MIME type.
            if (IsLikelyImageBase64Key(key) && LooksLikeBase64ImagePayload(text))
            {
                AddBase64ImageCandidate(results, text, "", path, key, partIndex, inheritedThought);
            }
        }

        /// <summary>
        /// Text-only fallback. For each image key in turn, it pulls every quoted string that
        /// follows the quoted key and keeps those that pass the shape check. Candidates get a
        /// "$raw.key[i]" path, no MIME type, partIndex -1 and no thought flag, so thought parts are
        /// not told apart here.
        /// </summary>
        private static void CollectRawBase64ImageCandidates(string json, List<ImageBase64Candidate> results)
        {
            string[] keys = new string[] { "b64_json", "image_base64", "imageBase64", "bytes", "content", "base64", "data" };
            for (int k = 0; k < keys.Length; k++)
            {
                string key = keys[k];
                // Quoting the key means it matches only as a whole JSON name, not as part of a
                // longer key.
                List<string> values = ExtractJsonStringValues(json, "\"" + key + "\"");
                for (int i = 0; i < values.Count; i++)
                {
                    if (LooksLikeBase64ImagePayload(values[i]))
                    {
                        AddBase64ImageCandidate(results, values[i], "", "$raw." + key + "[" + i + "]", key, -1, false);
                    }
                }
            }
        }

        /// <summary>
        /// Blank data is dropped. Null metadata becomes "", so consumers never need a null check,
        /// and the length used for ranking is computed once here.
        /// </summary>
        private static void AddBase64ImageCandidate(List<ImageBase64Candidate> results, string data, string mimeType, string path, string key, int partIndex, bool isThought)
        {
            if (results == null || string.IsNullOrWhiteSpace(data))
            {
                return;
            }
            results.Add(new ImageBase64Candidate
            {
                Data = data,
                MimeType = mimeType ?? "",
                Path = path ?? "",
                Key = key ?? "",
                PartIndex = partIndex,
                IsThought = isThought,
                NormalizedLength = GetNormalizedBase64Length(data)
            });
        }

        /// <summary>
        /// The camelCase field wins; mime_type is read only when mimeType is missing or blank.
        /// </summary>
        private static string ReadImageMimeType(Dictionary<string, object> data)
        {
            string mimeType = ReadStringField(data, "mimeType");
            if (string.IsNullOrWhiteSpace(mimeType))
            {
                mimeType = ReadStringField(data, "mime_type");
            }
            return mimeType;
        }

        /// <summary>
        /// Builds dotted paths: ("$", "data") gives "$.data". A blank parent returns just the key,
        /// and a blank key leaves the path unchanged.
        /// </summary>
        private static string JoinJsonPath(string path, string key)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return key ?? "";
            }
            if (string.IsNullOrWhiteSpace(key))
            {
                return path;
            }
            return path + "." + key;
        }

        /// <summary>
        /// Accepts a real bool, or any value whose string form is "true" in any case or exactly
        /// "1". "yes", 2 and null are false.
        /// </summary>
        private static bool IsTruthy(object value)
        {
            if (value == null)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            string text = Convert.ToString(value);
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1";
        }

        /// <summary>
        /// Depth-first search for the first inlineData or inline_data object whose data passes the
        /// base64 shape check, returning its mimeType or mime_type. If such an object has no MIME
        /// field, "" is returned from that dictionary, and the caller's loop treats it as not found
        /// and moves on to later siblings.
        /// </summary>
        private static string FindInlineImageMimeType(object value)
        {
            if (value == null)
            {
                return "";
            }

            Dictionary<string, object> dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                object container;
                // When both keys are present, only inlineData is examined here.
                if (dict.TryGetValue("inlineData", out container) || dict.TryGetValue("inline_data", out container))
                {
                    Dictionary<string, object> inline = container as Dictionary<string, object>;
                    if (inline != null)
                    {
                        string data = TryReadBase64Field(inline, "data");
                        if (!string.IsNullOrWhiteSpace(data))
                        {
                            string mimeType = ReadStringField(inline, "mimeType");
                            if (string.IsNullOrWhiteSpace(mimeType))
                            {
                                mimeType = ReadStringField(inline, "mime_type");
                            }
                            return mimeType;
                        }
                    }
                }

                foreach (KeyValuePair<string, object> pair in dict)
                {
                    // Subtrees under a data key are skipped along with usage and thoughtSignature,
                    // so an inline object nested under "data" is never found.
                    if (pair.Key == "data" || pair.Key == "usage" || pair.Key == "thoughtSignature")
                    {
                        continue;
                    }
                    string mimeType = FindInlineImageMimeType(pair.Value);
                    if (!string.IsNullOrWhiteSpace(mimeType))
                    {
                        return mimeType;
                    }
                }
                return "";
            }

            object[] list = value as object[];
            if (list != null)
            {
                foreach (object item in list)
                {
                    string mimeType = FindInlineImageMimeType(item);
                    if (!string.IsNullOrWhiteSpace(mimeType))
                    {
                        return mimeType;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// A null dictionary or a missing key gives "". Any other value goes through
        /// Convert.ToString, so numbers come back as text.
        /// </summary>
        private static string ReadStringField(Dictionary<string, object> data, string key)
        {
            if (data == null)
            {
                return "";
            }
            object value;
            return data.TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// Uses the same largest-candidate search as the other extractors, with no handling
        /// specific to one provider.
        /// </summary>
        private static string ExtractGptBase64(string json)
        {
            return ExtractLargestBase64Image(json);
        }

        private static string ExtractLargestBase64Image(string json)
        {
            ImageBase64Candidate selected = SelectLargestBase64Image(json);
            return selected == null ? "" : selected.Data;
        }

        /// <summary>
        /// Despite its name, this returns the largest candidate, not the first one in document
        /// order.
        /// </summary>
        private static string ExtractFirstBase64Image(string json)
        {
            return ExtractLargestBase64Image(json);
        }

        /// <summary>
        /// Works on a tree that is already parsed and starts at path "$" with the given key, so a
        /// bare string root counts only when key is an image key. The strictly longest candidate
        /// wins and ties keep the earliest. There is no raw text fallback, and "" is returned when
        /// nothing is found.
        /// </summary>
        private static string FindBase64Image(object value, string key)
        {
            List<ImageBase64Candidate> candidates = new List<ImageBase64Candidate>();
            CollectBase64ImageCandidates(value, key, "$", candidates, -1, false);
            if (candidates.Count == 0)
            {
                return "";
            }
            ImageBase64Candidate selected = candidates[0];
            for (int i = 1; i < candidates.Count; i++)
            {
                if (candidates[i].NormalizedLength > selected.NormalizedLength)
                {
                    selected = candidates[i];
                }
            }
            return selected.Data;
        }

        /// <summary>
        /// Returns the value's string form only if it passes the shape check. A missing key, a
        /// short string or a non-string value gives "".
        /// </summary>
        private static string TryReadBase64Field(Dictionary<string, object> data, string key)
        {
            if (data == null)
            {
                return "";
            }
            object value;
            if (!data.TryGetValue(key, out value))
            {
                return "";
            }
            string text = Convert.ToString(value);
            return LooksLikeBase64ImagePayload(text) ? text : "";
        }

        /// <summary>
        /// Exact, case-sensitive match against the same seven keys the collectors use, so "Data" or
        /// "B64_JSON" do not count.
        /// </summary>
        private static bool IsLikelyImageBase64Key(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }
            return key == "data" || key == "b64_json" || key == "image_base64" || key == "imageBase64" || key == "bytes" || key == "content" || key == "base64";
        }

        /// <summary>
        /// A cheap shape test, not a decode. A data:image/ prefix passes at once; otherwise the
        /// trimmed text must be at least 120 characters, and its first 512 characters may only be
        /// standard or URL-safe base64 characters, '=' or line breaks.
        /// </summary>
        private static bool LooksLikeBase64ImagePayload(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string text = value.Trim();
            if (text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (text.Length < 120)
            {
                return false;
            }
            // Characters after position 512 are never inspected, so a long string with a valid
            // start passes whatever follows.
            int inspect = Math.Min(text.Length, 512);
            for (int i = 0; i < inspect; i++)
            {
                char c = text[i];
                if ((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') ||
                    c == '+' || c == '/' || c == '-' || c == '_' || c == '=' || c == '\r' || c == '\n')
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Ranking length: counts non-whitespace characters after any data:image header, rounded up
        /// to a multiple of 4 as padding would. For example, "abc\nde" counts 5 and ranks as 8.
        /// This makes ranking follow the decoded size rather than line breaks or the header.
        /// </summary>
        private static int GetNormalizedBase64Length(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0;
            }

            string text = value.Trim();
            int start = 0;
            // The header is cut at the first comma only when the text starts with data:image/. A
            // comma in plain base64 text does not shift the start.
            int comma = text.IndexOf(',');
            if (text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            {
                start = comma + 1;
            }

            int length = 0;
            for (int i = start; i < text.Length; i++)
            {
                if (!char.IsWhiteSpace(text[i]))
                {
                    length++;
                }
            }

            int remainder = length % 4;
            if (remainder > 0)
            {
                length += 4 - remainder;
            }
            return length;
        }

        /// <summary>
        /// Parses the response and returns the first URL that FindImageUrl accepts in depth-first
        /// order. Returns "" for blank input, a parse failure or no match.
        /// </summary>
        private static string ExtractFirstImageUrl(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return "";
            }

            try
            {
                object root = Json.DeserializeObject(json);
                return FindImageUrl(root);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// In each dictionary, the preferred keys url, image_url, imageUrl, src and href are tried
        /// first, in that order, and then every value is searched recursively. Bare strings
        /// anywhere are tested too, so a matching string in another field can be returned when no
        /// preferred key matches at that level.
        /// </summary>
        private static string FindImageUrl(object value)
        {
            if (value == null)
            {
                return "";
            }

            Dictionary<string, object> dict = value as Dictionary<string, object>;
            if (dict != null)
            {
                string[] preferred = new string[] { "url", "image_url", "imageUrl", "src", "href" };
                for (int i = 0; i < preferred.Length; i++)
                {
                    string key = preferred[i];
                    object item;
                    if (dict.TryGetValue(key, out item))
                    {
                        string text = Convert.ToString(item);
                        if (LooksLikeImageUrl(text))
                        {
                            return text;
                        }
                    }
                }

                foreach (KeyValuePair<string, object> pair in dict)
                {
                    string found = FindImageUrl(pair.Value);
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
                return "";
            }

            object[] list = value as object[];
            if (list != null)
            {
                foreach (object item in list)
                {
                    string found = FindImageUrl(item);
                    if (!string.IsNullOrWhiteSpace(found))
                    {
                        return found;
                    }
                }
                return "";
            }

            string str = value as string;
            return LooksLikeImageUrl(str) ? str : "";
        }

        /// <summary>
        /// Dictionary overload. It searches the parsed tree without the raw text fallback and,
        /// unlike the string overload, throws when no candidate is found.
        /// </summary>
        private static string ExtractBananaImage(Dictionary<string, object> data)
        {
            var base64Result = FindBase64Image(data, "");

            if (!string.IsNullOrWhiteSpace(base64Result))
                return base64Result;

            throw new Exception($"Banana2-NEW 响应中未提取到图片数据。");
        }

        /// <summary>
        /// Returns "" rather than throwing when the tree holds no candidate.
        /// </summary>
        private static string ExtractGptBase64(Dictionary<string, object> data)
        {
            return FindBase64Image(data, "");
        }

        /// <summary>
        /// Finds the first occurrence of marker, then the first occurrence of key after it, and
        /// returns that key's string value. The key is matched as a bare substring without quotes,
        /// and only the first marker occurrence is tried.
        /// </summary>
        private static string ExtractJsonStringAfterMarker(string json, string marker, string key)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }
            int index = json.IndexOf(marker, StringComparison.Ordinal);
            if (index < 0)
            {
                return "";
            }
            return ExtractJsonStringValue(json, key, index + marker.Length);
        }

        private static string ExtractJsonStringValue(string json, string key)
        {
            return ExtractJsonStringValue(json, key, 0);
        }

        /// <summary>
        /// Collects the string value after each occurrence of key. Non-string values and empty
        /// strings are skipped.
        /// </summary>
        private static List<string> ExtractJsonStringValues(string json, string key)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrEmpty(json))
            {
                return values;
            }
            int searchFrom = 0;
            while (searchFrom >= 0 && searchFrom < json.Length)
            {
                int keyIndex = json.IndexOf(key, searchFrom, StringComparison.Ordinal);
                if (keyIndex < 0)
                {
                    break;
                }
                string value = ExtractJsonStringValue(json, key, keyIndex);
                if (!string.IsNullOrEmpty(value))
                {
                    values.Add(value);
                }
                // Advancing past the match, not past the value, guarantees progress even when no
                // value was read.
                searchFrom = keyIndex + key.Length;
            }
            return values;
        }

        /// <summary>
        /// Finds key at or after startIndex, skips to the next colon and any whitespace, then reads
        /// a quoted string. Returns "" for a missing key, a non-string value or an unterminated
        /// string.
        /// </summary>
        private static string ExtractJsonStringValue(string json, string key, int startIndex)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }
            int keyIndex = json.IndexOf(key, startIndex, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return "";
            }
            int colonIndex = json.IndexOf(':', keyIndex + key.Length);
            if (colonIndex < 0)
            {
                return "";
            }
            int i = colonIndex + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }
            if (i >= json.Length || json[i] != '"')
            {
                return "";
            }
            i++;
            int start = i;
            // escaped makes the next character literal, so an escaped quote does not end the
            // string and a double backslash is consumed as a pair.
            bool escaped = false;
            bool hasEscape = false;
            while (i < json.Length)
            {
                char c = json[i];
                if (escaped)
                {
                    escaped = false;
                }
                else if (c == '\\')
                {
                    escaped = true;
                    hasEscape = true;
                }
                else if (c == '"')
                {
                    // Unescaping runs only when a backslash was seen, so plain base64 is returned
                    // as a bare substring.
                    string raw = json.Substring(start, i - start);
                    return hasEscape ? UnescapeJsonString(raw) : raw;
                }
                i++;
            }
            return "";
        }

        /// <summary>
        /// Wraps the raw text in quotes and lets the JSON deserializer decode the escapes. If that
        /// throws, a few escapes are replaced by hand: escaped slashes and quotes are restored,
        /// escaped CR and LF are dropped rather than turned into line breaks, and the escaped '='
        /// form becomes '='. Any other escape stays as written.
        /// </summary>
        private static string UnescapeJsonString(string raw)
        {
            try
            {
                return Json.Deserialize<string>("\"" + raw + "\"");
            }
            catch
            {
                return raw
                    .Replace("\\/", "/")
                    .Replace("\\n", "")
                    .Replace("\\r", "")
                    .Replace("\\\"", "\"")
                    .Replace("\\u003d", "=");
            }
        }

        /// <summary>
        /// Defaults to no declared MIME type and the BANANA-SAVE log category.
        /// </summary>
        private static string SaveBase64Image(string b64, string outputDir, int index)
        {
            return SaveBase64Image(b64, outputDir, index, "", "BANANA-SAVE");
        }

        /// <summary>
        /// Blank input throws before any logging. The data is normalized, decoded and saved with an
        /// extension detected from the bytes, falling back to .png. declaredMime is only logged and
        /// never affects the extension.
        /// </summary>
        private static string SaveBase64Image(string b64, string outputDir, int index, string declaredMime, string logCategory)
        {
            if (string.IsNullOrWhiteSpace(b64)) throw new Exception("无效的 Base64 图像数据。");
            ApiDebugLogger.LogImageRuntimeResource("IMG-LIFE", "SAVE B64 IN index=" + index + " b64Len=" + (b64 == null ? 0 : b64.Length) + " dir=" + outputDir);
            // Convert.FromBase64String throws FormatException if the text is still not valid
            // base64 after normalization.
            byte[] bytes = Convert.FromBase64String(NormalizeBase64Image(b64));
            string ext = DetectImageExtension(bytes, ".png");
            // SaveBytes also validates the file, so non-image bytes throw there, after the file
            // has been written.
            string path = SaveBytes(bytes, outputDir, index, ext);
            string category = string.IsNullOrWhiteSpace(logCategory) ? "BANANA-SAVE" : logCategory;
            ApiDebugLogger.Log(category, "index=" + index + " declaredMime=" + (string.IsNullOrWhiteSpace(declaredMime) ? "-" : declaredMime) + " detectedExt=" + ext + " bytes=" + (bytes == null ? 0 : bytes.Length) + " firstBytes=" + FirstBytesHex(bytes, 16) + " path=" + path);
            ApiDebugLogger.LogImageRuntimeResource("IMG-LIFE", "SAVE B64 OUT index=" + index + " detectedExt=" + ext + " bytes=" + (bytes == null ? 0 : bytes.Length) + " path=" + path);
            return path;
        }

        /// <summary>
        /// Space-separated uppercase hex of at most count leading bytes, used in logs. For example,
        /// {0x0A, 0xFF} gives "0A FF"; a null array or a count of zero or less gives "".
        /// </summary>
        private static string FirstBytesHex(byte[] bytes, int count)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return "";
            }
            int n = Math.Min(Math.Max(count, 0), bytes.Length);
            StringBuilder sb = new StringBuilder(n * 3);
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Makes base64 decodable: strips a data:image/ header up to the first comma, maps URL-safe
        /// '-' and '_' to '+' and '/', removes all whitespace and pads with '='. For example,
        /// "ab-_cd" becomes "ab+/cd==".
        /// </summary>
        private static string NormalizeBase64Image(string value)
        {
            string text = (value ?? "").Trim();
            int comma = text.IndexOf(',');
            if (text.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && comma >= 0)
            {
                text = text.Substring(comma + 1);
            }
            text = text.Replace('-', '+').Replace('_', '/');
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            }
            text = sb.ToString();
            // Padding is computed after whitespace removal, so line breaks do not count toward the
            // length.
            int remainder = text.Length % 4;
            if (remainder > 0) text = text.PadRight(text.Length + (4 - remainder), '=');
            return text;
        }

        /// <summary>
        /// Thin async wrapper; any exception from the download reaches the caller unchanged.
        /// </summary>
        private static async Task<string> SaveUrlImageAsync(string url, string outputDir, int index)
        {
            // The download retries, checks the status and saves through SaveBytes.
            return await DownloadImageUrlAsync(url, outputDir, index);
        }

        /// <summary>
        /// Assumes .png when the caller does not know the format; validation still checks the real
        /// bytes.
        /// </summary>
        private static string SaveBytes(byte[] bytes, string outputDir, int index)
        {
            return SaveBytes(bytes, outputDir, index, ".png");
        }

        /// <summary>
        /// Creates the folder if needed and makes sure the extension starts with a dot. The file
        /// name is the index padded to two digits plus the first 10 hex characters of a new GUID,
        /// so index 3 gives "03_&lt;10 hex&gt;.png" and repeated indexes do not overwrite each
        /// other. Validation runs after the write; if it throws, the file is not deleted here.
        /// </summary>
        private static string SaveBytes(byte[] bytes, string outputDir, int index, string extension)
        {
            Directory.CreateDirectory(outputDir);
            if (string.IsNullOrWhiteSpace(extension)) extension = ".png";
            if (!extension.StartsWith(".", StringComparison.Ordinal)) extension = "." + extension;
            string path = Path.Combine(outputDir, index.ToString("D2") + "_" + Guid.NewGuid().ToString("N").Substring(0, 10) + extension);
            ApiDebugLogger.LogImageRuntimeResource("IMG-LIFE", "SAVE BYTES START index=" + index + " path=" + path + " bytes=" + (bytes == null ? 0 : bytes.Length));
            File.WriteAllBytes(path, bytes);
            ApiDebugLogger.LogImageRuntimeResource("IMG-LIFE", "SAVE BYTES DONE index=" + index + " path=" + path + " file=" + SafeFileLength(path));
            ValidateApiGeneratedImage(path, bytes, index, extension);
            return path;
        }

        /// <summary>
        /// Throws unless the file exists, the bytes are non-empty and their signature matches a
        /// known format. Non-WebP images are also decoded with validation on to read their
        /// dimensions, so corrupt data throws from Image.FromStream. WebP is accepted on its
        /// signature alone and logged with size n/a. A mismatch between the declared and detected
        /// extensions is only logged.
        /// </summary>
        private static void ValidateApiGeneratedImage(string path, byte[] bytes, int index, string extension)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException("API 返回图片保存后文件不存存在", path);
            }
            if (bytes == null || bytes.Length == 0)
            {
                throw new Exception("API 返回图片数据为空。");
            }

            // An empty fallback is passed so that unknown data comes back blank instead of as a
            // default extension.
            string detected = DetectImageExtension(bytes, "");
            if (string.IsNullOrWhiteSpace(detected))
            {
                throw new Exception("API 返回图片不是 PNG/JPG/WEBP/GIF/BMP，拒绝入库。");
            }

            int width = 0;
            int height = 0;
            if (!string.Equals(detected, ".webp", StringComparison.OrdinalIgnoreCase))
            {
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image image = Image.FromStream(ms, false, true))
                {
                    width = image.Width;
                    height = image.Height;
                }
                if (width <= 0 || height <= 0)
                {
                    throw new Exception("API 返回图片尺寸无效，拒绝入库。");
                }
            }

            ApiDebugLogger.Log("API-IMAGE-VALIDATE", "index=" + index + " path=" + path + " declaredExt=" + extension + " detectedExt=" + detected + " bytes=" + bytes.Length + " size=" + (width > 0 && height > 0 ? (width + "x" + height) : "n/a"));
            ApiDebugLogger.LogImageRuntimeResource("IMG-LIFE", "API返回图片保存校验通过 index=" + index + " path=" + path + " detectedExt=" + detected + " bytes=" + bytes.Length + " size=" + (width > 0 && height > 0 ? (width + "x" + height) : "n/a"));
        }

        /// <summary>
        /// The content type wins when it contains jpeg or jpg, webp, or png, checked in that order
        /// on lowercased text. Otherwise the URL path's extension is used if it is exactly one of
        /// four lowercase forms, and .png is the final default. A relative or invalid URL throws
        /// inside the try and also falls back to .png.
        /// </summary>
        private static string ExtensionFromContentType(string contentType, string url)
        {
            string lower = (contentType ?? "").ToLowerInvariant();
            if (lower.Contains("jpeg") || lower.Contains("jpg")) return ".jpg";
            if (lower.Contains("webp")) return ".webp";
            if (lower.Contains("png")) return ".png";
            try
            {
                string pathExt = Path.GetExtension(new Uri(url).AbsolutePath);
                if (pathExt == ".png" || pathExt == ".jpg" || pathExt == ".jpeg" || pathExt == ".webp") return pathExt;
            }
            catch { }
            return ".png";
        }

        /// <summary>
        /// Checks fixed signature bytes at the start of the data in the order JPEG, PNG, WebP, GIF,
        /// BMP, and returns the first match. SaveBase64Image passes .png so it always gets a name,
        /// while ValidateApiGeneratedImage passes "".
        /// </summary>
        private static string DetectImageExtension(byte[] bytes, string fallback)
        {
            // Fewer than 4 bytes always gives the fallback; an empty fallback means "not an image".
            if (bytes == null || bytes.Length < 4) return fallback;
            if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF) return ".jpg";
            if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A) return ".png";
            // The WebP test compares bytes 0 to 3 and 8 to 11 and skips bytes 4 to 7.
            if (bytes.Length >= 12 && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return ".webp";
            if (bytes.Length >= 6 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) return ".gif";
            if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4D) return ".bmp";
            return fallback;
        }
    }
}
