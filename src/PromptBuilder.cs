/*
 * Turns user choices and optional per-image pose plans into text prompts for an image model,
 * returning one PromptItem per requested image. BuildFromPlans first rewrites the plans in place,
 * so later plans in the back-view group and in the front-view group take their group's first
 * plan's non-blank garment and theme fields. It then routes each image to a lower-body builder or
 * an upper/full-body builder, based on crop keywords in the extra text. Those builders fill
 * labelled blocks from plan fields, falling back to generated or randomly picked text, and every
 * piece passes through the same cleaning helpers before joining. All random choices share one
 * Random guarded by a lock. BuildWhiteBackground and BuildDetail build standalone items from fixed
 * text and PromptTemplateStore templates.
 */
using System;
using System.Collections.Generic;

namespace AIModelStudioWpf
{
    /// <summary>
    /// Holds no per-call state of its own; the only shared object written during calls is Rng, and
    /// every random pick locks it.
    /// </summary>
    internal static class PromptBuilder
    {
        /// <summary>
        /// Appended unchanged as the last part of every prompt that Build composes; the plan-based
        /// builders do not include it, so camera wording there comes only from the
        /// photography-style block.
        /// </summary>
        private const string FixedCameraSettings = "镜头参数：50mm定焦镜头，f/2.0光圈，1/200秒快门，ISO 400，佳能EOS R5相机，利用现场自然光拍摄，无反光板，浅景深，背景适度虚化";

        /// <summary>
        /// Shared by all callers; System.Random is not thread-safe, so every draw in this class
        /// happens inside lock (Rng).
        /// </summary>
        private static readonly Random Rng = new Random();

        /// <summary>
        /// Ten mood tags, indexed 0 to 9.
        /// </summary>
        private static readonly string[] MoodDescriptions = new string[]
        {
            "MOOD-TAG-0",
            "MOOD-TAG-1",
            "MOOD-TAG-2",
            "MOOD-TAG-3",
            "MOOD-TAG-4",
            "MOOD-TAG-5",
            "MOOD-TAG-6",
            "MOOD-TAG-7",
            "MOOD-TAG-8",
            "MOOD-TAG-9"
        };

        /// <summary>
        /// Expression tags for the infant group, 34 entries. The toddler list has the same 34. The
        /// child, teen and adult male lists add PA-TAG-34, and the adult female list runs to
        /// PA-TAG-58.
        /// </summary>
        private static readonly string[] InfantExpressionConcepts = new string[]
        {
            "PA-TAG-0",
            "PA-TAG-1",
            "PA-TAG-2",
            "PA-TAG-3",
            "PA-TAG-4",
            "PA-TAG-5",
            "PA-TAG-6",
            "PA-TAG-7",
            "PA-TAG-8",
            "PA-TAG-9",
            "PA-TAG-10",
            "PA-TAG-11",
            "PA-TAG-12",
            "PA-TAG-13",
            "PA-TAG-14",
            "PA-TAG-15",
            "PA-TAG-16",
            "PA-TAG-17",
            "PA-TAG-18",
            "PA-TAG-19",
            "PA-TAG-20",
            "PA-TAG-21",
            "PA-TAG-22",
            "PA-TAG-23",
            "PA-TAG-24",
            "PA-TAG-25",
            "PA-TAG-26",
            "PA-TAG-27",
            "PA-TAG-28",
            "PA-TAG-29",
            "PA-TAG-30",
            "PA-TAG-31",
            "PA-TAG-32",
            "PA-TAG-33"
        };

        private static readonly string[] ToddlerExpressionConcepts = new string[]
        {
            "PA-TAG-0",
            "PA-TAG-1",
            "PA-TAG-2",
            "PA-TAG-3",
            "PA-TAG-4",
            "PA-TAG-5",
            "PA-TAG-6",
            "PA-TAG-7",
            "PA-TAG-8",
            "PA-TAG-9",
            "PA-TAG-10",
            "PA-TAG-11",
            "PA-TAG-12",
            "PA-TAG-13",
            "PA-TAG-14",
            "PA-TAG-15",
            "PA-TAG-16",
            "PA-TAG-17",
            "PA-TAG-18",
            "PA-TAG-19",
            "PA-TAG-20",
            "PA-TAG-21",
            "PA-TAG-22",
            "PA-TAG-23",
            "PA-TAG-24",
            "PA-TAG-25",
            "PA-TAG-26",
            "PA-TAG-27",
            "PA-TAG-28",
            "PA-TAG-29",
            "PA-TAG-30",
            "PA-TAG-31",
            "PA-TAG-32",
            "PA-TAG-33"
        };

        private static readonly string[] ChildExpressionConcepts = new string[]
        {
            "PA-TAG-0",
            "PA-TAG-1",
            "PA-TAG-2",
            "PA-TAG-3",
            "PA-TAG-4",
            "PA-TAG-5",
            "PA-TAG-6",
            "PA-TAG-7",
            "PA-TAG-8",
            "PA-TAG-9",
            "PA-TAG-10",
            "PA-TAG-11",
            "PA-TAG-12",
            "PA-TAG-13",
            "PA-TAG-14",
            "PA-TAG-15",
            "PA-TAG-16",
            "PA-TAG-17",
            "PA-TAG-18",
            "PA-TAG-19",
            "PA-TAG-20",
            "PA-TAG-21",
            "PA-TAG-22",
            "PA-TAG-23",
            "PA-TAG-24",
            "PA-TAG-25",
            "PA-TAG-26",
            "PA-TAG-27",
            "PA-TAG-28",
            "PA-TAG-29",
            "PA-TAG-30",
            "PA-TAG-31",
            "PA-TAG-32",
            "PA-TAG-33",
            "PA-TAG-34"
        };

        private static readonly string[] TeenExpressionConcepts = new string[]
        {
            "PA-TAG-0",
            "PA-TAG-1",
            "PA-TAG-2",
            "PA-TAG-3",
            "PA-TAG-4",
            "PA-TAG-5",
            "PA-TAG-6",
            "PA-TAG-7",
            "PA-TAG-8",
            "PA-TAG-9",
            "PA-TAG-10",
            "PA-TAG-11",
            "PA-TAG-12",
            "PA-TAG-13",
            "PA-TAG-14",
            "PA-TAG-15",
            "PA-TAG-16",
            "PA-TAG-17",
            "PA-TAG-18",
            "PA-TAG-19",
            "PA-TAG-20",
            "PA-TAG-21",
            "PA-TAG-22",
            "PA-TAG-23",
            "PA-TAG-24",
            "PA-TAG-25",
            "PA-TAG-26",
            "PA-TAG-27",
            "PA-TAG-28",
            "PA-TAG-29",
            "PA-TAG-30",
            "PA-TAG-31",
            "PA-TAG-32",
            "PA-TAG-33",
            "PA-TAG-34"
        };

        private static readonly string[] AdultFemaleExpressionConcepts = new string[]
        {
            "PA-TAG-0",
            "PA-TAG-1",
            "PA-TAG-2",
            "PA-TAG-3",
            "PA-TAG-4",
            "PA-TAG-5",
            "PA-TAG-6",
            "PA-TAG-7",
            "PA-TAG-8",
            "PA-TAG-9",
            "PA-TAG-10",
            "PA-TAG-11",
            "PA-TAG-12",
            "PA-TAG-13",
            "PA-TAG-14",
            "PA-TAG-15",
            "PA-TAG-16",
            "PA-TAG-17",
            "PA-TAG-18",
            "PA-TAG-19",
            "PA-TAG-20",
            "PA-TAG-21",
            "PA-TAG-22",
            "PA-TAG-23",
            "PA-TAG-24",
            "PA-TAG-25",
            "PA-TAG-26",
            "PA-TAG-27",
            "PA-TAG-28",
            "PA-TAG-29",
            "PA-TAG-30",
            "PA-TAG-31",
            "PA-TAG-32",
            "PA-TAG-33",
            "PA-TAG-34",
            "PA-TAG-35",
            "PA-TAG-36",
            "PA-TAG-37",
            "PA-TAG-38",
            "PA-TAG-39",
            "PA-TAG-40",
            "PA-TAG-41",
            "PA-TAG-42",
            "PA-TAG-43",
            "PA-TAG-44",
            "PA-TAG-45",
            "PA-TAG-46",
            "PA-TAG-47",
            "PA-TAG-48",
            "PA-TAG-49",
            "PA-TAG-50",
            "PA-TAG-51",
            "PA-TAG-52",
            "PA-TAG-53",
            "PA-TAG-54",
            "PA-TAG-55",
            "PA-TAG-56",
            "PA-TAG-57",
            "PA-TAG-58"
        };

        private static readonly string[] AdultMaleExpressionConcepts = new string[]
        {
            "PA-TAG-0",
            "PA-TAG-1",
            "PA-TAG-2",
            "PA-TAG-3",
            "PA-TAG-4",
            "PA-TAG-5",
            "PA-TAG-6",
            "PA-TAG-7",
            "PA-TAG-8",
            "PA-TAG-9",
            "PA-TAG-10",
            "PA-TAG-11",
            "PA-TAG-12",
            "PA-TAG-13",
            "PA-TAG-14",
            "PA-TAG-15",
            "PA-TAG-16",
            "PA-TAG-17",
            "PA-TAG-18",
            "PA-TAG-19",
            "PA-TAG-20",
            "PA-TAG-21",
            "PA-TAG-22",
            "PA-TAG-23",
            "PA-TAG-24",
            "PA-TAG-25",
            "PA-TAG-26",
            "PA-TAG-27",
            "PA-TAG-28",
            "PA-TAG-29",
            "PA-TAG-30",
            "PA-TAG-31",
            "PA-TAG-32",
            "PA-TAG-33",
            "PA-TAG-34"
        };

        /// <summary>
        /// Style names offered to callers through Styles(); entry 0 equals PR_TAG_0 and entry 1
        /// equals ST_TAG_0, the only two values NormalizeStyleName can return.
        /// </summary>
        private static readonly string[] StyleList = new string[]
        {
            "ST-TAG-0",
            "ST-TAG-1"
        };

        /// <summary>
        /// Maps each style in StyleList to its profile text and is read by ResolveStyleProfile;
        /// because NormalizeStyleName yields only these two keys, that lookup always finds an
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, string> StyleProfiles = new Dictionary<string, string>
        {
            { "ST-TAG-0", "PR-TAG-0" },
            { "ST-TAG-1", "PR-TAG-1" }
        };

        public static string[] Styles()
        {
            // Returns the shared array itself, not a copy, so a caller that writes into it changes
            // the list for every later call.
            return StyleList;
        }

        /// <summary>
        /// 只做拍摄风格别名规范化，不追加产品清单里的“棚拍影棚光”等细节。
        /// </summary>
        public static string NormalizeStyleNameForApi(string style)
        {
            // Delegates to NormalizeStyleName: blank or unrecognised input becomes PR_TAG_0, and
            // only an exact trimmed ST_TAG_0 passes through.
            return NormalizeStyleName(style);
        }

        /// <summary>
        /// How much of the body a prompt frames. Full is the result when the extra text holds
        /// neither crop keyword, Upper comes from PT_BOUND_190 and Lower from CB_TAG_3.
        /// </summary>
        private enum CropMode
        {
            Full,
            Upper,
            Lower
        }

        public static List<PromptItem> BuildFromPlans(List<PosePlan> plans, int count, int backCount, string gender, string age, string gender2, string age2, string ratio, string clothing, string extra, string photoStyle, bool hasScene, bool hasSecondModel, bool backUsesFrontReference)
        {
            // Runs before the loop because it rewrites plan fields in place. Items built
            // afterwards see the aligned values, and the caller's PosePlan objects stay changed
            // after this method returns.
            NormalizeBatchPlanConsistency(plans, count, backCount, photoStyle);

            List<PromptItem> result = new List<PromptItem>();
            // Index runs from 1 to count inclusive, so a count of 0 or less returns an empty list.
            for (int i = 1; i <= count; i++)
            {
                // Plans are matched by position, with item i using plans[i-1]; when the list is
                // null or shorter than count, the remaining items get a null plan and are built
                // entirely from fallbacks.
                PosePlan plan = plans != null && i <= plans.Count ? plans[i - 1] : null;
                // The first backCount items are back views. With count 5 and backCount 2, items 1
                // and 2 are back and items 3 to 5 are front; a backCount of 0 or less makes every
                // item a front view.
                bool isBack = i <= backCount;
                result.Add(BuildOneFromPlan(i, plan, isBack, gender, age, gender2, age2, ratio, clothing, extra, photoStyle, hasScene, hasSecondModel, backUsesFrontReference));
            }
            return result;
        }

