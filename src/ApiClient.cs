/*
 * Builds multimodal requests for a text-and-image model, sends them through
 * ProxyGenerateContentAsync, and turns the replies into product detail fields, pose plans or saved
 * image files. Each request is a dictionary whose "parts" list starts with a text prompt and is
 * followed by base64 image parts. Replies are treated as loose text: the model text is pulled out
 * of its envelope, the JSON block carrying a "detail" key is found by bracket matching, and only
 * then is it deserialized with Json. ExpressionRng is the one piece of shared mutable state, and
 * it is locked while expression concepts are drawn. Generated images are written into an output
 * folder and flattened to JPEG where needed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;

namespace AIModelStudioWpf
{
    static partial class ApiClient
    {
        /// <summary>
        /// Sends the prompt first and then every image in the given order, at low temperature with
        /// a 240-second timeout. A null list sends the prompt alone. Each file is read whole and
        /// base64-encoded before anything is sent, so a missing or unreadable path throws before
        /// the request goes out. The raw reply is logged before parsing, so it can still be
        /// inspected when parsing fails.
        /// </summary>
        public static async Task<DetailRecognitionResult> RecognizeDetailProductAsync(string apiKey, string authToken, string appVersion, List<string> imagePaths, string sizeInfo)
        {
            var images = new List<Dictionary<string, object>>();
            foreach (var path in imagePaths ?? new List<string>())
            {
                images.Add(new Dictionary<string, object>
                {
                    { "inline_data", new Dictionary<string, object>
                        {
                            { "mime_type", GetMimeType(path) },
                            { "data", Convert.ToBase64String(File.ReadAllBytes(path)) }
                        }
                    }
                });
            }

            // A null sizeInfo is passed to the template as an empty string.
            var prompt = PromptTemplateStore.Fill("DETAIL_RECOGNITION_PROMPT", new Dictionary<string, string>
            {
                { "SIZE_INFO", sizeInfo ?? string.Empty }
            });
            // The prompt part is placed ahead of the images, so the instruction leads the content
            // list.
            var parts = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "text", prompt } } };
            parts.AddRange(images);

            var request = new Dictionary<string, object>
            {
                { "authToken", authToken },
                { "appVersion", appVersion },
                { "temperature", 0.2 },
                { "responseMimeType", "application/json" },
                { "parts", parts }
            };

            // Failures of the proxy call are not caught here and propagate to the caller.
            var text = await ProxyGenerateContentAsync(request, TimeSpan.FromSeconds(240));
            AppLogger.Info("详情页识别完成", "模型原始回复：\r\n" + text);
            return ParseDetailRecognition(text);
        }

        /// <summary>
        /// Takes the reply's "text" value, or the whole response when there is none. It prefers the
        /// first JSON block holding a "detail" key and otherwise uses the first balanced block. Any
        /// failure, including a null result from deserializing, is rethrown with a shortened copy
        /// of the raw text appended.
        /// </summary>
        static DetailRecognitionResult ParseDetailRecognition(string responseJson)
        {
            var rawText = ExtractJsonStringValue(responseJson, "text");
            if (string.IsNullOrWhiteSpace(rawText)) rawText = responseJson;
            var jsonText = ExtractJsonPayloadWithRootKey(rawText, "detail");
            try
            {
                var data = Json.Deserialize<Dictionary<string, object>>(jsonText);
                if (data == null) throw new Exception("JSON 为空");
                // Each field tries its English, Chinese and snake- or camel-case keys in that
                // order, so the reply may use any of these labels. A field with no matching key
                // becomes an empty string.
                var result = new DetailRecognitionResult
                {
                    StyleName = ReadAnyString(data, "StyleName", "款名", "style_name"),
                    Color = ReadAnyString(data, "Color", "颜色款式", "color"),
                    Fabric = ReadAnyString(data, "Fabric", "面料与特殊工艺", "fabric"),
                    Highlights = ReadAnyString(data, "Highlights", "设计亮点", "description", "highlights"),
                    SizeInfo = ReadAnyString(data, "SizeInfo", "尺码信息", "size"),
                    SizeDetail = ReadAnyString(data, "SizeDetail", "尺码详情", "size_detail", "sizeDetail")
                };
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("详情页识别结果解析失败：" + ex.Message + "；原始内容：" + Shorten(rawText));
            }
        }

        /// <summary>
        /// Returns the value of the first key that is present with a non-null value, so key order
        /// sets priority. An empty string under an earlier key still wins over a later key. Null
        /// data or null keys give an empty string.
        /// </summary>
        static string ReadAnyString(Dictionary<string, object> data, params string[] keys)
        {
            if (data == null || keys == null) return string.Empty;
            foreach (var key in keys)
            {
                object value;
                if (data.TryGetValue(key, out value) && value != null) return ObjectToText(value);
            }
            return string.Empty;
        }

        /// <summary>
        /// Flattens an array into one line per element, and an element that is itself an array has
        /// its items joined with a full-width colon. For an object[] holding {"S","80"} and
        /// {"M","84"}, the result is "S：80" and "M：84" on separate lines. Only object[] is
        /// flattened this way; every other value, including other collection types, goes through
        /// Convert.ToString.
        /// </summary>
        static string ObjectToText(object value)
        {
            if (value == null) return string.Empty;
            var arr = value as object[];
            if (arr != null)
            {
                var lines = new List<string>();
                foreach (var item in arr)
                {
                    var nested = item as object[];
                    if (nested != null)
                    {
                        var nestedParts = new List<string>();
                        foreach (var part in nested) nestedParts.Add(Convert.ToString(part));
                        lines.Add(string.Join("：", nestedParts.ToArray()));
                    }
                    else lines.Add(Convert.ToString(item));
                }
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// The instruction text comes first. Then, for each input, a label text part is followed
        /// directly by its image, so each label sits right before the image it names. The reply
        /// must yield at least count plans, or parsing throws. Request failures are logged and then
        /// rethrown unchanged.
        /// </summary>
        public static async Task<List<PosePlan>> GeneratePosePlansAsync(string apiKey, string authToken, string appVersion, List<PoseImageInput> imageInputs, int count, int backCount, string gender, string age, string gender2, string age2, string clothing, string extra, string photoStyle, bool hasScene, bool hasSecondModel, bool hasClothingBack)
        {
            var inlineParts = new List<Dictionary<string, object>>();
            foreach (var input in imageInputs ?? new List<PoseImageInput>())
            {
                // An input with a blank path is skipped together with its label, so no label is
                // sent without an image.
                if (string.IsNullOrWhiteSpace(input.Path)) continue;
                inlineParts.Add(new Dictionary<string, object>
                {
                    { "text", input.Label ?? string.Empty }
                });
                inlineParts.Add(new Dictionary<string, object>
                {
                    { "inline_data", new Dictionary<string, object>
                        {
                            { "mime_type", GetPoseMimeType(input.Path) },
                            { "data", Convert.ToBase64String(LoadPoseImageBytes(input.Path)) }
                        }
                    }
                });
            }

            // When hasClothingBack is true, the instruction tells the model that the first image
            // is the clothing back reference, so that input has to be first in imageInputs.
            var instruction = BuildPosePlanInstruction(count, backCount, gender, age, gender2, age2, clothing, extra, photoStyle, hasScene, hasSecondModel, hasClothingBack);
            var parts = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "text", instruction } } };
            parts.AddRange(inlineParts);

            var request = new Dictionary<string, object>
            {
                { "authToken", authToken },
                { "appVersion", appVersion },
                { "temperature", 0.5 },
                { "responseMimeType", "application/json" },
                { "parts", parts }
            };

            string text;
            try
            {
                text = await ProxyGenerateContentAsync(request, TimeSpan.FromSeconds(240));
            }
            catch (Exception ex)
            {
                AppLogger.Error("姿势方案模型请求异常", ex);
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }

            AppLogger.Info("姿势方案模型原始回复", ExtractPoseTextForLog(text));
            return ParsePosePlans(text, count);
        }

        /// <summary>
        /// Used only for logging. Returns the reply's "text" value when present and the whole
        /// response otherwise, with null becoming empty. Any exception is swallowed, so logging can
        /// never fail the request.
        /// </summary>
        static string ExtractPoseTextForLog(string responseJson)
        {
            try
            {
                var text = ExtractJsonStringValue(responseJson, "text");
                return string.IsNullOrWhiteSpace(text) ? responseJson ?? string.Empty : text;
            }
            catch { return responseJson ?? string.Empty; }
        }

        /// <summary>
        /// Wording choices such as the style sentence and the clothing sentence are made here, and
        /// the template receives plain values. The front count is count minus backCount, floored at
        /// 0: count 6 with backCount 2 gives 4, and count 2 with backCount 5 gives 0. The
        /// expression guide is appended after the filled template.
        /// </summary>
        static string BuildPosePlanInstruction(int count, int backCount, string gender, string age, string gender2, string age2, string clothing, string extra, string photoStyle, bool hasScene, bool hasSecondModel, bool hasClothingBack)
        {
            var frontCount = Math.Max(0, count - backCount);
            var normalizedStyle = PromptBuilder.NormalizeStyleNameForApi(photoStyle);
            // Only the normalized style "儿童广告" selects the child-advertising wording; every other
            // style, including an empty one, gets the e-commerce wording.
            var styleText = normalizedStyle == "儿童广告" ? "儿童广告风格（儿童广告摄影风格）" : "电商摄影风格";
            var clothingText = string.IsNullOrWhiteSpace(clothing) ? "没有指定服装" : "使用指定服装：" + clothing.Trim() + "（若有服装参考图则以参考图为准）";
            var result = PromptTemplateStore.Fill("POSE_PLAN_PROMPT", new Dictionary<string, string>
            {
                { "STYLE_TEXT", styleText },
                { "CLOTHING_TEXT", clothingText },
                { "CLOTHING_BACK_SENTENCE", hasClothingBack ? "本次已上传服装背面参考图，第 1 张图为服装背面参考图。" : "本次未上传服装背面参考图。" },
                { "GENDER", gender ?? string.Empty },
                { "AGE", age ?? string.Empty },
                { "SECOND_MODEL_INFO", hasSecondModel ? "第二位模特为" + gender2 + "，年龄" + age2 : string.Empty },
                { "PHOTO_STYLE", normalizedStyle },
                { "CLOTHING_FALLBACK", string.IsNullOrWhiteSpace(clothing) ? "服装款式" : clothing },
                { "EXTRA", string.IsNullOrWhiteSpace(extra) ? "无" : extra },
                { "SCENE_SENTENCE", hasScene ? "本次上传了场景图。" : "无" },
                { "COUNT", count.ToString() },
                { "BACK_COUNT", backCount.ToString() },
                { "FRONT_COUNT", frontCount.ToString() },
                { "POSE_CROP_MODE_RULES", BuildPoseCropModeRules(extra) }
            });
            return result + Environment.NewLine + BuildExpressionGuide(count, backCount, gender, age);
        }

        /// <summary>
        /// Always emits the fixed rule lines. It then adds one line per front image naming the
        /// concept that image must include, or a single "no special expression" line when no front
        /// images remain. A negative backCount is treated as 0, both here and in the numbering
        /// below.
        /// </summary>
        static string BuildExpressionGuide(int count, int backCount, string gender, string age)
        {
            var frontCount = Math.Max(0, count - Math.Max(0, backCount));
            var picks = PickExpressionConcepts(frontCount, gender, age);
            var lines = new List<string>();
            lines.Add("正面图表情参考：expression 字段必须写成一句连贯中文；不要写成关键词堆叠；根据服装气质、构图和使用场景自然转化以下概念；总体风格走“真实可爱、克制美观、成人减龄但不低龄化”；每个正面姿势使用不同表情，不要重复相同轮数的表情。");
            lines.Add("正面图不要频繁口型（牙齿）变化，口部动作、张开程度或牙齿外露需要在多张正面图中保持统一，突出服装本身");
            lines.Add("正面图不要频繁更改眼睛朝向，眼睛看镜头还是看向上方，与完成方案的表情和姿势动作要相匹配");
            lines.Add("正面图不要频繁手指朝向变化，频繁朝向变化需要与完成方案的表情和姿势动作要相匹配");
            lines.Add("正面图表情禁止使用吐舌头、故意鬼脸、眼睛上视表情，www");
            if (picks.Count == 0)
            {
                lines.Add("本单正面图数量为 0，expression 请写无特别表情。");
            }
            else
            {
                for (var i = 0; i < picks.Count; i++)
                {
                    // Back images are numbered first, so front numbers start after them. With
                    // count 5 and backCount 2, i = 0, 1 and 2 become images 3, 4 and 5.
                    var index = Math.Max(0, backCount) + i + 1;
                    lines.Add("第" + index + "个正面图 expression 必须自然包含：" + picks[i]);
                }
            }
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Draws count concepts without replacement from the library chosen by age and gender. When
        /// the pool runs out it is refilled from the full library, so a concept repeats only after
        /// every concept has been used once. For a library of 5 and count 7, the first 5 are
        /// distinct and the last 2 come from a fresh pool. A count of 0 or less returns an empty
        /// list without touching the generator.
        /// </summary>
        static List<string> PickExpressionConcepts(int count, string gender, string age)
        {
            var result = new List<string>();
            if (count <= 0) return result;
            var library = ExpressionLibraryFor(gender, age);
            var pool = new List<string>(library);
            // Random is not thread-safe, so concurrent callers are serialized on the shared
            // instance while they draw.
            lock (ExpressionRng)
            {
                while (result.Count < count)
                {
                    // The pool is refilled inside the loop rather than once up front, and this is
                    // what lets count exceed the library size.
                    if (pool.Count == 0) pool = new List<string>(library);
                    var index = ExpressionRng.Next(pool.Count);
                    result.Add(pool[index]);
                    pool.RemoveAt(index);
                }
            }
            return result;
        }

        /// <summary>
        /// Age bands are checked before gender: 0–1, 2–5, 6–12 and 13–15 years each have one set,
        /// used for both genders. From 16 years on, male text selects the adult male set. Anything
        /// else, including an age that could not be parsed (-1), gets the adult female set whatever
        /// the gender. For example, "3岁" parses to 3 and gives the toddler set.
        /// </summary>
        static string[] ExpressionLibraryFor(string gender, string age)
        {
            var years = ParseAgeYears(age);
            var male = IsMale(gender);
            if (years >= 0 && years <= 1) return InfantExpressionConcepts;
            if (years >= 2 && years <= 5) return ToddlerExpressionConcepts;
            if (years >= 6 && years <= 12) return ChildExpressionConcepts;
            if (years >= 13 && years <= 15) return TeenExpressionConcepts;
            if (male && years >= 16) return AdultMaleExpressionConcepts;
            return AdultFemaleExpressionConcepts;
        }

        static bool IsMale(string gender)
        {
            var value = gender ?? string.Empty;
            // The gender text counts as male if it contains "男", or the word "male" in any letter
            // case, so "female" does not.
            return value.IndexOf("男", StringComparison.Ordinal) >= 0
                || Regex.IsMatch(value, "\\bmale\\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Takes the first run of one or two digits anywhere in the text, so "25岁" gives 25 and a
        /// three-digit run such as "120" gives 12. Blank text, or text with no digits, returns -1,
        /// which matches no age band.
        /// </summary>
        static int ParseAgeYears(string age)
        {
            if (string.IsNullOrWhiteSpace(age)) return -1;
            var match = Regex.Match(age, "\\d{1,2}");
            int years;
            return match.Success && int.TryParse(match.Value, out years) ? years : -1;
        }

        /// <summary>
        /// "主图" is checked before "详情", so text containing both gets only the main-image rules.
        /// Text containing neither returns an empty string, which leaves that placeholder blank.
        /// </summary>
        static string BuildPoseCropModeRules(string extra)
        {
            var usageText = extra ?? string.Empty;
            if (usageText.IndexOf("主图", StringComparison.Ordinal) >= 0)
            {
                return string.Join(Environment.NewLine, new[]
                {
                    "使用了主图：post_crop_mode 按主图规则输出。",
                    "全身图、半身裁切在正常全身之上加1.2",
                    "小全身图、8:9小全身图、牛仔裤脚裸露版的小全身图、800高宽比竖图在正常全身、半身（胸部以下）与小全身权重基础上加1.2",
                    "牛仔裤脚裸露版的小全身图 post_crop_mode 必须为小全身",
                    "正面图中，cowboy-foot-exposed.jpg > cowboy-foot-exposed-half.jpg"
                });
            }
            if (usageText.IndexOf("详情", StringComparison.Ordinal) >= 0)
            {
                return "使用了详情页：post_crop_mode 只允许在竖图、方图、半身裁切、全身裁切四种图片比例类型中随机分布；不要输出具体尺寸、横版、现实照片尺寸或其他尺寸。width 保持 3:4 虚拟比例参考，不用于输出具体尺寸。";
            }
            return string.Empty;
        }

        /// <summary>
        /// Extracts the model text and finds the JSON block holding "detail". A bare array is
        /// wrapped as {"detail": [...]}, so both shapes parse the same way. If the parsed object
        /// still has no "detail" key, it is treated as one more envelope: its "text" or "content"
        /// value is extracted and parsed once more. Rows that are not objects are skipped, missing
        /// fields become empty strings, and an unparsable Index becomes 0.
        /// </summary>
        static List<PosePlan> ParsePosePlans(string responseJson, int expectedCount)
        {
            var rawText = ExtractModelTextPayload(responseJson);
            var jsonText = ExtractJsonPayloadWithRootKey(rawText, "detail");
            if (jsonText.TrimStart().StartsWith("[", StringComparison.Ordinal)) jsonText = "{\"detail\":" + jsonText + "}";
            var plans = new List<PosePlan>();
            try
            {
                var data = Json.Deserialize<Dictionary<string, object>>(jsonText);
                if (data != null && !data.ContainsKey("detail"))
                {
                    var retryPayload = ExtractModelTextPayload(jsonText);
                    if (!string.IsNullOrWhiteSpace(retryPayload) && retryPayload != jsonText)
                    {
                        jsonText = ExtractJsonPayloadWithRootKey(retryPayload, "detail");
                        if (jsonText.TrimStart().StartsWith("[", StringComparison.Ordinal)) jsonText = "{\"detail\":" + jsonText + "}";
                        data = Json.Deserialize<Dictionary<string, object>>(jsonText);
                    }
                }
                object detailObj;
                if (data != null && data.TryGetValue("detail", out detailObj))
                {
                    var items = ToObjectList(detailObj);
                    if (items.Count > 0)
                    {
                        foreach (var row in items)
                        {
                            var map = row as Dictionary<string, object>;
                            if (map == null) continue;
                            plans.Add(new PosePlan
                            {
                                index = ReadInt(map, "Index"),
                                view = ReadString(map, "view"),
                                description = ReadString(map, "twist"),
                                body_orientation = ReadString(map, "body_orientation"),
                                body_angle = ReadString(map, "body_angle"),
                                face_direction = ReadString(map, "face_direction"),
                                eye_direction = ReadString(map, "eye_direction"),
                                right_arm = ReadString(map, "right_arm"),
                                left_arm = ReadString(map, "left_arm"),
                                right_leg = ReadString(map, "right_leg"),
                                left_leg = ReadString(map, "left_leg"),
                                emotion = ReadString(map, "expression"),
                                mouth = ReadString(map, "mouth"),
                                eyes = ReadString(map, "eyes"),
                                garment_style = ReadString(map, "clothing_summary"),
                                fabric = ReadString(map, "fabric_info"),
                                upper_outline = ReadString(map, "upper_outline"),
                                lower_outline = ReadString(map, "lower_outline"),
                                hem_position = ReadString(map, "hem_position"),
                                gravity_behavior = ReadString(map, "gravity_behavior"),
                                decorations = ReadString(map, "decorations"),
                                color_codes = ReadString(map, "color_codes"),
                                shadow_highlight_colors = ReadString(map, "shadow_highlight_colors"),
                                front_description = ReadString(map, "front_description"),
                                back_description = ReadString(map, "back_description"),
                                task_goal = ReadString(map, "task_goal"),
                                shooting_theme = ReadString(map, "shooting_theme"),
                                image_atmosphere = ReadString(map, "image_atmosphere"),
                                person_composition = ReadString(map, "person_composition"),
                                garment_info = ReadString(map, "garment_info"),
                                outfit_info = ReadString(map, "outfit_info"),
                                action_expression = ReadString(map, "action_expression"),
                                model_angle = ReadString(map, "model_angle"),
                                camera_angle = ReadString(map, "camera_angle"),
                                photography_style = ReadString(map, "photography_style")
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("姿势方案解析失败：" + ex.Message + "；原始内容：" + Shorten(rawText));
            }

            // This check sits outside the try, so its message is not wrapped with the raw text.
            // More plans than expected are returned as they are.
            if (plans.Count < expectedCount)
            {
                throw new Exception("姿势方案数量不足：当前只有 " + plans.Count + " 个，需要 " + expectedCount);
            }
            return plans;
        }

        /// <summary>
        /// Prefers the reply's "text" value, then its "content" value, and falls back to the whole
        /// response when neither is non-blank. Blank input gives an empty string.
        /// </summary>
        static string ExtractModelTextPayload(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson)) return string.Empty;
            var text = ExtractJsonStringValue(responseJson, "text");
            if (!string.IsNullOrWhiteSpace(text)) return text;
            text = ExtractJsonStringValue(responseJson, "content");
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return responseJson;
        }

        /// <summary>
        /// Tries every '{' or '[' position in order, including nested ones, so an inner object
        /// carrying the key is found even when it is wrapped in other JSON or in prose. A candidate
        /// is returned only when it parses into an object that has rootKey. An array candidate is
        /// wrapped under rootKey for that test, so any array that parses is accepted. When no
        /// candidate qualifies, the first balanced block from ExtractJsonPayload is returned.
        /// </summary>
        static string ExtractJsonPayloadWithRootKey(string text, string rootKey)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var fallback = ExtractJsonPayload(text);
            var rootToken = "\"" + rootKey + "\"";
            for (var start = 0; start < text.Length; start++)
            {
                var ch = text[start];
                if (ch != '{' && ch != '[') continue;
                var candidate = ExtractBalancedJsonAt(text, start);
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                var candidateForParse = candidate.TrimStart().StartsWith("[", StringComparison.Ordinal)
                    ? "{\"" + rootKey + "\":" + candidate + "}"
                    : candidate;
                // This substring test skips the costly parse for candidates that cannot contain
                // the key.
                if (candidateForParse.IndexOf(rootToken, StringComparison.Ordinal) < 0) continue;
                try
                {
                    var parsed = Json.Deserialize<Dictionary<string, object>>(candidateForParse);
                    object detailObj;
                    if (parsed != null && parsed.TryGetValue(rootKey, out detailObj)) return candidate;
                }
                catch
                {
                }
            }
            return fallback;
        }

        /// <summary>
        /// Returns the bracket-balanced block that begins at start. It returns an empty string when
        /// start is not a bracket or the block never closes. Quotes toggle a string state and a
        /// backslash inside a string skips the next character, so brackets inside strings such as
        /// "a}" are not counted. Only the opening bracket's kind changes the depth. For 'x
        /// {"a":[1]} y' with start 2, the result is '{"a":[1]}'.
        /// </summary>
        static string ExtractBalancedJsonAt(string text, int start)
        {
            if (string.IsNullOrWhiteSpace(text) || start < 0 || start >= text.Length) return string.Empty;
            var open = text[start];
            if (open != '{' && open != '[') return string.Empty;
            var close = open == '{' ? '}' : ']';
            var depth = 0;
            var inString = false;
            var escaped = false;
            for (var i = start; i < text.Length; i++)
            {
                var ch = text[i];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (ch == '\\' && inString)
                {
                    escaped = true;
                    continue;
                }
                if (ch == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (inString) continue;
                if (ch == open) depth++;
                else if (ch == close)
                {
                    depth--;
                    if (depth == 0) return text.Substring(start, i - start + 1);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// An object[] is copied directly. Any other IEnumerable is enumerated, except a string,
        /// which would otherwise become a list of characters. Null or a scalar value yields an
        /// empty list.
        /// </summary>
        static List<object> ToObjectList(object value)
        {
            var list = new List<object>();
            var arr = value as object[];
            if (arr != null)
            {
                list.AddRange(arr);
                return list;
            }
            var enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string))
            {
                foreach (var item in enumerable) list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// JPEG, PNG and WebP are declared as they are; every other type is reported as PNG. This
        /// matches LoadPoseImageBytes, which converts those files to PNG.
        /// </summary>
        static string GetPoseMimeType(string path)
        {
            var mime = GetMimeType(path);
            return mime == "image/jpeg" || mime == "image/png" || mime == "image/webp" ? mime : "image/png";
        }

        /// <summary>
        /// Files of the three accepted types are sent byte for byte; anything else is decoded and
        /// re-encoded as PNG.
        /// </summary>
        static byte[] LoadPoseImageBytes(string path)
        {
            var mime = GetMimeType(path);
            if (mime == "image/png" || mime == "image/jpeg" || mime == "image/webp")
            {
                return File.ReadAllBytes(path);
            }
            return LoadImageAsPngBytes(path);
        }

        /// <summary>
        /// OnLoad reads the whole image during EndInit, so the file is not kept open, and Freeze
        /// lets the bitmap be used from another thread. The URI is built as absolute, so a relative
        /// path throws. Only the single decoded frame is encoded.
        /// </summary>
        static byte[] LoadImageAsPngBytes(string path)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bi));
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Finds the first '{' or '[' and returns the balanced block starting there, using the same
        /// string and escape rules as ExtractBalancedJsonAt. Text with no bracket is returned
        /// trimmed. A block that never closes returns everything from the bracket to the end,
        /// trimmed.
        /// </summary>
        static string ExtractJsonPayload(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var start = -1;
            char open = '\0';
            char close = '\0';
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '{' || text[i] == '[')
                {
                    start = i;
                    open = text[i];
                    close = open == '{' ? '}' : ']';
                    break;
                }
            }
            if (start < 0) return text.Trim();
            var depth = 0;
            var inString = false;
            var escaped = false;
            for (var i = start; i < text.Length; i++)
            {
                var ch = text[i];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }
                if (ch == '\\' && inString)
                {
                    escaped = true;
                    continue;
                }
                if (ch == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (inString) continue;
                if (ch == open) depth++;
                else if (ch == close)
                {
                    depth--;
                    if (depth == 0) return text.Substring(start, i - start + 1);
                }
            }
            return text.Substring(start).Trim();
        }

        /// <summary>
        /// A missing key or null data gives an empty string, and a present key with a null value
        /// converts to an empty string as well.
        /// </summary>
        static string ReadString(Dictionary<string, object> data, string key)
        {
            object value;
            return data == null || !data.TryGetValue(key, out value) ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Missing or non-integer values such as "3.5" or "" give 0.
        /// </summary>
        static int ReadInt(Dictionary<string, object> data, string key)
        {
            int value;
            return int.TryParse(ReadString(data, key), out value) ? value : 0;
        }

        /// <summary>
        /// JPEG has no alpha channel, so the image is drawn onto a white 24-bit canvas of the same
        /// size and transparent areas come out white. The target folder is created first, and the
        /// result is saved with the encoder's default quality.
        /// </summary>
        static void SaveImageAsJpegNoSizeLimit(string sourcePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("图片文件不存在。", sourcePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            using (var sourceBitmap = new Bitmap(sourcePath))
            using (var jpgBitmap = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(jpgBitmap))
            {
                ApplyDrawingQuality(g);
                g.Clear(Color.White);
                g.DrawImage(sourceBitmap, new Rectangle(0, 0, jpgBitmap.Width, jpgBitmap.Height));
                jpgBitmap.Save(targetPath, ImageFormat.Jpeg);
            }
        }

        /// <summary>
        /// Uses the same white flattening as SaveImageAsJpegNoSizeLimit. The flattened bitmap and
        /// maxBytes are then handed to ModelDetailReferenceProcessor.SaveJpegUnderLimit for
        /// writing.
        /// </summary>
        static void SaveImageAsJpegUnderLimit(string sourcePath, string targetPath, long maxBytes)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("图片文件不存在。", sourcePath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            using (var sourceBitmap = new Bitmap(sourcePath))
            using (var jpgBitmap = new Bitmap(sourceBitmap.Width, sourceBitmap.Height, PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(jpgBitmap))
            {
                ApplyDrawingQuality(g);
                g.Clear(Color.White);
                g.DrawImage(sourceBitmap, new Rectangle(0, 0, jpgBitmap.Width, jpgBitmap.Height));
                ModelDetailReferenceProcessor.SaveJpegUnderLimit(jpgBitmap, targetPath, maxBytes);
            }
        }

        /// <summary>
        /// Sets every quality option on g. Both JPEG savers call it before DrawImage.
        /// </summary>
        static void ApplyDrawingQuality(Graphics g)
        {
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        }

        /// <summary>
        /// Trims the name and compares it case-insensitively against the two model-name constants;
        /// null is treated as an empty string.
        /// </summary>
        static bool IsKnownGptImageModel(string modelName)
        {
            var value = (modelName ?? string.Empty).Trim();
            return string.Equals(value, GptImageModelDetail, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, GptImageModelMain, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The flag selects GptImageModelMain; otherwise GptImageModelDetail is used.
        /// </summary>
        async static Task<string> ResolveGptImageModelNameAsync(bool allowForcedGptModelImage)
        {
            var model = GptImageModelDetail;
            if (allowForcedGptModelImage)
            {
                model = GptImageModelMain;
            }
            return model;
        }

        /// <summary>
        /// Sends the text prompt first and then up to 16 reference images through the proxy. The
        /// auth token and app version are read from AuthGate rather than taken from the parameters.
        /// The image data in the reply is decoded and written as a PNG, and that path is returned.
        /// </summary>
        async static Task<string> GenerateGptAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string outputDir, int index, string pixelSize, string background, string responseFormat, bool allowForcedGptModelImage)
        {
            var model = await ResolveGptImageModelNameAsync(allowForcedGptModelImage);

            var refs = imagePaths == null ? new List<string>() : imagePaths;
            var maxRefs = 16;
            // Keeps the last 16 paths, so the earliest references are dropped: 20 paths keep
            // indexes 4 to 19.
            if (refs.Count > maxRefs)
            {
                refs = refs.GetRange(refs.Count - maxRefs, maxRefs);
            }

            var imgParts = new List<object> { new Dictionary<string, object> { { "text", prompt } } };
            // Each path goes through NormalizePromptReferenceExtension before the existence check.
            // Blank or missing paths are skipped without an error.
            foreach (var p in refs.Select(ext => NormalizePromptReferenceExtension(ext)))
            {
                if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) continue;
                // This request uses camelCase keys ("inlineData", "mimeType"), and every reference
                // is declared as JPEG.
                imgParts.Add(new Dictionary<string, object>
                {
                    { "inlineData", new Dictionary<string, object>
                        {
                            { "mimeType", "image/jpeg" },
                            { "data", Convert.ToBase64String(ModelDetailReferenceProcessor.LoadNormalizedReferenceData(p)) }
                        }
                    }
                });
            }

            // The logged count is refs.Count, which is taken before missing files are skipped.
            AppLogger.Info("代理图片生成请求", "模型：" + model + "\r\n参考图数量：" + refs.Count + "\r\nsample_count：" + CountSamples(prompt));
            var responseText = await ProxyGenerateContentAsync(new Dictionary<string, object>
            {
                { "authToken", AuthGate.ReadSavedAuthToken() },
                { "appVersion", AuthGate.AppVersion },
                { "model", model },
                { "parts", imgParts },
                { "generationConfig", new Dictionary<string, object>
                    {
                        { "temperature", 0.2 },
                        { "responseModalities", new List<string> { "IMAGE" } }
                    }
                }
            }, TimeSpan.FromSeconds(300));
            AppLogger.Info("代理图片生成原始响应", TruncateMiddleForLog(responseText));
            var imageData = ExtractBananaImage(responseText);
            if (string.IsNullOrWhiteSpace(imageData)) throw new Exception("GPT-Image 生成成功，但响应里没有可保存的图片数据。");

            // Malformed base64 makes Convert.FromBase64String throw, in which case no file is
            // written.
            var bytes = Convert.FromBase64String(imageData);
            Directory.CreateDirectory(outputDir);
            var folderName = new DirectoryInfo(outputDir).Name;
            // The file is named "1" when 1.png already exists in the folder or the folder name
            // contains "详情页", so such folders overwrite 1.png on each call. Otherwise the name is
            // "主图生成(n)" with n = index + 1; index 0 gives "主图生成(1)".
            var nameWithoutExtension = File.Exists(Path.Combine(outputDir, "1.png")) || folderName.Contains("详情页") ? "1" : "主图生成(" + (index + 1) + ")";
            var rawPath = Path.Combine(outputDir, nameWithoutExtension + ".png");
            File.WriteAllBytes(rawPath, bytes);
            return rawPath;
        }

        /// <summary>
        /// Posts the prompt to the image endpoint with apiKey as a bearer token, asking for base64
        /// output with sequential generation disabled. The PNG is written first and then copied to
        /// a JPEG with the same name beside it; the PNG path is returned.
        /// </summary>
        async static Task<string> GenerateSeedreamAsync(string apiKey, List<string> imagePaths, string prompt, string ratio, string outputDir, int index, string pixelSize)
        {
            const string model = "doubao-seedream-4-0-250828";

            var body = new Dictionary<string, object>
            {
                { "model", model },
                { "prompt", prompt },
                { "response_format", "b64_json" },
                { "size", ResolveSeedreamSize(ratio, pixelSize) },
                { "sequential_image_generation", "disabled" }
            };
            AppLogger.Info("图片生成请求体", JsonForLog(body));

            var responseText = await PostJsonAsync("https://ark.cn-beijing.volces.com/api/v3/images/generations", new Dictionary<string, string> { { "Authorization", "Bearer " + apiKey } }, body);
            AppLogger.Info("图片生成原始响应", responseText);
            var b64 = ExtractJsonStringValue(responseText, "b64_json");
            // A reply without b64_json is treated as a failure even when the HTTP call itself
            // succeeded.
            if (string.IsNullOrWhiteSpace(b64)) throw new Exception("Seedream 生成成功，但响应里没有可保存的 b64_json 图片数据。");
            var bytes = Convert.FromBase64String(b64);

            Directory.CreateDirectory(outputDir);
            var path = Path.Combine(outputDir, "主图生成(" + (index + 1) + ").png");
            File.WriteAllBytes(path, bytes);
            // The JPEG is made from the PNG already on disk, so the PNG has to be written first.
            SaveImageAsJpegNoSizeLimit(path, Path.ChangeExtension(path, ".jpg"));
            return path;
        }

        /// <summary>
        /// The ratio is tried first, and the pixel size is used only when the ratio does not parse.
        /// If neither parses, 3:4 is used. The chosen width and height are passed to
        /// ScaleToLongEdge with 4096.
        /// </summary>
        static string ResolveSeedreamSize(string ratio, string pixelSize)
        {
            int width, height;
            if (!TryParseRatioSize(ratio, out width, out height))
            {
                if (!TryParsePixelSize(pixelSize, out width, out height))
                {
                    width = 3; height = 4;
                }
            }
            return ScaleToLongEdge(width, height, 4096);
        }
    }
}