        /// <summary>
        /// Builds flat prompts without pose plans: each item joins person, scene, reference,
        /// waist-cover, clothing, extra, framing, style and camera text through ComposePrompt,
        /// instead of the labelled blocks used by the plan-based path.
        /// </summary>
        public static List<PromptItem> Build(int count, int backCount, string gender, string age, string gender2, string age2, string ratio, string clothing, string extra, string photoStyle, bool hasScene, bool hasSecondModel)
        {
            List<PromptItem> result = new List<PromptItem>();
            for (int i = 1; i <= count; i++)
            {
                bool isBack = i <= backCount;
                // Age and gender are recomputed on every iteration but do not vary between items;
                // only isBack and the random waist-cover text differ per item.
                string ageText = NormalizeAge(age);
                string genderText = string.IsNullOrWhiteSpace(gender) ? PT_BOUND_0 : gender;
                // Person text is PT_BOUND_1 + age + PT_BOUND_2 + gender, with NormalizeAge adding
                // the age suffix and a blank gender replaced by PT_BOUND_0.
                string personText = PT_BOUND_1 + ageText + PT_BOUND_2 + genderText;
                if (hasSecondModel)
                {
                    // A second model is appended after PT_BOUND_3, following the same age and
                    // gender rules.
                    personText += PT_BOUND_3 + NormalizeAge(age2) + PT_BOUND_2 + (string.IsNullOrWhiteSpace(gender2) ? PT_BOUND_0 : gender2);
                }

                string sceneText = hasScene ? PT_BOUND_6 : PT_BOUND_7;
                string extraText = string.IsNullOrWhiteSpace(extra) ? string.Empty : extra.Trim();
                // Crop keywords are removed so they do not appear in the prompt.
                // RemoveCropKeywords strips exactly the two keywords that ResolveCropMode looks
                // for, so this first check normally returns Full, and the crop is then taken from
                // the unstripped text below.
                string cleanExtra = RemoveCropKeywords(extraText);
                CropMode cropMode = ResolveCropMode(cleanExtra);
                if (cropMode == CropMode.Full)
                {
                    cropMode = ResolveCropMode(extraText);
                }

                // Back items use PT_BOUND_8 as the reference sentence and front items use
                // PT_BOUND_9.
                string referenceText = isBack ? PT_BOUND_8 : PT_BOUND_9;

                // Framing pairs the crop-specific prefix with the caller's ratio text.
                string framingText = ResolveFramingText(ratio, cropMode);

                List<string> constraints = new List<string>();
                if (!string.IsNullOrWhiteSpace(referenceText))
                {
                    constraints.Add(referenceText);
                }
                if (!string.IsNullOrWhiteSpace(cleanExtra))
                {
                    constraints.Add(cleanExtra);
                }

                // Drawn per item, so roughly one item in five leaves out the waist-cover sentence.
                string waistCoverText = RandomWaistCoverText();

                // Argument order is the order in the final prompt. Empty parts are dropped by
                // ComposePrompt, so a blank clothing or extra adds no separator.
                string prompt = ComposePrompt(
                    personText + PT_BOUND_10 + sceneText,
                    referenceText,
                    waistCoverText,
                    string.IsNullOrWhiteSpace(clothing) ? string.Empty : PT_BOUND_11 + clothing.Trim(),
                    string.IsNullOrWhiteSpace(cleanExtra) ? string.Empty : PT_BOUND_12 + cleanExtra,
                    framingText,
                    ShortStyleProfile(photoStyle, cropMode),
                    FixedCameraSettings);

                // Index is the 1-based position, matching the back/front split above.
                result.Add(new PromptItem { Index = i, Prompt = prompt });
            }

            return result;
        }

        /// <summary>
        /// Aligns a batch in place so images of the same view share one look. The back group is
        /// plans[0..b) and the front group is plans[b..total), where total = min(count,
        /// plans.Count) and b = min(backCount, total). Example: count 6, backCount 2 and five plans
        /// give total 5, a back group of 2 starting at 0, and a front group of 3 starting at 2.
        /// </summary>
        private static void NormalizeBatchPlanConsistency(List<PosePlan> plans, int count, int backCount, string photoStyle)
        {
            // With no plans or a single plan there is nothing to align.
            if (plans == null || plans.Count <= 1) return;

            int total = Math.Min(count, plans.Count);
            // Under the ST_TAG_0 style, person_composition may differ between images, so it is
            // excluded from copying.
            bool allowVariableComposition = NormalizeStyleName(photoStyle) == ST_TAG_0;

            // A backCount at or above total puts every plan in the back group and leaves the front
            // group empty. A negative backCount gives the front group a negative start, which
            // NormalizePlanGroup rejects, so no alignment happens at all.
            NormalizePlanGroup(plans, 0, Math.Min(backCount, total), allowVariableComposition);
            NormalizePlanGroup(plans, Math.Min(backCount, total), total - Math.Min(backCount, total), allowVariableComposition);
        }

        /// <summary>
        /// Copies stable fields from the first plan of the range onto each later plan. The range is
        /// clipped to the list, so a length that overruns stops at plans.Count.
        /// </summary>
        private static void NormalizePlanGroup(List<PosePlan> plans, int start, int length, bool allowVariableComposition)
        {
            if (plans == null || length <= 1 || start < 0 || start >= plans.Count) return;

            // end is clipped so that start + length past the list never indexes beyond
            // plans.Count.
            int end = Math.Min(plans.Count, start + length);
            PosePlan baseline = plans[start];
            // A null first plan leaves the group with no baseline, so the whole group is left
            // untouched; null plans later in the range are skipped one by one.
            if (baseline == null) return;

            for (int i = start + 1; i < end; i++)
            {
                PosePlan target = plans[i];
                if (target == null) continue;

                CopyStablePlanFields(baseline, target, allowVariableComposition);
            }
        }

        /// <summary>
        /// Copies only garment, theme and style fields. Pose fields such as description, limbs,
        /// face, emotion, action_expression, model_angle and camera_angle are left alone, so each
        /// image keeps its own pose.
        /// </summary>
        private static void CopyStablePlanFields(PosePlan source, PosePlan target, bool allowVariableComposition)
        {
            if (source == null || target == null) return;

            // Each copy is skipped when the source field is blank, so the target keeps its own
            // value instead of being cleared.
            CopyIfNotBlank(source.task_goal, value => target.task_goal = value);
            CopyIfNotBlank(source.shooting_theme, value => target.shooting_theme = value);
            CopyIfNotBlank(source.image_atmosphere, value => target.image_atmosphere = value);
            if (!allowVariableComposition) CopyIfNotBlank(source.person_composition, value => target.person_composition = value);
            CopyIfNotBlank(source.garment_info, value => target.garment_info = value);
            CopyIfNotBlank(source.outfit_info, value => target.outfit_info = value);
            CopyIfNotBlank(source.photography_style, value => target.photography_style = value);

            CopyIfNotBlank(source.garment_style, value => target.garment_style = value);
            CopyIfNotBlank(source.fabric, value => target.fabric = value);
            CopyIfNotBlank(source.upper_outline, value => target.upper_outline = value);
            CopyIfNotBlank(source.lower_outline, value => target.lower_outline = value);
            CopyIfNotBlank(source.hem_position, value => target.hem_position = value);
            CopyIfNotBlank(source.gravity_behavior, value => target.gravity_behavior = value);
            CopyIfNotBlank(source.decorations, value => target.decorations = value);
            CopyIfNotBlank(source.color_codes, value => target.color_codes = value);
            CopyIfNotBlank(source.shadow_highlight_colors, value => target.shadow_highlight_colors = value);
            CopyIfNotBlank(source.front_description, value => target.front_description = value);
            CopyIfNotBlank(source.back_description, value => target.back_description = value);
        }

        /// <summary>
        /// Calls the setter only for a non-blank value, which means copying can add or overwrite
        /// text but never erase it.
        /// </summary>
        private static void CopyIfNotBlank(string value, Action<string> setter)
        {
            if (setter == null || string.IsNullOrWhiteSpace(value)) return;
            setter(value);
        }

        /// <summary>
        /// Chooses a builder per item: a Lower crop goes to BuildLowerBodyPrompt and anything else
        /// to BuildUpperOrFullBodyPrompt. Both produce labelled block prompts from the plan.
        /// </summary>
        private static PromptItem BuildOneFromPlan(int index, PosePlan plan, bool isBack, string gender, string age, string gender2, string age2, string ratio, string clothing, string extra, string photoStyle, bool hasScene, bool hasSecondModel, bool backUsesFrontReference)
        {
            string ageText = NormalizeAge(age);
            string genderText = string.IsNullOrWhiteSpace(gender) ? PT_BOUND_0 : gender;
            string personText = PT_BOUND_1 + ageText + PT_BOUND_2 + genderText;
            if (hasSecondModel)
            {
                personText += PT_BOUND_3 + NormalizeAge(age2) + PT_BOUND_2 + (string.IsNullOrWhiteSpace(gender2) ? PT_BOUND_0 : gender2);
            }

            // Same crop resolution as in Build. Keywords are stripped for the prompt text, and the
            // crop mode falls back to the raw text when the stripped text yields Full.
            string extraText = string.IsNullOrWhiteSpace(extra) ? string.Empty : extra.Trim();
            string cleanExtra = RemoveCropKeywords(extraText);
            CropMode cropMode = ResolveCropMode(cleanExtra);
            if (cropMode == CropMode.Full)
            {
                cropMode = ResolveCropMode(extraText);
            }

            if (cropMode == CropMode.Lower)
            {
                // The lower-body builder receives neither photoStyle nor hasScene, so those
                // settings do not reach lower-body prompts.
                return BuildLowerBodyPrompt(index, plan, isBack, gender, age, clothing, cleanExtra);
            }

            return BuildUpperOrFullBodyPrompt(index, plan, isBack, gender, age, clothing, cleanExtra, photoStyle, hasScene, cropMode, backUsesFrontReference);
        }

        /// <summary>
        /// Fills the twelve prompt blocks for upper or full framing. Each block prefers the plan's
        /// own field when it is non-blank after CleanPromptSegment; otherwise it uses a fallback
        /// built from the user's choices, the plan's detailed fields or a random pick.
        /// </summary>
        private static PromptItem BuildUpperOrFullBodyPrompt(int index, PosePlan plan, bool isBack, string gender, string age, string clothing, string extraText, string photoStyle, bool hasScene, CropMode cropMode, bool backUsesFrontReference)
        {
            string ageText = NormalizeAge(age);
            // Gender is trimmed here, unlike in Build, where it is used as given.
            string genderText = string.IsNullOrWhiteSpace(gender) ? PT_BOUND_0 : gender.Trim();
            string sceneText = hasScene ? PT_BOUND_6 : PT_BOUND_7;
            // The front-reference sentence is used only for back views, and only when the caller
            // says the back reuses the front reference.
            string referenceText = isBack && backUsesFrontReference ? PT_BOUND_13 : string.Empty;
            string crop = cropMode == CropMode.Upper ? "上半身" : PT_BOUND_14;

            // Back views always build their action from body orientation and limbs and ignore
            // plan.action_expression. Front views use action_expression, or else pose text plus
            // face text joined by PT_BOUND_28.
            string actionExpression = isBack ? ExtractBackBodyActionText(plan, cropMode) : BlockOrFallback(plan == null ? string.Empty : plan.action_expression, ExtractModelPoseText(plan, cropMode) + PT_BOUND_28 + ExtractFaceExpressionText(plan, isBack, cropMode));
            // The task goal falls back to DefaultTaskGoal for the chosen style and crop.
            string taskGoal = BlockOrFallback(plan == null ? string.Empty : plan.task_goal, DefaultTaskGoal(photoStyle, cropMode));
            string shootingTheme = plan == null ? string.Empty : plan.shooting_theme;
            string imageAtmosphere = plan == null ? string.Empty : plan.image_atmosphere;
            // The garment-state block always comes from PromptTemplateStore under key PT_BOUND_16,
            // independent of the plan.
            string garmentState = PromptTemplateStore.GetRequired(PT_BOUND_16);
            // Composition fallback is PT_BOUND_1 + age + PT_BOUND_2 + gender, then scene and crop
            // words joined by PT_BOUND_28; it describes only the first model.
            string personComposition = BlockOrFallback(plan == null ? string.Empty : plan.person_composition, PT_BOUND_1 + ageText + PT_BOUND_2 + genderText + PT_BOUND_28 + sceneText + PT_BOUND_28 + crop);
            // The reference sentence is added only inside the fallback, so it does not appear when
            // the plan supplies its own garment_info.
            string garmentInfo = BlockOrFallback(plan == null ? string.Empty : plan.garment_info, ExtractGarmentSummaryText(plan, cropMode) + (string.IsNullOrWhiteSpace(referenceText) ? string.Empty : PT_BOUND_28 + referenceText));
            // The outfit block appears only when the plan or the user's clothing text provides
            // something; blank clothing gives an empty fallback, and the block is dropped.
            string outfitInfo = BlockOrFallback(plan == null ? string.Empty : plan.outfit_info, string.IsNullOrWhiteSpace(clothing) ? string.Empty : PT_BOUND_21 + clothing.Trim());
            // RandomModelAngle runs even when the plan has a model_angle, because C# evaluates the
            // fallback argument before BlockOrFallback is called; a random number is consumed
            // either way.
            string modelAngle = BlockOrFallback(plan == null ? string.Empty : plan.model_angle, RandomModelAngle(isBack));
            // Upper crops fall back to camera angle PT_BOUND_22, and full crops to PT_BOUND_23.
            string cameraAngle = BlockOrFallback(plan == null ? string.Empty : plan.camera_angle, cropMode == CropMode.Upper ? PT_BOUND_22 : PT_BOUND_23);
            // The style fallback is the short profile for the crop followed by PT_BOUND_24.
            string photographyStyle = BlockOrFallback(plan == null ? string.Empty : plan.photography_style, ShortStyleProfile(photoStyle, cropMode) + PT_BOUND_24);

            // Passing extraText means the last block falls back to PT_BOUND_73 when the user gave
            // no extra text.
            string prompt = ComposeBlockPrompt(taskGoal, shootingTheme, imageAtmosphere, garmentState, personComposition, garmentInfo, outfitInfo, actionExpression, modelAngle, cameraAngle, photographyStyle, extraText);
            return new PromptItem { Index = index, Prompt = prompt };
        }

        /// <summary>
        /// Builds a back-view action from orientation, angle, arms and, unless the crop is Upper,
        /// legs. Each value has its labels and side words normalised before joining.
        /// </summary>
        private static string ExtractBackBodyActionText(PosePlan plan, CropMode cropMode)
        {
            string backAction = JoinShort(
                StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.body_orientation)),
                StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.body_angle)),
                StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.right_arm)),
                StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.left_arm)),
                cropMode == CropMode.Upper ? string.Empty : StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.right_leg)),
                cropMode == CropMode.Upper ? string.Empty : StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.left_leg)));

            // Capping happens before the suffix is added, so the returned text can exceed 42
            // characters by the length of PT_BOUND_26.
            backAction = ShortenPhrase(backAction, 42);
            // When every source field cleaned to empty, PT_BOUND_25 stands in so the block still
            // has an action.
            if (string.IsNullOrWhiteSpace(backAction)) backAction = PT_BOUND_25;
            return backAction + PT_BOUND_26;
        }

        /// <summary>
        /// Summarises the garment from style and fabric, 18 characters each, plus outlines. Upper
        /// crops use one upper outline capped at 30; other crops use upper and lower outlines at 22
        /// each.
        /// </summary>
        private static string ExtractGarmentSummaryText(PosePlan plan, CropMode cropMode)
        {
            // A null plan gives the generic PT_BOUND_27, the same result as a plan whose fields
            // are all blank.
            if (plan == null) return PT_BOUND_27;

            List<string> parts = new List<string>();
            AddPlainPart(parts, ShortenPhrase(plan.garment_style, 18));
            AddPlainPart(parts, ShortenPhrase(plan.fabric, 18));
            if (cropMode == CropMode.Upper)
            {
                AddPlainPart(parts, ShortenPhrase(plan.upper_outline, 30));
            }
            else
            {
                AddPlainPart(parts, ShortenPhrase(plan.upper_outline, 22));
                AddPlainPart(parts, ShortenPhrase(plan.lower_outline, 22));
            }

            // The joined summary is capped again at 58, so three or four capped parts plus
            // separators still fit one limit.
            string text = string.Join(PT_BOUND_28, parts.ToArray());
            return string.IsNullOrWhiteSpace(text) ? PT_BOUND_27 : ShortenPhrase(text, 58);
        }

        /// <summary>
        /// Picks uniformly from four front or three back angles; the arrays are rebuilt on every
        /// call.
        /// </summary>
        private static string RandomModelAngle(bool isBack)
        {
            string[] frontAngles = new string[]
            {
                PT_BOUND_29,
                PT_BOUND_30,
                PT_BOUND_31,
                PT_BOUND_32
            };
            string[] backAngles = new string[]
            {
                PT_BOUND_33,
                PT_BOUND_34,
                PT_BOUND_35
            };
            // Serialises access to the shared Random across threads.
            lock (Rng)
            {
                return isBack ? backAngles[Rng.Next(backAngles.Length)] : frontAngles[Rng.Next(frontAngles.Length)];
            }
        }

        /// <summary>
        /// Pose text prefers plan.description. Only when that cleans to empty are arms and, except
        /// for Upper, legs joined instead.
        /// </summary>
        private static string ExtractModelPoseText(PosePlan plan, CropMode cropMode)
        {
            string pose = CleanActionText(plan == null ? string.Empty : plan.description);
            if (string.IsNullOrWhiteSpace(pose))
            {
                pose = JoinShort(
                    StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.right_arm)),
                    StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.left_arm)),
                    cropMode == CropMode.Upper ? string.Empty : StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.right_leg)),
                    cropMode == CropMode.Upper ? string.Empty : StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.left_leg)));
            }

            // The cap of 34 applies whether the text came from the description or from the joined
            // limbs.
            pose = ShortenPhrase(pose, 34);
            // If nothing remains after cleaning, a random pose is taken from three upper or three
            // whole-body options below.
            if (!string.IsNullOrWhiteSpace(pose)) return pose;

            string[] upper = new string[]
            {
                PT_BOUND_36,
                PT_BOUND_37,
                PT_BOUND_38
            };
            string[] whole = new string[]
            {
                PT_BOUND_39,
                PT_BOUND_40,
                PT_BOUND_41
            };
            lock (Rng)
            {
                if (cropMode == CropMode.Upper) return upper[Rng.Next(upper.Length)];
                return whole[Rng.Next(whole.Length)];
            }
        }

        private static string ExtractFaceExpressionText(PosePlan plan, bool isBack, CropMode cropMode)
        {
            // Back views get the fixed PT_BOUND_42 regardless of the plan's face fields.
            if (isBack) return PT_BOUND_42;
            // Joins face direction, eye direction, emotion (prefixed by CleanEmotionText), mouth
            // and eyes, skipping blanks.
            string face = JoinShort(
                CleanActionText(plan == null ? string.Empty : plan.face_direction),
                CleanActionText(plan == null ? string.Empty : plan.eye_direction),
                CleanEmotionText(plan == null ? string.Empty : plan.emotion),
                CleanActionText(plan == null ? string.Empty : plan.mouth),
                CleanActionText(plan == null ? string.Empty : plan.eyes));
            // The three phrases are removed before the 20-character cap, so they never take up
            // room within it.
            face = face.Replace(PT_BOUND_43, string.Empty).Replace(PT_BOUND_44, string.Empty).Replace(PT_BOUND_45, string.Empty);
            face = ShortenPhrase(face, 20);
            if (!string.IsNullOrWhiteSpace(face)) return face;
            // An empty result falls back to PT_BOUND_46 for Upper and PT_BOUND_269 otherwise.
            return cropMode == CropMode.Upper ? PT_BOUND_46 : PT_BOUND_269;
        }

        /// <summary>
        /// Builds the lower-body prompt. Outline, pants type, a random angle and a restricted pose
        /// feed the same twelve blocks, and plan fields still win whenever they are non-blank.
        /// </summary>
        private static PromptItem BuildLowerBodyPrompt(int index, PosePlan plan, bool isBack, string gender, string age, string clothing, string extraText)
        {
            string ageText = NormalizeAge(age);
            string genderText = string.IsNullOrWhiteSpace(gender) ? PT_BOUND_0 : gender.Trim();

            string lowerOutlineText = ExtractLowerOutlineText(plan);
            string pantsTypeText = ExtractPantsTypeText(plan, ageText, genderText);
            // Drawn even when the plan later supplies model_angle.
            string lowerAngle = RandomLowerBodyAngle(isBack);
            string lowerPose = ExtractLowerPoseText(plan);
            // Back views wrap the pose in PT_BOUND_47 and PT_BOUND_48 and ignore
            // plan.action_expression; front views prefer action_expression, else PT_BOUND_270 plus
            // the pose.
            string actionExpression = isBack ? PT_BOUND_47 + lowerPose + PT_BOUND_48 : BlockOrFallback(plan == null ? string.Empty : plan.action_expression, PT_BOUND_270 + lowerPose);

            // The default task goal is fixed to style PR_TAG_0, so DefaultTaskGoal returns
            // PT_BOUND_79 here whatever photoStyle the caller chose. The garment-state block comes
            // from template key PT_BOUND_49.
            string prompt = ComposeBlockPrompt(
                BlockOrFallback(plan == null ? string.Empty : plan.task_goal, DefaultTaskGoal(PR_TAG_0, CropMode.Lower)),
                plan == null ? string.Empty : plan.shooting_theme,
                plan == null ? string.Empty : plan.image_atmosphere,
                PromptTemplateStore.GetRequired(PT_BOUND_49),
                BlockOrFallback(plan == null ? string.Empty : plan.person_composition, PT_BOUND_50 + ageText + genderText + PT_BOUND_51),
                BlockOrFallback(plan == null ? string.Empty : plan.garment_info, lowerOutlineText + PT_BOUND_28 + pantsTypeText + PT_BOUND_52),
                BlockOrFallback(plan == null ? string.Empty : plan.outfit_info, string.IsNullOrWhiteSpace(clothing) ? string.Empty : PT_BOUND_53 + clothing.Trim()),
                actionExpression,
                BlockOrFallback(plan == null ? string.Empty : plan.model_angle, PT_BOUND_54 + lowerAngle),
                BlockOrFallback(plan == null ? string.Empty : plan.camera_angle, PT_BOUND_55),
                BlockOrFallback(plan == null ? string.Empty : plan.photography_style, PT_BOUND_56),
                extraText);

            return new PromptItem { Index = index, Prompt = prompt };
        }

        /// <summary>
        /// Takes lower_outline unless CleanLowerValue rejects it, and caps it at 28 characters.
        /// </summary>
        private static string ExtractLowerOutlineText(PosePlan plan)
        {
            string outline = CleanLowerValue(plan == null ? string.Empty : plan.lower_outline);
            outline = ShortenPhrase(outline, 28);
            // An empty outline becomes PT_BOUND_57, which is returned without the LO_TAG_0 check.
            if (string.IsNullOrWhiteSpace(outline)) return PT_BOUND_57;
            // LO_TAG_0 is prefixed only when absent, so the prefix never appears twice.
            if (outline.Contains(LO_TAG_0)) return outline;
            return LO_TAG_0 + outline;
        }

        /// <summary>
        /// Builds the pants-type sentence. Example: a garment_style of X gives PT_BOUND_58 + age +
        /// gender + PT_BOUND_59 + X + GA_TAG_5.
        /// </summary>
        private static string ExtractPantsTypeText(PosePlan plan, string ageText, string genderText)
        {
            string style = CleanLowerValue(plan == null ? string.Empty : plan.garment_style);
            style = ShortenPhrase(style, 20);
            // A blank or rejected style falls back to a fixed one-character literal.
            if (string.IsNullOrWhiteSpace(style)) style = @"裤";
            // GA_TAG_5 is appended only when the style does not already contain it.
            if (!style.Contains(GA_TAG_5)) style = style + GA_TAG_5;
            return PT_BOUND_58 + ageText + genderText + PT_BOUND_59 + style;
        }

        /// <summary>
        /// Same choices and weights as RandomModelAngle, used on the lower-body path.
        /// </summary>
        private static string RandomLowerBodyAngle(bool isBack)
        {
            string[] frontAngles = new string[]
            {
                PT_BOUND_29,
                PT_BOUND_30,
                PT_BOUND_31,
                PT_BOUND_32
            };
            string[] backAngles = new string[]
            {
                PT_BOUND_33,
                PT_BOUND_34,
                PT_BOUND_35
            };

            lock (Rng)
            {
                return isBack ? backAngles[Rng.Next(backAngles.Length)] : frontAngles[Rng.Next(frontAngles.Length)];
            }
        }

        /// <summary>
        /// Pose text for lower framing: description first, else all four limbs joined.
        /// </summary>
        private static string ExtractLowerPoseText(PosePlan plan)
        {
            string poseText = CleanActionText(plan == null ? string.Empty : plan.description);

            if (string.IsNullOrWhiteSpace(poseText))
            {
                poseText = JoinShort(
                    StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.right_arm)),
                    StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.left_arm)),
                    StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.right_leg)),
                    StripLimbSide(CleanActionText(plan == null ? string.Empty : plan.left_leg)));
            }

            // Order matters: forbidden words are removed first, then a hand-interaction lead is
            // ensured, and the cap comes last. The lead therefore survives, and it is the end of
            // the pose that gets cut.
            poseText = RemoveForbiddenLowerPoseWords(poseText);
            poseText = EnsureLowerPoseHandInteraction(poseText);
            poseText = ShortenPhrase(poseText, 28);

            // When nothing remains, the pose is picked at random, and that pick bypasses the
            // forbidden-word and hand checks.
            if (!string.IsNullOrWhiteSpace(poseText)) return poseText;

            lock (Rng)
            {
                // Rng.Next(5) == 0 holds for one value in five, so about 20% of fallbacks use one
                // of the three still poses and the rest use one of the four normal poses.
                bool standingStill = Rng.Next(5) == 0;

                if (standingStill)
                {
                    string[] poses = new string[]
                    {
                        LP_BOUND_0,
                        LP_BOUND_1,
                        LP_BOUND_2
                    };
                    return poses[Rng.Next(poses.Length)];
                }

                string[] normalPoses = new string[]
                {
                    LP_BOUND_3,
                    LP_BOUND_4,
                    LP_BOUND_5,
                    LP_BOUND_6
                };
                return normalPoses[Rng.Next(normalPoses.Length)];
            }
        }

        /// <summary>
        /// Leaves the text alone if it already contains any of LP_BOUND_7 to LP_BOUND_14.
        /// </summary>
        private static string EnsureLowerPoseHandInteraction(string value)
        {
            string text = CleanPromptSegment(value);
            // Empty input stays empty, so the caller's random fallback can still apply.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            if (text.Contains(LP_BOUND_7) ||
                text.Contains(LP_BOUND_8) ||
                text.Contains(LP_BOUND_9) ||
                text.Contains(LP_BOUND_10) ||
                text.Contains(LP_BOUND_11) ||
                text.Contains(LP_BOUND_12) ||
                text.Contains(LP_BOUND_13) ||
                text.Contains(LP_BOUND_14))
            {
                return text;
            }

            // Otherwise the text is prefixed with LP_BOUND_15, adding its length before the
            // 28-character cap.
            return LP_BOUND_15 + text;
        }

        /// <summary>
        /// Deletes every occurrence of each of the 19 words, in list order. Null input is treated
        /// as empty.
        /// </summary>
        private static string RemoveForbiddenLowerPoseWords(string value)
        {
            string text = value ?? string.Empty;
            string[] forbidden = new string[]
            {
                LP_BOUND_16,
                LP_BOUND_17,
                LP_BOUND_18,
                LP_BOUND_19,
                LP_BOUND_20,
                LP_BOUND_21,
                LP_BOUND_22,
                LP_BOUND_23,
                LP_BOUND_24,
                LP_BOUND_25,
                LP_BOUND_26,
                LP_BOUND_27,
                LP_BOUND_28,
                LP_BOUND_29,
                LP_BOUND_30,
                LP_BOUND_31,
                LP_BOUND_32,
                LP_BOUND_33,
                LP_BOUND_34
            };

            for (int i = 0; i < forbidden.Length; i++)
            {
                text = text.Replace(forbidden[i], string.Empty);
            }

            // Trimming runs once at the end, so separators left between two removed words in the
            // middle of the text remain.
            return text.Trim(CHAR_TRIM_LIST_0);
        }

        /// <summary>
        /// Cleans first, then cuts to maxChars UTF-16 characters and trims separators from the
        /// ends. Example: a cleaned 50-character text with maxChars 42 keeps the first 42; if the
        /// 42nd is '，' the result has 41. Because cleaning comes before measuring, removed markers
        /// never count toward the limit.
        /// </summary>
        private static string ShortenPhrase(string value, int maxChars) { value = CleanPromptSegment(value); if (string.IsNullOrWhiteSpace(value) || value.Length <= maxChars) return value; return value.Substring(0, maxChars).Trim(CHAR_TRIM_LIST_3); }

        /// <summary>
        /// Returns empty for one draw in five and PT_BOUND_60 otherwise.
        /// </summary>
        private static string RandomWaistCoverText()
        {
            lock (Rng)
            {
                bool absent = Rng.Next(5) == 0;
                return absent ? string.Empty : PT_BOUND_60;
            }
        }

        /// <summary>
        /// Cleans each part and drops empty ones so no doubled separator appears. Example: parts a,
        /// blank, b give a + PT_BOUND_28 + b.
        /// </summary>
        private static string ComposePrompt(params string[] parts)
        {
            List<string> cleanParts = new List<string>();

            for (int i = 0; i < parts.Length; i++)
            {
                string cleanPart = CleanPromptSegment(parts[i]);
                if (string.IsNullOrWhiteSpace(cleanPart)) continue;

                cleanParts.Add(cleanPart);
            }

            // The joined text is cleaned once more, so separator runs formed at part boundaries
            // are collapsed too.
            return CleanPromptSegment(string.Join(PT_BOUND_28, cleanParts.ToArray()));
        }

        /// <summary>
        /// Emits blocks in a fixed order, task goal first and extra last. Each non-empty value
        /// becomes a title line followed by a value line.
        /// </summary>
        private static string ComposeBlockPrompt(string taskGoal, string shootingTheme, string imageAtmosphere, string garmentState, string personComposition, string garmentInfo, string outfitInfo, string actionExpression, string modelAngle, string cameraAngle, string photographyStyle, string extra)
        {
            List<string> lines = new List<string>();
            AddPromptBlock(lines, PT_BOUND_61, taskGoal);
            AddPromptBlock(lines, PT_BOUND_62, shootingTheme);
            AddPromptBlock(lines, PT_BOUND_63, imageAtmosphere);
            AddPromptBlock(lines, PT_BOUND_64, garmentState);
            AddPromptBlock(lines, PT_BOUND_65, personComposition);
            AddPromptBlock(lines, PT_BOUND_66, garmentInfo);
            AddPromptBlock(lines, PT_BOUND_67, outfitInfo);
            AddPromptBlock(lines, PT_BOUND_68, actionExpression);
            AddPromptBlock(lines, PT_BOUND_69, modelAngle);
            AddPromptBlock(lines, PT_BOUND_70, cameraAngle);
            AddPromptBlock(lines, PT_BOUND_71, photographyStyle);
            // Blank extra falls back to PT_BOUND_73, so the extra block is present even without
            // user input.
            AddPromptBlock(lines, PT_BOUND_72, string.IsNullOrWhiteSpace(extra) ? PT_BOUND_73 : extra);
            // Lines are joined with PT_BOUND_74, which separates titles from values as well as
            // blocks from each other.
            return string.Join(PT_BOUND_74, lines.ToArray());
        }

        /// <summary>
        /// Picks one of six task goals by style and crop. ST_TAG_0 uses PT_BOUND_75, 76 or 77, and
        /// every other style uses PT_BOUND_78, 79 or 80, for Upper, Lower and Full in that order.
        /// </summary>
        private static string DefaultTaskGoal(string style, CropMode cropMode)
        {
            string normalized = NormalizeStyleName(style);
            if (normalized == ST_TAG_0)
            {
                if (cropMode == CropMode.Upper) return PT_BOUND_75;
                if (cropMode == CropMode.Lower) return PT_BOUND_76;
                return PT_BOUND_77;
            }
            if (cropMode == CropMode.Upper) return PT_BOUND_78;
            if (cropMode == CropMode.Lower) return PT_BOUND_79;
            return PT_BOUND_80;
        }

        /// <summary>
        /// Skips the whole block, title included, when the cleaned value is empty, so a blank field
        /// leaves no orphan heading.
        /// </summary>
        private static void AddPromptBlock(List<string> lines, string title, string value)
        {
            value = CleanPromptSegment(value);
            if (string.IsNullOrWhiteSpace(value)) return;
            // The title is wrapped as PT_BOUND_81 + title + PT_BOUND_82 on its own line.
            lines.Add(PT_BOUND_81 + title + PT_BOUND_82);
            lines.Add(value);
        }

        private static string BlockOrFallback(string value, string fallback)
        {
            value = CleanPromptSegment(value);
            if (!string.IsNullOrWhiteSpace(value)) return value;
            // The fallback is cleaned too, so a fallback that cleans to empty makes AddPromptBlock
            // omit the block.
            return CleanPromptSegment(fallback);
        }

        /// <summary>
        /// Shared cleaner for every prompt piece. CleanPlanValue may blank the whole value. Then
        /// PT_BOUND_83 is collapsed to PT_BOUND_28, PT_BOUND_84 is replaced with a fixed character,
        /// and PT_BOUND_83 is collapsed again in case the second step produced it. Each loop ends
        /// only once no occurrence remains.
        /// </summary>
        private static string CleanPromptSegment(string value)
        {
            string text = CleanPlanValue(value);
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            while (text.Contains(PT_BOUND_83)) text = text.Replace(PT_BOUND_83, PT_BOUND_28);
            while (text.Contains(PT_BOUND_84)) text = text.Replace(PT_BOUND_84, @"⅓");
            while (text.Contains(PT_BOUND_83)) text = text.Replace(PT_BOUND_83, PT_BOUND_28);

            // CHAR_TRIM_LIST_3 also removes semicolons, which CleanPlanValue's own trim leaves in
            // place.
            return text.Trim(CHAR_TRIM_LIST_3);
        }

        /// <summary>
        /// Returns the style name, normalised to PR_TAG_0 or ST_TAG_0, followed by a crop-specific
        /// suffix.
        /// </summary>
        private static string ShortStyleProfile(string style, CropMode cropMode)
        {
            string normalized = NormalizeStyleName(style);
            // The suffix is PT_BOUND_85 for Lower, PT_BOUND_86 for Upper and PT_BOUND_87 for Full.
            if (cropMode == CropMode.Lower) return normalized + PT_BOUND_85;
            if (cropMode == CropMode.Upper) return normalized + PT_BOUND_86;
            return normalized + PT_BOUND_87;
        }


        /// <summary>
        /// Flattens a plan into one line; a null plan gives an empty string.
        /// </summary>
        private static string PosePlanToText(PosePlan plan, bool isBack, CropMode cropMode)
        {
            if (plan == null) return string.Empty;

            List<string> parts = new List<string>();
            // Description is kept outside Lower crops, and emotion only for front views outside
            // Lower.
            if (cropMode != CropMode.Lower) AddPlainPart(parts, CleanActionText(plan.description));
            if (!isBack && cropMode != CropMode.Lower) AddPlainPart(parts, CleanEmotionText(plan.emotion));
            AddPlainPart(parts, BuildOrientationText(plan.body_orientation, plan.body_angle));
            AddPlainPart(parts, BuildGenericLimbText(plan.right_arm, plan.left_arm));

            // Legs are left out for Upper crops, where they are outside the frame.
            if (cropMode != CropMode.Upper)
            {
                AddPlainPart(parts, BuildGenericLimbText(plan.right_leg, plan.left_leg));
            }

            // Face details are kept only for front views outside Lower crops.
            if (!isBack && cropMode != CropMode.Lower)
            {
                AddPlainPart(parts, BuildFaceText(plan.face_direction, plan.eye_direction, plan.mouth, plan.eyes));
            }

            return string.Join(PT_BOUND_28, parts.ToArray());
        }

        /// <summary>
        /// Appends the cleaned value only when it is non-blank, so joins get no empty entries.
        /// </summary>
        private static void AddPlainPart(List<string> parts, string value)
        {
            value = CleanPlanValue(value);
            if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
        }

        /// <summary>
        /// Joins orientation and angle and strips generated labels.
        /// </summary>
        private static string BuildOrientationText(string orientation, string angle)
        {
            string text = JoinShort(CleanActionText(orientation), CleanActionText(angle));
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            text = RemoveGeneratedLabels(text);
            // PT_BOUND_88 is prefixed unless the text already holds the first marker literal.
            if (!text.Contains(@"╉" )) text = PT_BOUND_88 + text;
            // PT_BOUND_89 is appended unless the text holds one of three literals, two of which
            // equal PT_BOUND_271 and PT_BOUND_29.
            if (!text.Contains(@"╊") && !text.Contains(@"紨") && !text.Contains(@"娖")) text += PT_BOUND_89;
            return text;
        }

        /// <summary>
        /// Joins two limb descriptions after cleaning and side normalisation; blanks are skipped.
        /// </summary>
        private static string BuildGenericLimbText(string first, string second)
        {
            return JoinShort(StripLimbSide(CleanActionText(first)), StripLimbSide(CleanActionText(second)));
        }

        /// <summary>
        /// Joins four face details in the order face direction, eye direction, mouth, eyes.
        /// </summary>
        private static string BuildFaceText(string faceDirection, string eyeDirection, string mouth, string eyes)
        {
            return JoinShort(CleanActionText(faceDirection), CleanActionText(eyeDirection), CleanActionText(mouth), CleanActionText(eyes));
        }

        /// <summary>
        /// Prefixes PT_BOUND_90 unless the cleaned text already contains it, so repeated calls do
        /// not stack the prefix.
        /// </summary>
        private static string CleanEmotionText(string value) { string v = CleanActionText(value); if (string.IsNullOrWhiteSpace(v)) return string.Empty; return v.Contains(PT_BOUND_90) ? v : PT_BOUND_90 + v; }

        /// <summary>
        /// Cleans a pose value and strips generated labels, then applies fixed substitutions and
        /// trims separators.
        /// </summary>
        private static string CleanActionText(string value)
        {
            string text = CleanPlanValue(value);
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            text = RemoveGeneratedLabels(text);
            // PT_BOUND_91 and a literal both become PT_BOUND_92, PT_BOUND_93 becomes PT_BOUND_94
            // and PT_BOUND_95 becomes PT_BOUND_96; PT_BOUND_97 is then deleted.
            text = text.Replace(PT_BOUND_91, PT_BOUND_92);
            text = text.Replace(@"﹢宦", PT_BOUND_92);
            text = text.Replace(PT_BOUND_93, PT_BOUND_94);
            text = text.Replace(PT_BOUND_95, PT_BOUND_96);
            text = text.Replace(PT_BOUND_97, string.Empty);

            return text.Trim(CHAR_TRIM_LIST_0);
        }

        /// <summary>
        /// Deletes every occurrence of 28 label strings, in list order. Each Replace works on the
        /// previous result, so a label formed by an earlier deletion is still removed if it comes
        /// later in the list.
        /// </summary>
        private static string RemoveGeneratedLabels(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            string text = value;
            string[] labels = new string[]
            {
                PT_BOUND_98,
                PT_BOUND_99,
                PT_BOUND_100,
                PT_BOUND_101,
                PT_BOUND_102,
                PT_BOUND_103,
                PT_BOUND_104,
                PT_BOUND_105,
                PT_BOUND_106,
                PT_BOUND_107,
                PT_BOUND_108,
                PT_BOUND_109,
                PT_BOUND_110,
                PT_BOUND_111,
                PT_BOUND_112,
                PT_BOUND_113,
                PT_BOUND_114,
                PT_BOUND_115,
                PT_BOUND_116,
                PT_BOUND_117,
                PT_BOUND_118,
                PT_BOUND_119,
                PT_BOUND_120,
                PT_BOUND_121,
                PT_BOUND_122,
                PT_BOUND_123,
                PT_BOUND_124,
                PT_BOUND_272
            };

            for (int i = 0; i < labels.Length; i++) text = text.Replace(labels[i], string.Empty);
            return text.Trim(CHAR_TRIM_LIST_0);
        }

        /// <summary>
        /// Maps side-specific limb words onto shared forms in five pairs. PT_BOUND_125 and 127
        /// become 126, 128 and 130 become 129, 131 and 132 become 126, 133 and 135 become 134, and
        /// 136 and 138 become 137. Order matters when one word contains another.
        /// </summary>
        private static string StripLimbSide(string value) { if (string.IsNullOrWhiteSpace(value)) return string.Empty; string text = value; text = text.Replace(PT_BOUND_125, PT_BOUND_126).Replace(PT_BOUND_127, PT_BOUND_126); text = text.Replace(PT_BOUND_128, PT_BOUND_129).Replace(PT_BOUND_130, PT_BOUND_129); text = text.Replace(PT_BOUND_131, PT_BOUND_126).Replace(PT_BOUND_132, PT_BOUND_126); text = text.Replace(PT_BOUND_133, PT_BOUND_134).Replace(PT_BOUND_135, PT_BOUND_134); text = text.Replace(PT_BOUND_136, PT_BOUND_137).Replace(PT_BOUND_138, PT_BOUND_137); return text.Trim(CHAR_TRIM_LIST_0); }

        /// <summary>
        /// Cleans each value, drops blanks and joins with PT_BOUND_28. It applies no length cap;
        /// callers add one with ShortenPhrase.
        /// </summary>
        private static string JoinShort(params string[] values)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < values.Length; i++)
            {
                string value = CleanPlanValue(values[i]);
                if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
            }
            return string.Join(PT_BOUND_28, parts.ToArray());
        }


        /// <summary>
        /// Produces labelled garment lines joined by PT_BOUND_148; a null plan gives an empty
        /// string.
        /// </summary>
        private static string GarmentAnalysisToText(PosePlan plan, bool isBack, CropMode cropMode)
        {
            if (plan == null) return string.Empty;

            List<string> parts = new List<string>();
            // Denim is detected once from all garment fields and then applied to every line.
            bool isDenim = IsDenimPants(plan);

            // Lower crops list style, fabric, lower outline, hem and gravity, each also filtered
            // by CleanLowerValue.
            if (cropMode == CropMode.Lower)
            {
                AddPlanPart(parts, PT_BOUND_139, CleanLowerValue(SanitizeDenimHardness(plan.garment_style, isDenim)));
                AddPlanPart(parts, PT_BOUND_140, CleanLowerValue(SanitizeDenimHardness(plan.fabric, isDenim)));
                AddPlanPart(parts, PT_BOUND_141, CleanLowerValue(SanitizeDenimHardness(plan.lower_outline, isDenim)));
                AddPlanPart(parts, PT_BOUND_142, CleanLowerValue(SanitizeDenimHardness(plan.hem_position, isDenim)));
                AddPlanPart(parts, PT_BOUND_143, CleanLowerValue(SanitizeDenimHardness(plan.gravity_behavior, isDenim)));
            }
            else
            {
                // Other crops add the upper outline and use their own labels for style, fabric and
                // gravity, without the lower filter.
                AddPlanPart(parts, PT_BOUND_144, SanitizeDenimHardness(plan.garment_style, isDenim));
                AddPlanPart(parts, PT_BOUND_145, SanitizeDenimHardness(plan.fabric, isDenim));
                AddPlanPart(parts, PT_BOUND_146, SanitizeDenimHardness(plan.upper_outline, isDenim));
                AddPlanPart(parts, PT_BOUND_141, SanitizeDenimHardness(plan.lower_outline, isDenim));
                AddPlanPart(parts, PT_BOUND_142, SanitizeDenimHardness(plan.hem_position, isDenim));
                AddPlanPart(parts, PT_BOUND_147, SanitizeDenimHardness(plan.gravity_behavior, isDenim));
            }

            return string.Join(PT_BOUND_148, parts.ToArray());
        }

        /// <summary>
        /// A null plan is never denim.
        /// </summary>
        private static bool IsDenimPants(PosePlan plan)
        {
            if (plan == null) return false;
            // string.Join turns null fields into empty strings, so missing data simply counts as
            // absent.
            string text = string.Join(PT_BOUND_28, new string[]
            {
                plan.garment_style,
                plan.fabric,
                plan.lower_outline,
                plan.hem_position,
                plan.gravity_behavior,
                plan.front_description,
                plan.back_description
            });
            // Both conditions must hold: CL_TAG_3 alone, without GA_TAG_5 or PT_BOUND_149, does
            // not count as denim pants.
            return text.Contains(CL_TAG_3) && (text.Contains(GA_TAG_5) || text.Contains(PT_BOUND_149));
        }

        private static string SanitizeDenimHardness(string value, bool isDenim)
        {
            // The input is returned untouched, null included, unless the garment is denim.
            if (!isDenim || string.IsNullOrWhiteSpace(value)) return value;

            string text = value;
            string[] removeWords = new string[]
            {
                PT_BOUND_150,
                PT_BOUND_151,
                PT_BOUND_152,
                PT_BOUND_153,
                PT_BOUND_154,
                PT_BOUND_155,
                PT_BOUND_156,
                PT_BOUND_157,
                PT_BOUND_158,
                PT_BOUND_159,
                PT_BOUND_160,
                PT_BOUND_161
            };

            for (int i = 0; i < removeWords.Length; i++)
            {
                text = text.Replace(removeWords[i], string.Empty);
            }

            // After the 12 removals, PT_BOUND_273 is rewritten to PT_BOUND_274, PT_BOUND_83 to
            // PT_BOUND_28 and PT_BOUND_162 to PT_BOUND_148, then separators are trimmed.
            return text
                .Replace(PT_BOUND_273, PT_BOUND_274)
                .Replace(PT_BOUND_83, PT_BOUND_28)
                .Replace(PT_BOUND_162, PT_BOUND_148)
                .Trim(CHAR_TRIM_LIST_1);
        }

        /// <summary>
        /// Rejects the whole value, not just the matching word, when it contains any of seven
        /// markers; lower-body text then falls back to defaults.
        /// </summary>
        private static string CleanLowerValue(string value) { string v = CleanPlanValue(value); if (string.IsNullOrWhiteSpace(v)) return string.Empty; if (v.Contains(CL_TAG_5) || v.Contains(PT_BOUND_163) || v.Contains(CL_TAG_0) || v.Contains(PT_BOUND_164) || v.Contains(CL_TAG_1) || v.Contains(PT_BOUND_165) || v.Contains(CL_TAG_2)) return string.Empty; return v; }
        /// <summary>
        /// Adds the label, a full-width colon and the cleaned value; blank values add nothing.
        /// </summary>
        private static void AddPlanPart(List<string> parts, string label, string value) { value = CleanPlanValue(value); if (string.IsNullOrWhiteSpace(value)) return; parts.Add(label + @"：" + value); }
        /// <summary>
        /// Base cleaner used by every other cleaner. It trims the value and blanks it when it
        /// matches any of three marker rules; otherwise it trims the separators in
        /// CHAR_TRIM_LIST_0.
        /// </summary>
        private static string CleanPlanValue(string value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;

            string lower = text.ToLowerInvariant();
            // These first twelve marker checks blank the value on any single match.
            if (text.Contains(PT_BOUND_166) || text.Contains(PT_BOUND_167) || text.Contains(PT_BOUND_168) || text.Contains(PT_BOUND_169) || text.Contains(PT_BOUND_170) || text.Contains(PT_BOUND_171) || text.Contains(PT_BOUND_172)) return string.Empty;
            if (text.Contains(PT_BOUND_173) || text.Contains(PT_BOUND_174) || text.Contains(PT_BOUND_175) || text.Contains(PT_BOUND_176) || text.Contains(PT_BOUND_177)) return string.Empty;
            // PT_BOUND_178 is lowercase and tested against the lowercased text, so that part
            // matches in any case; the other tests are case-sensitive.
            if (lower.Contains(PT_BOUND_178) && (text.Contains(PT_BOUND_179) || text.Contains(PT_BOUND_180) || text.Contains(PT_BOUND_181))) return string.Empty;
            return text.Trim(CHAR_TRIM_LIST_0);
        }


        /// <summary>
        /// Shorthand for the overload below, with backUsesFrontReference set to false.
        /// </summary>
        public static PromptItem BuildWhiteBackground(string title, string gender, string age, bool back)
        {
            return BuildWhiteBackground(title, gender, age, back, false);
        }

        /// <summary>
        /// Builds a white-background product item.
        /// </summary>
        public static PromptItem BuildWhiteBackground(string title, string gender, string age, bool back, bool backUsesFrontReference)
        {
            // The view literal is PT_BOUND_271 for back and PT_BOUND_29 for front, placed between
            // PT_BOUND_182 and PT_BOUND_183.
            string view = back ? PT_BOUND_271 : PT_BOUND_29;
            string prompt = PT_BOUND_182
                + view
                + PT_BOUND_183;

            // PT_BOUND_184 is appended only for a back view that reuses the front reference.
            if (back && backUsesFrontReference)
            {
                prompt += PT_BOUND_184;
            }

            // Index is not set here. ApiName and Ratio are fixed, PixelSize is empty, and a null
            // title becomes empty.
            return new PromptItem
            {
                Prompt = prompt,
                ApiName = PT_BOUND_185,
                Ratio = PT_BOUND_186,
                PixelSize = string.Empty,
                Title = title ?? string.Empty,
                Background = PT_BOUND_187
            };
        }


        /// <summary>
        /// Fills template PT_BOUND_188 with the detail name under variable PT_BOUND_189; a null
        /// name becomes empty both in the template and in Title.
        /// </summary>
        public static PromptItem BuildDetail(string detailName)
        {
            string prompt = PromptTemplateStore.Fill(PT_BOUND_188, new Dictionary<string, string>
            {
                { PT_BOUND_189, detailName ?? string.Empty }
            });

            return new PromptItem
            {
                Prompt = prompt,
                ApiName = PT_BOUND_185,
                Ratio = PT_BOUND_186,
                PixelSize = string.Empty,
                Title = detailName ?? string.Empty
            };
        }

        /// <summary>
        /// Appends a fixed suffix unless the trimmed age already ends with it or contains AG_TAG_5.
        /// Example: 3 becomes 3 followed by the suffix, and a null or blank age becomes just the
        /// suffix.
        /// </summary>
        private static string NormalizeAge(string age)
        {
            string value = (age ?? string.Empty).Trim();
            if (value.EndsWith(@"惤" ) || value.Contains(AG_TAG_5))
            {
                return value;
            }
            return value + @"惤";
        }

        /// <summary>
        /// The Lower keyword CB_TAG_3 is checked first, so text containing both keywords frames the
        /// lower body; text with neither gives Full.
        /// </summary>
        private static CropMode ResolveCropMode(string extra)
        {
            string value = extra ?? string.Empty;
            if (value.Contains(CB_TAG_3))
            {
                return CropMode.Lower;
            }
            if (value.Contains(PT_BOUND_190))
            {
                return CropMode.Upper;
            }
            return CropMode.Full;
        }

        /// <summary>
        /// Deletes both crop keywords wherever they appear and trims separators left at the ends.
        /// </summary>
        private static string RemoveCropKeywords(string extra)
        {
            if (string.IsNullOrWhiteSpace(extra)) return string.Empty;

            return extra
                .Replace(PT_BOUND_190, string.Empty)
                .Replace(CB_TAG_3, string.Empty)
                .Trim(CHAR_TRIM_LIST_2);
        }

        /// <summary>
        /// Prefixes the ratio with PT_BOUND_191 for Upper, PT_BOUND_192 for Lower or PT_BOUND_193
        /// for Full. A null ratio concatenates as empty, leaving just the prefix.
        /// </summary>
        private static string ResolveFramingText(string ratio, CropMode cropMode)
        {
            if (cropMode == CropMode.Upper)
            {
                return PT_BOUND_191 + ratio;
            }

            if (cropMode == CropMode.Lower)
            {
                return PT_BOUND_192 + ratio;
            }

            return PT_BOUND_193 + ratio;
        }

        /// <summary>
        /// Picks a random pose per model from that model's gender table and renders it for the
        /// crop.
        /// </summary>
        private static string BuildPoseText(string gender, string age, string gender2, string age2, bool hasSecondModel, bool isBack, CropMode cropMode)
        {
            PoseSpec pose = SelectPose(gender, cropMode, isBack);
            string result = PoseToText(pose, cropMode);

            // Back views have face phrases removed, since the pose tables also carry face text.
            if (isBack) result = RemoveInvisibleFaceText(result);

            if (!hasSecondModel)
            {
                return result;
            }
            PoseSpec pose2 = SelectPose(gender2, cropMode, isBack);
            string result2 = PoseToText(pose2, cropMode);
            if (isBack) result2 = RemoveInvisibleFaceText(result2);
            // With a second model, the two texts are combined as PT_BOUND_194 + first +
            // PT_BOUND_195 + second.
            return PT_BOUND_194 + result + PT_BOUND_195 + result2;
        }

        /// <summary>
        /// Deletes five face-related phrases and trims commas and spaces, but not full stops, from
        /// the ends.
        /// </summary>
        private static string RemoveInvisibleFaceText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            return text
                .Replace(PT_BOUND_196, string.Empty)
                .Replace(PT_BOUND_197, string.Empty)
                .Replace(PT_BOUND_198, string.Empty)
                .Replace(PT_BOUND_199, string.Empty)
                .Replace(PT_BOUND_200, string.Empty)
                .Trim(CHAR_TRIM_LIST_4);
        }

        /// <summary>
        /// Back views choose among poses whose Full text contains PT_BOUND_202 or PT_BOUND_271, and
        /// front views among poses with neither marker. One lock covers all the filtering and
        /// drawing.
        /// </summary>
        private static PoseSpec SelectPose(string gender, CropMode cropMode, bool isBack)
        {
            PoseSpec[] source = IsMale(gender) ? MalePoseSpecs : FemalePoseSpecs;
            lock (Rng)
            {
                if (isBack)
                {
                    List<PoseSpec> backPoses = new List<PoseSpec>();
                    for (int i = 0; i < source.Length; i++)
                    {
                        PoseSpec item = source[i];
                        if (item.Full.Contains(PT_BOUND_202) || item.Full.Contains(PT_BOUND_271))
                        {
                            backPoses.Add(item);
                        }
                    }
                    // An empty back set falls through to the front selection below instead of
                    // failing.
                    if (backPoses.Count > 0)
                    {
                        return backPoses[Rng.Next(backPoses.Count)];
                    }
                }

                List<PoseSpec> normalPoses = new List<PoseSpec>();
                for (int i = 0; i < source.Length; i++)
                {
                    PoseSpec item = source[i];
                    if (!item.Full.Contains(PT_BOUND_202) && !item.Full.Contains(PT_BOUND_271))
                    {
                        normalPoses.Add(item);
                    }
                }

                // Front views draw uniformly from the poses that carry no back marker.
                if (normalPoses.Count > 0)
                {
                    return normalPoses[Rng.Next(normalPoses.Count)];
                }
                // Reached only when every pose in the table carries a back marker.
                return source[Rng.Next(source.Length)];
            }
        }

        /// <summary>
        /// Male only when the gender text contains GN_TAG_2; blank or any other text selects the
        /// female table.
        /// </summary>
        private static bool IsMale(string gender)
        {
            return !string.IsNullOrWhiteSpace(gender) && gender.Contains(GN_TAG_2);
        }

        /// <summary>
        /// Returns the text matching the crop; a null pose gives an empty string.
        /// </summary>
        private static string PoseToText(PoseSpec pose, CropMode cropMode)
        {
            if (pose == null) return string.Empty;
            if (cropMode == CropMode.Upper) return pose.Upper;
            if (cropMode == CropMode.Lower) return pose.Lower;
            return pose.Full;
        }

        /// <summary>
        /// Looks up the profile for the normalised style, defaulting to the PR_TAG_0 profile.
        /// </summary>
        private static string ResolveStyleProfile(string style)
        {
            string normalized = NormalizeStyleName(style);
            if (StyleProfiles.ContainsKey(normalized)) return StyleProfiles[normalized];
            return StyleProfiles[PR_TAG_0];
        }

        /// <summary>
        /// Lower crops skip the profile table and use the style name plus PT_BOUND_203.
        /// </summary>
        private static string ResolveStyleProfile(string style, CropMode cropMode)
        {
            if (cropMode == CropMode.Lower)
            {
                return NormalizeStyleName(style) + PT_BOUND_203;
            }
            return ResolveStyleProfile(style);
        }

        /// <summary>
        /// Only an exact ST_TAG_0, after trimming, is kept; every other input, blank or not,
        /// becomes PR_TAG_0. The comparison is case-sensitive.
        /// </summary>
        private static string NormalizeStyleName(string style) { string value = string.IsNullOrWhiteSpace(style) ? PR_TAG_0 : style.Trim(); if (value == ST_TAG_0) return value; return PR_TAG_0; }

        /// <summary>
        /// Uniform pick under the lock. An empty array throws IndexOutOfRangeException, since
        /// Next(0) returns 0.
        /// </summary>
        private static string Pick(string[] values)
        {
            lock (Rng)
            {
                return values[Rng.Next(values.Length)];
            }
        }

        /// <summary>
        /// One pose described three ways, for full, upper and lower framing; the fields are set
        /// once in the constructor.
        /// </summary>
        private sealed class PoseSpec
        {
            public readonly string Full;
            public readonly string Upper;
            public readonly string Lower;

            public PoseSpec(string full, string upper, string lower)
            {
                Full = full;
                Upper = upper;
                Lower = lower;
            }
        }

        /// <summary>
        /// Ten male poses; SelectPose splits them into back and front sets by markers in the Full
        /// text.
        /// </summary>
        private static readonly PoseSpec[] MalePoseSpecs = new PoseSpec[]
        {
            new PoseSpec(PT_BOUND_204, PT_BOUND_205, PT_BOUND_206),
            new PoseSpec(PT_BOUND_207, PT_BOUND_208, PT_BOUND_209),
            new PoseSpec(PT_BOUND_210, PT_BOUND_211, PT_BOUND_212),
            new PoseSpec(PT_BOUND_213, PT_BOUND_214, PT_BOUND_215),
            new PoseSpec(PT_BOUND_216, PT_BOUND_217, PT_BOUND_218),
            new PoseSpec(PT_BOUND_219, PT_BOUND_220, PT_BOUND_221),
            new PoseSpec(PT_BOUND_222, PT_BOUND_223, PT_BOUND_224),
            new PoseSpec(PT_BOUND_225, PT_BOUND_226, PT_BOUND_227),
            new PoseSpec(PT_BOUND_228, PT_BOUND_229, PT_BOUND_230),
            new PoseSpec(PT_BOUND_231, PT_BOUND_232, PT_BOUND_233)
        };

        /// <summary>
        /// Twelve female poses; the fourth shares its lower text, PT_BOUND_230, with the ninth male
        /// pose.
        /// </summary>
        private static readonly PoseSpec[] FemalePoseSpecs = new PoseSpec[]
        {
            new PoseSpec(PT_BOUND_234, PT_BOUND_235, PT_BOUND_236),
            new PoseSpec(PT_BOUND_237, PT_BOUND_238, PT_BOUND_239),
            new PoseSpec(PT_BOUND_240, PT_BOUND_241, PT_BOUND_242),
            new PoseSpec(PT_BOUND_243, PT_BOUND_244, PT_BOUND_230),
            new PoseSpec(PT_BOUND_245, PT_BOUND_246, PT_BOUND_247),
            new PoseSpec(PT_BOUND_248, PT_BOUND_249, PT_BOUND_250),
            new PoseSpec(PT_BOUND_251, PT_BOUND_252, PT_BOUND_253),
            new PoseSpec(PT_BOUND_254, PT_BOUND_255, PT_BOUND_256),
            new PoseSpec(PT_BOUND_257, PT_BOUND_258, PT_BOUND_259),
            new PoseSpec(PT_BOUND_260, PT_BOUND_261, PT_BOUND_262),
            new PoseSpec(PT_BOUND_263, PT_BOUND_264, PT_BOUND_265),
            new PoseSpec(PT_BOUND_266, PT_BOUND_267, PT_BOUND_268)
        };

        /// <summary>
        /// Separator sets for Trim. Lists 0 and 2 hold the same four characters, list 1 adds the
        /// enumeration comma and semicolons, list 3 adds semicolons, and list 4 keeps only commas
        /// and space.
        /// </summary>
        private static readonly char[] CHAR_TRIM_LIST_0 = new char[] { '，', ',', ' ', '。' };
        private static readonly char[] CHAR_TRIM_LIST_1 = new char[] { '，', ',', '、', '；', ';', ' ', '。' };
        private static readonly char[] CHAR_TRIM_LIST_2 = new char[] { '，', ',', ' ', '。' };
        private static readonly char[] CHAR_TRIM_LIST_3 = new char[] { '，', ',', '。', ' ', '；', ';' };
        private static readonly char[] CHAR_TRIM_LIST_4 = new char[] { '，', ',', ' ' };

        /// <summary>
        /// PR_TAG_0 and ST_TAG_0 equal StyleList entries 0 and 1, and NormalizeStyleName maps every
        /// style onto one of them.
        /// </summary>
        private const string PR_TAG_0 = "ST-TAG-0";
        private const string ST_TAG_0 = "ST-TAG-1";
        private const string LO_TAG_0 = "LO-TAG-0";
        private const string GA_TAG_5 = "GA-TAG-5";
        private const string CL_TAG_0 = "CL-TAG-0";
        private const string CL_TAG_1 = "CL-TAG-1";
        private const string CL_TAG_2 = "CL-TAG-2";
        private const string CL_TAG_3 = "CL-TAG-3";
        private const string CL_TAG_5 = "CL-TAG-5";
        private const string AG_TAG_5 = "AG-TAG-5";
        /// <summary>
        /// CB_TAG_3 is the lower-body crop keyword; PT_BOUND_190 is its upper-body counterpart.
        /// </summary>
        private const string CB_TAG_3 = "CB-TAG-3";
        private const string GN_TAG_2 = "GN-TAG-2";

        /// <summary>
        /// LP_BOUND_0 to 6 are fallback lower poses, 7 to 14 are hand-interaction markers, 15 is
        /// the hand lead, and 16 to 34 are forbidden lower-pose words.
        /// </summary>
        private const string LP_BOUND_0 = "LP-BOUND-0";
        private const string LP_BOUND_1 = "LP-BOUND-1";
        private const string LP_BOUND_2 = "LP-BOUND-2";
        private const string LP_BOUND_3 = "LP-BOUND-3";
        private const string LP_BOUND_4 = "LP-BOUND-4";
        private const string LP_BOUND_5 = "LP-BOUND-5";
        private const string LP_BOUND_6 = "LP-BOUND-6";
        private const string LP_BOUND_7 = "LP-BOUND-7";
        private const string LP_BOUND_8 = "LP-BOUND-8";
        private const string LP_BOUND_9 = "LP-BOUND-9";
        private const string LP_BOUND_10 = "LP-BOUND-10";
        private const string LP_BOUND_11 = "LP-BOUND-11";
        private const string LP_BOUND_12 = "LP-BOUND-12";
        private const string LP_BOUND_13 = "LP-BOUND-13";
        private const string LP_BOUND_14 = "LP-BOUND-14";
        private const string LP_BOUND_15 = "LP-BOUND-15";
        private const string LP_BOUND_16 = "LP-BOUND-16";
        private const string LP_BOUND_17 = "LP-BOUND-17";
        private const string LP_BOUND_18 = "LP-BOUND-18";
        private const string LP_BOUND_19 = "LP-BOUND-19";
        private const string LP_BOUND_20 = "LP-BOUND-20";
        private const string LP_BOUND_21 = "LP-BOUND-21";
        private const string LP_BOUND_22 = "LP-BOUND-22";
        private const string LP_BOUND_23 = "LP-BOUND-23";
        private const string LP_BOUND_24 = "LP-BOUND-24";
        private const string LP_BOUND_25 = "LP-BOUND-25";
        private const string LP_BOUND_26 = "LP-BOUND-26";
        private const string LP_BOUND_27 = "LP-BOUND-27";
        private const string LP_BOUND_28 = "LP-BOUND-28";
        private const string LP_BOUND_29 = "LP-BOUND-29";
        private const string LP_BOUND_30 = "LP-BOUND-30";
        private const string LP_BOUND_31 = "LP-BOUND-31";
        private const string LP_BOUND_32 = "LP-BOUND-32";
        private const string LP_BOUND_33 = "LP-BOUND-33";
        private const string LP_BOUND_34 = "LP-BOUND-34";

        private const string PT_BOUND_0 = "PT-BOUND-0";
        private const string PT_BOUND_1 = "PT-BOUND-1";
        private const string PT_BOUND_2 = "PT-BOUND-2";
        private const string PT_BOUND_3 = "PT-BOUND-3";
        private const string PT_BOUND_6 = "PT-BOUND-6";
        private const string PT_BOUND_7 = "PT-BOUND-7";
        private const string PT_BOUND_8 = "PT-BOUND-8";
        private const string PT_BOUND_9 = "PT-BOUND-9";
        private const string PT_BOUND_10 = "PT-BOUND-10";
        private const string PT_BOUND_11 = "PT-BOUND-11";
        private const string PT_BOUND_12 = "PT-BOUND-12";
        private const string PT_BOUND_13 = "PT-BOUND-13";
        private const string PT_BOUND_14 = "PT-BOUND-14";
        private const string PT_BOUND_16 = "PT-BOUND-16";
        private const string PT_BOUND_21 = "PT-BOUND-21";
        private const string PT_BOUND_22 = "PT-BOUND-22";
        private const string PT_BOUND_23 = "PT-BOUND-23";
        private const string PT_BOUND_24 = "PT-BOUND-24";
        private const string PT_BOUND_25 = "PT-BOUND-25";
        private const string PT_BOUND_26 = "PT-BOUND-26";
        private const string PT_BOUND_27 = "PT-BOUND-27";
        /// <summary>
        /// PT_BOUND_28 is the common joiner for parts within one block and the target of separator
        /// collapsing.
        /// </summary>
        private const string PT_BOUND_28 = "PT-BOUND-28";
        /// <summary>
        /// Used both as the front view literal and as one of the markers checked in
        /// BuildOrientationText.
        /// </summary>
        private const string PT_BOUND_29 = "娖";
        private const string PT_BOUND_30 = "PT-BOUND-30";
        private const string PT_BOUND_31 = "PT-BOUND-31";
        private const string PT_BOUND_32 = "PT-BOUND-32";
        private const string PT_BOUND_33 = "PT-BOUND-33";
        private const string PT_BOUND_34 = "PT-BOUND-34";
        private const string PT_BOUND_35 = "PT-BOUND-35";
        private const string PT_BOUND_36 = "PT-BOUND-36";
        private const string PT_BOUND_37 = "PT-BOUND-37";
        private const string PT_BOUND_38 = "PT-BOUND-38";
        private const string PT_BOUND_39 = "PT-BOUND-39";
        private const string PT_BOUND_40 = "PT-BOUND-40";
        private const string PT_BOUND_41 = "PT-BOUND-41";
        private const string PT_BOUND_42 = "PT-BOUND-42";
        private const string PT_BOUND_43 = "PT-BOUND-43";
        private const string PT_BOUND_44 = "PT-BOUND-44";
        private const string PT_BOUND_45 = "PT-BOUND-45";
        private const string PT_BOUND_46 = "PT-BOUND-46";
        private const string PT_BOUND_47 = "PT-BOUND-47";
        private const string PT_BOUND_48 = "PT-BOUND-48";
        private const string PT_BOUND_49 = "PT-BOUND-49";
        private const string PT_BOUND_50 = "PT-BOUND-50";
        private const string PT_BOUND_51 = "PT-BOUND-51";
        private const string PT_BOUND_52 = "PT-BOUND-52";
        private const string PT_BOUND_53 = "PT-BOUND-53";
        private const string PT_BOUND_54 = "PT-BOUND-54";
        private const string PT_BOUND_55 = "PT-BOUND-55";
        private const string PT_BOUND_56 = "PT-BOUND-56";
        private const string PT_BOUND_57 = "PT-BOUND-57";
        private const string PT_BOUND_58 = "PT-BOUND-58";
        private const string PT_BOUND_59 = "PT-BOUND-59";
        private const string PT_BOUND_60 = "PT-BOUND-60";
        private const string PT_BOUND_61 = "PT-BOUND-61";
        private const string PT_BOUND_62 = "PT-BOUND-62";
        private const string PT_BOUND_63 = "PT-BOUND-63";
        private const string PT_BOUND_64 = "PT-BOUND-64";
        private const string PT_BOUND_65 = "PT-BOUND-65";
        private const string PT_BOUND_66 = "PT-BOUND-66";
        private const string PT_BOUND_67 = "PT-BOUND-67";
        private const string PT_BOUND_68 = "PT-BOUND-68";
        private const string PT_BOUND_69 = "PT-BOUND-69";
        private const string PT_BOUND_70 = "PT-BOUND-70";
        private const string PT_BOUND_71 = "PT-BOUND-71";
        private const string PT_BOUND_72 = "PT-BOUND-72";
        private const string PT_BOUND_73 = "PT-BOUND-73";
        private const string PT_BOUND_74 = "PT-BOUND-74";
        private const string PT_BOUND_75 = "PT-BOUND-75";
        private const string PT_BOUND_76 = "PT-BOUND-76";
        private const string PT_BOUND_77 = "PT-BOUND-77";
        private const string PT_BOUND_78 = "PT-BOUND-78";
        private const string PT_BOUND_79 = "PT-BOUND-79";
        private const string PT_BOUND_80 = "PT-BOUND-80";
        private const string PT_BOUND_81 = "PT-BOUND-81";
        private const string PT_BOUND_82 = "PT-BOUND-82";
        private const string PT_BOUND_83 = "PT-BOUND-83";
        private const string PT_BOUND_84 = "PT-BOUND-84";
        private const string PT_BOUND_85 = "PT-BOUND-85";
        private const string PT_BOUND_86 = "PT-BOUND-86";
        private const string PT_BOUND_87 = "PT-BOUND-87";
        private const string PT_BOUND_88 = "PT-BOUND-88";
        private const string PT_BOUND_89 = "PT-BOUND-89";
        private const string PT_BOUND_90 = "PT-BOUND-90";
        private const string PT_BOUND_91 = "PT-BOUND-91";
        private const string PT_BOUND_92 = "PT-BOUND-92";
        private const string PT_BOUND_93 = "PT-BOUND-93";
        private const string PT_BOUND_94 = "PT-BOUND-94";
        private const string PT_BOUND_95 = "PT-BOUND-95";
        private const string PT_BOUND_96 = "PT-BOUND-96";
        private const string PT_BOUND_97 = "PT-BOUND-97";
        private const string PT_BOUND_98 = "PT-BOUND-98";
        private const string PT_BOUND_99 = "PT-BOUND-99";
        private const string PT_BOUND_100 = "PT-BOUND-100";
        private const string PT_BOUND_101 = "PT-BOUND-101";
        private const string PT_BOUND_102 = "PT-BOUND-102";
        private const string PT_BOUND_103 = "PT-BOUND-103";
        private const string PT_BOUND_104 = "PT-BOUND-104";
        private const string PT_BOUND_105 = "PT-BOUND-105";
        private const string PT_BOUND_106 = "PT-BOUND-106";
        private const string PT_BOUND_107 = "PT-BOUND-107";
        private const string PT_BOUND_108 = "PT-BOUND-108";
        private const string PT_BOUND_109 = "PT-BOUND-109";
        private const string PT_BOUND_110 = "PT-BOUND-110";
        private const string PT_BOUND_111 = "PT-BOUND-111";
        private const string PT_BOUND_112 = "PT-BOUND-112";
        private const string PT_BOUND_113 = "PT-BOUND-113";
        private const string PT_BOUND_114 = "PT-BOUND-114";
        private const string PT_BOUND_115 = "PT-BOUND-115";
        private const string PT_BOUND_116 = "PT-BOUND-116";
        private const string PT_BOUND_117 = "PT-BOUND-117";
        private const string PT_BOUND_118 = "PT-BOUND-118";
        private const string PT_BOUND_119 = "PT-BOUND-119";
        private const string PT_BOUND_120 = "PT-BOUND-120";
        private const string PT_BOUND_121 = "PT-BOUND-121";
        private const string PT_BOUND_122 = "PT-BOUND-122";
        private const string PT_BOUND_123 = "PT-BOUND-123";
        private const string PT_BOUND_124 = "PT-BOUND-124";
        private const string PT_BOUND_125 = "PT-BOUND-125";
        private const string PT_BOUND_126 = "PT-BOUND-126";
        private const string PT_BOUND_127 = "PT-BOUND-127";
        private const string PT_BOUND_128 = "PT-BOUND-128";
        private const string PT_BOUND_129 = "PT-BOUND-129";
        private const string PT_BOUND_130 = "PT-BOUND-130";
        private const string PT_BOUND_131 = "PT-BOUND-131";
        private const string PT_BOUND_132 = "PT-BOUND-132";
        private const string PT_BOUND_133 = "PT-BOUND-133";
        private const string PT_BOUND_134 = "PT-BOUND-134";
        private const string PT_BOUND_135 = "PT-BOUND-135";
        private const string PT_BOUND_136 = "PT-BOUND-136";
        private const string PT_BOUND_137 = "PT-BOUND-137";
        private const string PT_BOUND_138 = "PT-BOUND-138";
        private const string PT_BOUND_139 = "PT-BOUND-139";
        private const string PT_BOUND_140 = "PT-BOUND-140";
        private const string PT_BOUND_141 = "PT-BOUND-141";
        private const string PT_BOUND_142 = "PT-BOUND-142";
        private const string PT_BOUND_143 = "PT-BOUND-143";
        private const string PT_BOUND_144 = "PT-BOUND-144";
        private const string PT_BOUND_145 = "PT-BOUND-145";
        private const string PT_BOUND_146 = "PT-BOUND-146";
        private const string PT_BOUND_147 = "PT-BOUND-147";
        private const string PT_BOUND_148 = "PT-BOUND-148";
        private const string PT_BOUND_149 = "PT-BOUND-149";
        private const string PT_BOUND_150 = "PT-BOUND-150";
        private const string PT_BOUND_151 = "PT-BOUND-151";
        private const string PT_BOUND_152 = "PT-BOUND-152";
        private const string PT_BOUND_153 = "PT-BOUND-153";
        private const string PT_BOUND_154 = "PT-BOUND-154";
        private const string PT_BOUND_155 = "PT-BOUND-155";
        private const string PT_BOUND_156 = "PT-BOUND-156";
        private const string PT_BOUND_157 = "PT-BOUND-157";
        private const string PT_BOUND_158 = "PT-BOUND-158";
        private const string PT_BOUND_159 = "PT-BOUND-159";
        private const string PT_BOUND_160 = "PT-BOUND-160";
        private const string PT_BOUND_161 = "PT-BOUND-161";
        private const string PT_BOUND_162 = "PT-BOUND-162";
        private const string PT_BOUND_163 = "PT-BOUND-163";
        private const string PT_BOUND_164 = "PT-BOUND-164";
        private const string PT_BOUND_165 = "PT-BOUND-165";
        private const string PT_BOUND_166 = "PT-BOUND-166";
        private const string PT_BOUND_167 = "PT-BOUND-167";
        private const string PT_BOUND_168 = "PT-BOUND-168";
        private const string PT_BOUND_169 = "PT-BOUND-169";
        private const string PT_BOUND_170 = "PT-BOUND-170";
        private const string PT_BOUND_171 = "PT-BOUND-171";
        private const string PT_BOUND_172 = "PT-BOUND-172";
        private const string PT_BOUND_173 = "PT-BOUND-173";
        private const string PT_BOUND_174 = "PT-BOUND-174";
        private const string PT_BOUND_175 = "PT-BOUND-175";
        private const string PT_BOUND_176 = "PT-BOUND-176";
        private const string PT_BOUND_177 = "PT-BOUND-177";
        /// <summary>
        /// Kept lowercase because CleanPlanValue tests it against lowercased text.
        /// </summary>
        private const string PT_BOUND_178 = "pt-bound-178";
        private const string PT_BOUND_179 = "PT-BOUND-179";
        private const string PT_BOUND_180 = "PT-BOUND-180";
        private const string PT_BOUND_181 = "PT-BOUND-181";
        private const string PT_BOUND_182 = "PT-BOUND-182";
        private const string PT_BOUND_183 = "PT-BOUND-183";
        private const string PT_BOUND_184 = "PT-BOUND-184";
        private const string PT_BOUND_185 = "PT-BOUND-185";
        private const string PT_BOUND_186 = "PT-BOUND-186";
        private const string PT_BOUND_187 = "PT-BOUND-187";
        private const string PT_BOUND_188 = "PT-BOUND-188";
        private const string PT_BOUND_189 = "PT-BOUND-189";
        private const string PT_BOUND_190 = "PT-BOUND-190";
        private const string PT_BOUND_191 = "PT-BOUND-191";
        private const string PT_BOUND_192 = "PT-BOUND-192";
        private const string PT_BOUND_193 = "PT-BOUND-193";
        private const string PT_BOUND_194 = "PT-BOUND-194";
        private const string PT_BOUND_195 = "PT-BOUND-195";
        private const string PT_BOUND_196 = "PT-BOUND-196";
        private const string PT_BOUND_197 = "PT-BOUND-197";
        private const string PT_BOUND_198 = "PT-BOUND-198";
        private const string PT_BOUND_199 = "PT-BOUND-199";
        private const string PT_BOUND_200 = "PT-BOUND-200";
        private const string PT_BOUND_202 = "PT-BOUND-202";
        private const string PT_BOUND_203 = "PT-BOUND-203";
        private const string PT_BOUND_204 = "PT-BOUND-204";
        private const string PT_BOUND_205 = "PT-BOUND-205";
        private const string PT_BOUND_206 = "PT-BOUND-206";
        private const string PT_BOUND_207 = "PT-BOUND-207";
        private const string PT_BOUND_208 = "PT-BOUND-208";
        private const string PT_BOUND_209 = "PT-BOUND-209";
        private const string PT_BOUND_210 = "PT-BOUND-210";
        private const string PT_BOUND_211 = "PT-BOUND-211";
        private const string PT_BOUND_212 = "PT-BOUND-212";
        private const string PT_BOUND_213 = "PT-BOUND-213";
        private const string PT_BOUND_214 = "PT-BOUND-214";
        private const string PT_BOUND_215 = "PT-BOUND-215";
        private const string PT_BOUND_216 = "PT-BOUND-216";
        private const string PT_BOUND_217 = "PT-BOUND-217";
        private const string PT_BOUND_218 = "PT-BOUND-218";
        private const string PT_BOUND_219 = "PT-BOUND-219";
        private const string PT_BOUND_220 = "PT-BOUND-220";
        private const string PT_BOUND_221 = "PT-BOUND-221";
        private const string PT_BOUND_222 = "PT-BOUND-222";
        private const string PT_BOUND_223 = "PT-BOUND-223";
        private const string PT_BOUND_224 = "PT-BOUND-224";
        private const string PT_BOUND_225 = "PT-BOUND-225";
        private const string PT_BOUND_226 = "PT-BOUND-226";
        private const string PT_BOUND_227 = "PT-BOUND-227";
        private const string PT_BOUND_228 = "PT-BOUND-228";
        private const string PT_BOUND_229 = "PT-BOUND-229";
        private const string PT_BOUND_230 = "PT-BOUND-230";
        private const string PT_BOUND_231 = "PT-BOUND-231";
        private const string PT_BOUND_232 = "PT-BOUND-232";
        private const string PT_BOUND_233 = "PT-BOUND-233";
        private const string PT_BOUND_234 = "PT-BOUND-234";
        private const string PT_BOUND_235 = "PT-BOUND-235";
        private const string PT_BOUND_236 = "PT-BOUND-236";
        private const string PT_BOUND_237 = "PT-BOUND-237";
        private const string PT_BOUND_238 = "PT-BOUND-238";
        private const string PT_BOUND_239 = "PT-BOUND-239";
        private const string PT_BOUND_240 = "PT-BOUND-240";
        private const string PT_BOUND_241 = "PT-BOUND-241";
        private const string PT_BOUND_242 = "PT-BOUND-242";
        private const string PT_BOUND_243 = "PT-BOUND-243";
        private const string PT_BOUND_244 = "PT-BOUND-244";
        private const string PT_BOUND_245 = "PT-BOUND-245";
        private const string PT_BOUND_246 = "PT-BOUND-246";
        private const string PT_BOUND_247 = "PT-BOUND-247";
        private const string PT_BOUND_248 = "PT-BOUND-248";
        private const string PT_BOUND_249 = "PT-BOUND-249";
        private const string PT_BOUND_250 = "PT-BOUND-250";
        private const string PT_BOUND_251 = "PT-BOUND-251";
        private const string PT_BOUND_252 = "PT-BOUND-252";
        private const string PT_BOUND_253 = "PT-BOUND-253";
        private const string PT_BOUND_254 = "PT-BOUND-254";
        private const string PT_BOUND_255 = "PT-BOUND-255";
        private const string PT_BOUND_256 = "PT-BOUND-256";
        private const string PT_BOUND_257 = "PT-BOUND-257";
        private const string PT_BOUND_258 = "PT-BOUND-258";
        private const string PT_BOUND_259 = "PT-BOUND-259";
        private const string PT_BOUND_260 = "PT-BOUND-260";
        private const string PT_BOUND_261 = "PT-BOUND-261";
        private const string PT_BOUND_262 = "PT-BOUND-262";
        private const string PT_BOUND_263 = "PT-BOUND-263";
        private const string PT_BOUND_264 = "PT-BOUND-264";
        private const string PT_BOUND_265 = "PT-BOUND-265";
        private const string PT_BOUND_266 = "PT-BOUND-266";
        private const string PT_BOUND_267 = "PT-BOUND-267";
        private const string PT_BOUND_268 = "PT-BOUND-268";
        private const string PT_BOUND_269 = "PT-BOUND-269";
        private const string PT_BOUND_270 = "PT-BOUND-270";
        /// <summary>
        /// Used as the back view literal and as a back-pose marker in SelectPose.
        /// </summary>
        private const string PT_BOUND_271 = "紨";
        private const string PT_BOUND_272 = "PT-BOUND-272";
        private const string PT_BOUND_273 = "PT-BOUND-273";
        private const string PT_BOUND_274 = "PT-BOUND-274";
    }
}
