/*
 * Turns user input into generation work for the studio window and runs it. Video scripts become
 * shots, prompts and durations, and detail-page slots and boards are saved to and restored from
 * plain strings. A model task is planned on a pool thread in GenerateModelPromptsAsync, which
 * charges for and fetches pose plans, may make a reference image and one translated prompt, and
 * writes the prompts into the task's rows. MaybeRunPromptPlan then passes rows 2 onward to
 * RunIndices, which shapes each row by task kind and sends it through the retry, charge and JPEG
 * finalising steps. The GenerationState and its card are shared with the UI, so every card change,
 * state save and control read goes through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Uploads the shots one at a time in list order, so result[i] is the public URL for
        /// paths[i]. Each shot is named video_shot_ plus its two-digit 1-based number; the third
        /// path goes up as video_shot_03. The first shot that comes back without an http or https
        /// address throws and stops the loop, so later shots are not uploaded and the caller gets
        /// no partial list. An empty list returns an empty result after the two outer status
        /// messages.
        /// </summary>
        private async Task<List<string>> UploadVideoShotsToCosAsync(List<string> paths, string taskId)
        {
            List<string> result = new List<string>();
            await SetVideoTaskStatusAsync(taskId, "正在上传分镜到 COS...");
            PromptGenService service = new PromptGenService(CurrentConfig());
            for (int i = 0; i < paths.Count; i++)
            {
                // The card shows the 1-based shot and the total before each upload starts, e.g.
                // 2/6.
                await SetVideoTaskStatusAsync(taskId, "正在上传分镜 " + (i + 1) + "/" + paths.Count + " 到 COS...");
                string url = await service.PrepareImageReferenceAsync(paths[i], "video_shot_" + (i + 1).ToString("00"));
                // The URL is trimmed before both the scheme check and the stored value, so
                // surrounding whitespace neither fails a good address nor reaches the caller; a
                // blank result or a local path fails here.
                if (string.IsNullOrWhiteSpace(url) || !(url.Trim().StartsWith("http://") || url.Trim().StartsWith("https://")))
                    throw new Exception("分镜 " + (i + 1) + " COS公网 URL 生成失败，已终止请求。");
                result.Add(url.Trim());
            }
            await SetVideoTaskStatusAsync(taskId, "分镜已上传 COS，正在提交 Seedance...");
            return result;
        }

        /// <summary>
        /// The held script JSON wins; only when it is blank is the script text box read through
        /// GetTextOnUi, so the box's raw text is submitted when no JSON is held.
        /// </summary>
        private string CurrentVideoScriptForSubmit()
        {
            return string.IsNullOrWhiteSpace(_videoScriptJson) ? GetTextOnUi(_videoScriptText) : _videoScriptJson;
        }

        /// <summary>
        /// Builds the readable shot list shown to the user. The stored JSON is tried first and the
        /// raw text second; when neither yields any object items, the JSON comes back unchanged,
        /// else the raw text, with null as empty. Items without a non-blank prompt_zh are skipped,
        /// and blocks are separated by one blank line, with no separator before the first block
        /// written.
        /// </summary>
        private static string VideoScriptPreviewText(string scriptJson, string rawText)
        {
            List<Dictionary<string, object>> items = ParseVideoScriptItems(scriptJson);
            if (items.Count == 0)
                items = ParseVideoScriptItems(rawText);
            if (items.Count == 0)
                return string.IsNullOrWhiteSpace(scriptJson) ? (rawText ?? string.Empty) : scriptJson;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
            {
                Dictionary<string, object> item = items[i];
                object shotObj;
                // The shot number defaults to the item's 1-based position and is replaced by
                // shot_index only when that parses as a positive integer; a first item with
                // shot_index 5 is headed 镜头5 and a second item without one 镜头2. A skipped item
                // still uses up its position.
                int shot = i + 1;
                if (item.TryGetValue("shot_index", out shotObj))
                {
                    int parsed;
                    if (int.TryParse(Convert.ToString(shotObj), out parsed) && parsed > 0)
                        shot = parsed;
                }
                object promptObj;
                string prompt = item.TryGetValue("prompt_zh", out promptObj)
                    ? Convert.ToString(promptObj)
                    : string.Empty;
                if (string.IsNullOrWhiteSpace(prompt)) continue;
                if (sb.Length > 0) sb.AppendLine().AppendLine();
                sb.Append("镜头").Append(shot).Append("：").AppendLine();
                sb.Append(prompt);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the prompt_zh value of each parsed item that has the key, in order. Unlike the
        /// preview, blank values are kept, and a null value becomes an empty string through
        /// Convert.ToString, so the list length equals the number of items carrying the key, not
        /// the number of usable prompts.
        /// </summary>
        private static List<string> ExtractVideoPrompts(string script)
        {
            List<string> result = new List<string>();
            foreach (Dictionary<string, object> item in ParseVideoScriptItems(script))
            {
                if (item.ContainsKey("prompt_zh"))
                    result.Add(Convert.ToString(item["prompt_zh"]));
            }
            return result;
        }

        /// <summary>
        /// Reads each item's duration in seconds as an integer and raises anything below 1 to 1, so
        /// 0 or -3 gives 1. Items without the key, or whose value does not parse as a whole number
        /// such as 5.5, add nothing, so this list can be shorter than the prompt list and its
        /// positions need not line up with the shots.
        /// </summary>
        private static List<int> ExtractVideoDurations(string script)
        {
            List<int> result = new List<int>();
            foreach (Dictionary<string, object> item in ParseVideoScriptItems(script))
            {
                object obj;
                if (item.TryGetValue("duration", out obj))
                {
                    int value;
                    if (int.TryParse(Convert.ToString(obj), out value)) result.Add(Math.Max(1, value));
                }
            }
            return result;
        }

        /// <summary>
        /// Parses a script into its object items. ExtractJsonArray first cuts out the outermost
        /// bracket span; a top-level value that is not an array yields an empty list, and array
        /// elements that are not objects are dropped. Any exception, such as malformed JSON, is
        /// swallowed and also yields an empty list, which callers read as no script.
        /// </summary>
        private static List<Dictionary<string, object>> ParseVideoScriptItems(string script)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            try
            {
                string json = ExtractJsonArray(script);
                System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Lifts the serializer's default length limit so a long script is not rejected for
                // its size alone.
                serializer.MaxJsonLength = int.MaxValue;
                object[] values = serializer.DeserializeObject(json) as object[];
                if (values == null) return result;
                foreach (object value in values)
                {
                    Dictionary<string, object> dict = value as Dictionary<string, object>;
                    if (dict != null) result.Add(dict);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Takes the text from its first [ to its last ], inclusive, so words or markup around a
        /// JSON array are dropped: 'Result: [{...}] end' becomes '[{...}]'. Blank input gives an
        /// empty array, and text without a bracket pair in that order is returned unchanged for the
        /// parser to try.
        /// </summary>
        private static string ExtractJsonArray(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "[]";
            int start = text.IndexOf('[');
            int end = text.LastIndexOf(']');
            if (start >= 0 && end > start) return text.Substring(start, end - start + 1);
            return text;
        }

        /// <summary>
        /// Splits a fixed 15 seconds across count shots by integer division, giving the first
        /// remainder shots one extra second, so the total is always 15. For count 4, basic is 3 and
        /// remainder is 3, giving [4, 4, 4, 3]. A count of zero or less returns an empty list.
        /// </summary>
        private static List<int> BuildVideoDurations(int count)
        {
            List<int> result = new List<int>();
            if (count <= 0) return result;
            int basic = 15 / count;
            int remainder = 15 - basic * count;
            for (int i = 0; i < count; i++)
            {
                result.Add(basic + (i < remainder ? 1 : 0));
            }
            return result;
        }

        /// <summary>
        /// Makes count prompts that all carry the same trimmed requirement, each prefixed with its
        /// 1-based shot label, e.g. 镜头2： followed by the text. A null requirement leaves only the
        /// label, and each prompt is cut to its first 512 characters, label included. A count of
        /// zero or less gives an empty list.
        /// </summary>
        private static List<string> BuildVideoPrompts(string requirement, int count)
        {
            List<string> result = new List<string>();
            string text = (requirement ?? string.Empty).Trim();
            for (int i = 0; i < count; i++)
            {
                string prompt = "镜头" + (i + 1) + "：" + text;
                result.Add(prompt.Length > 512 ? prompt.Substring(0, 512) : prompt);
            }
            return result;
        }

        /// <summary>
        /// Does nothing while the status text control is null, so a call before the control exists
        /// is ignored.
        /// </summary>
        private void SetVideoStatus(string text)
        {
            if (_videoStatusText != null) _videoStatusText.Text = text;
        }

        /// <summary>
        /// Gathers every image the detail page holds in a fixed order: model slots, clothing front,
        /// clothing back, then clothing detail slots, each path passed through AddIfPresent on the
        /// way in.
        /// </summary>
        private List<string> BuildDetailAllImages()
        {
            List<string> paths = new List<string>();
            foreach (ImageSlot slot in _detailModelSlots)
                AddIfPresent(paths, slot.PathValue);
            AddIfPresent(paths, _detailClothingFrontSlot.PathValue);
            AddIfPresent(paths, _detailClothingBackSlot.PathValue);
            foreach (ImageSlot slot in _detailClothingDetailSlots)
                AddIfPresent(paths, slot.PathValue);
            return paths;
        }

        /// <summary>
        /// Unlike BuildDetailAllImages, every slot gets an entry, with an empty string for a null
        /// slot or blank path, so index 0 is always the front, index 1 the back, and detail slots
        /// follow from index 2.
        /// </summary>
        private List<string> BuildDetailClothingImages()
        {
            List<string> paths = new List<string>();
            paths.Add(_detailClothingFrontSlot == null ? string.Empty : (_detailClothingFrontSlot.PathValue ?? string.Empty));
            paths.Add(_detailClothingBackSlot == null ? string.Empty : (_detailClothingBackSlot.PathValue ?? string.Empty));
            foreach (ImageSlot slot in _detailClothingDetailSlots)
                paths.Add(slot == null ? string.Empty : (slot.PathValue ?? string.Empty));
            return paths;
        }

        /// <summary>
        /// Counts slots that exist and hold a non-blank path; a null list, null slots and blank
        /// paths add nothing.
        /// </summary>
        private static int CountPresent(List<ImageSlot> slots)
        {
            int count = 0;
            if (slots == null) return 0;
            foreach (ImageSlot slot in slots)
                if (slot != null && !string.IsNullOrWhiteSpace(slot.PathValue))
                    count++;
            return count;
        }

        /// <summary>
        /// Snapshots one path per slot, storing null slots and null paths as empty strings, so the
        /// list is exactly as long as the slot list and RestoreDetailSlotPaths can put each path
        /// back by position.
        /// </summary>
        private static List<string> DetailSlotPaths(List<ImageSlot> slots)
        {
            List<string> paths = new List<string>();
            if (slots == null) return paths;
            foreach (ImageSlot slot in slots)
                paths.Add(slot == null ? string.Empty : (slot.PathValue ?? string.Empty));
            return paths;
        }

        /// <summary>
        /// Puts saved paths back by position: slot i gets paths[i], a missing or blank entry clears
        /// the slot, and entries past the last slot are ignored. Three slots with ["a.jpg", ""] set
        /// the first slot and clear the other two. A null slot list does nothing; a null path list
        /// clears every slot.
        /// </summary>
        private static void RestoreDetailSlotPaths(List<ImageSlot> slots, List<string> paths)
        {
            if (slots == null) return;
            if (paths == null) paths = new List<string>();
            bool sameLayout = paths.Count >= slots.Count;
            for (int i = 0; i < slots.Count; i++)
            {
                if (sameLayout) SetSlotPath(slots[i], i < paths.Count ? paths[i] : string.Empty);
                else SetSlotPath(slots[i], i < paths.Count ? paths[i] : string.Empty);
            }
        }

        /// <summary>
        /// A blank path clears the slot rather than setting it, and a null slot is skipped.
        /// </summary>
        private static void SetSlotPath(ImageSlot slot, string path)
        {
            if (slot == null) return;
            if (string.IsNullOrWhiteSpace(path))
                slot.ClearPath();
            else
                slot.SetPath(path);
        }

        /// <summary>
        /// Lists the checked boards with 1-based numbers taken from their position, so checks two
        /// and four give BoardIndex 2 and 4. Each one's reference mode is, as text, the Tag of the
        /// reference button at the same position; with fewer buttons than checks it is empty.
        /// </summary>
        private List<DetailBoardSelection> SelectedDetailBoards()
        {
            List<DetailBoardSelection> selected = new List<DetailBoardSelection>();
            for (int i = 0; i < _detailBoardChecks.Count; i++)
            {
                if (_detailBoardChecks[i].IsChecked == true)
                {
                    selected.Add(new DetailBoardSelection { BoardIndex = i + 1, ReferenceMode = i < _detailBoardReferenceButtons.Count ? Convert.ToString(_detailBoardReferenceButtons[i].Tag) : string.Empty });
                }
            }
            return selected;
        }

        /// <summary>
        /// Saves the check states as one 1 or 0 per board, comma-joined in board order, e.g. 1,0,1;
        /// RestoreDetailBoards reads this back.
        /// </summary>
        private string DetailBoardEnabledText()
        {
            List<string> values = new List<string>();
            for (int i = 0; i < _detailBoardChecks.Count; i++)
                values.Add(_detailBoardChecks[i].IsChecked == true ? "1" : "0");
            return string.Join(",", values.ToArray());
        }

        /// <summary>
        /// Saves each reference button's Tag as text, tab-joined in button order, with a null Tag
        /// as an empty string; RestoreDetailBoards splits on the same tab.
        /// </summary>
        private string DetailBoardRefsText()
        {
            List<string> values = new List<string>();
            for (int i = 0; i < _detailBoardReferenceButtons.Count; i++)
                values.Add(Convert.ToString(_detailBoardReferenceButtons[i].Tag));
            return string.Join("\t", values.ToArray());
        }

        /// <summary>
        /// Reads back the strings made by DetailBoardEnabledText and DetailBoardRefsText, part i
        /// applying to board i. Only the exact value 1 checks a box and anything else unchecks it,
        /// while boards beyond the saved parts keep their current state. Each restored Tag also
        /// refreshes its button's text through UpdateDetailReferenceButtonText.
        /// </summary>
        private void RestoreDetailBoards(string enabled, string refs)
        {
            string[] enabledParts = string.IsNullOrWhiteSpace(enabled) ? new string[0] : enabled.Split(',');
            string[] refParts = string.IsNullOrWhiteSpace(refs) ? new string[0] : refs.Split('\t');
            for (int i = 0; i < _detailBoardChecks.Count; i++)
            {
                if (i < enabledParts.Length) _detailBoardChecks[i].IsChecked = enabledParts[i] == "1";
                if (i < refParts.Length && i < _detailBoardReferenceButtons.Count)
                {
                    _detailBoardReferenceButtons[i].Tag = refParts[i] ?? string.Empty;
                    UpdateDetailReferenceButtonText(_detailBoardReferenceButtons[i]);
                }
            }
        }

        /// <summary>
        /// Plans a model task's prompts on a pool thread and returns at once; progress and failure
        /// reach the user only through the task's card. When a stash is given or captured, its
        /// values replace the arguments, except that count is kept when the stash count is zero.
        /// The run charges for and fetches pose plans, saves them into rows, may make a reference
        /// image and one translated prompt, then marks the plan ready and starts the images; any
        /// exception ends in the catch at the bottom, which fails the card.
        /// </summary>
        private void GenerateModelPromptsAsync(GenerationState state, int count, int backCount, string gender, string age, string gender2, string age2, string ratio, string clothingText, string extraText, string photoStyle, bool hasScene, bool hasSecondModel, ModelTaskStash stash)
        {
            if (stash == null)
                stash = CaptureModelTaskStash(state == null ? string.Empty : state.TaskId, extraText);
            if (stash != null)
            {
                if (stash.Count > 0) count = stash.Count;
                backCount = stash.BackCount;
                gender = stash.Gender;
                age = stash.Age;
                gender2 = stash.Gender2;
                age2 = stash.Age2;
                ratio = stash.Ratio;
                clothingText = stash.ClothingText;
                extraText = stash.ExtraText;
                photoStyle = stash.PhotoStyle;
                hasScene = stash.HasScene;
                hasSecondModel = stash.HasSecondModel;
            }
            // With no back clothing image the back views reuse the front reference; the pose plan
            // call gets the negated flag, meaning a separate back reference exists.
            bool backUsesFrontReference = string.IsNullOrWhiteSpace(stash.ClothingBack);
            // A new list, so additions or removals on the stash's list after this point don't
            // reach the background work.
            List<PoseImageInput> poseImages = new List<PoseImageInput>(stash.PoseImages);
            // Nothing awaits this task, so every exception inside has to be caught here, which the
            // outer try does.
            Task.Run(async () =>
            {
                try
                {
                    // The settings are read on the UI thread, which owns their controls.
                    AppConfig config = Dispatcher.Invoke(new Func<AppConfig>(CurrentConfig));
                    // The stash's default images, passed below as the layout references for the
                    // reference image and used in the log summary.
                    List<string> apiPaths = new List<string>(stash.DefaultGenerationImages);
                    // The pose plans are charged like every AI call, and refunded when the plan fails.
                    AccountChargeResult planCharge = await ChargeForFeatureAsync(Tx.T393216(), "模特图提示词规划", 0.2, state.TaskId);
                    List<PosePlan> plans;
                    try
                    {
                        plans = await ApiClient.GeneratePosePlansAsync(planCharge.ApiKey, config.AuthToken, vg.abn.Rw(), poseImages, count, backCount, gender, age, gender2, age2, clothingText, extraText, photoStyle, hasScene, hasSecondModel, !backUsesFrontReference);
                    }
                    catch (Exception planEx)
                    {
                        RefundChargeQuiet(planCharge, "模特图提示词规划", planEx.Message);
                        throw;
                    }
                    // The key returned by the charge goes onto the config before PromptGenService
                    // is built from it below, so the later calls use the charged key.
                    config.ApiKey = planCharge.ApiKey;
                    RememberModelOutfitFromPlans(plans, stash);
                    List<PromptItem> promptItems = BuildModelPromptItems(plans, stash, count, backCount, backUsesFrontReference, gender, age, gender2, age2, ratio, clothingText, extraText, photoStyle, hasScene, hasSecondModel);
                    string modelSummary = ModelListSummary(hasSecondModel, ModelDisplayText(gender, age), ModelDisplayText(gender2, age2));
                    string referenceSummary = ReferenceListSummary(apiPaths, stash.ClothingFront, stash.ClothingBack, hasSecondModel);
                    Dispatcher.Invoke(new Action(delegate
                    {
                        ApiDebugLogger.Log("帮我生成：任务开始", "TaskId=" + state.TaskId + " API=" + state.ApiName + " 生图参考人数=" + promptItems.Count + " TXT提示词模型数=" + count + " 背面使用正面参考=" + (backUsesFrontReference ? "是" : "否") + " 排版参考图数量=" + apiPaths.Count + " 第二模特=" + (hasSecondModel ? "是" : "否") + Environment.NewLine + "模特：" + modelSummary + Environment.NewLine + "API参考图：" + referenceSummary + Environment.NewLine + "额外要求：" + extraText);
                        // Row 1 is the reference row; it stays waiting while the plan work goes
                        // on.
                        state.Card.SetWaiting(1);
                        SaveOperationStateSafe();
                    }));

                    PromptGenService service = new PromptGenService(config);
                    // Templates with an empty description: each holds only the clothing text,
                    // extra text and style, one for the front view and one for the back.
                    PromptItem localFrontTemplate = BuildFluxLocalTemplateItem(true, clothingText, extraText, photoStyle, hasSecondModel);
                    PromptItem localBackTemplate = BuildFluxLocalTemplateItem(false, clothingText, extraText, photoStyle, hasSecondModel);
                    // Each planned description gets the clothing, extra text and style appended
                    // where missing before the first save, so the stored rows already carry them.
                    foreach (PromptItem item in promptItems)
                    {
                        item.Description = FormatFluxModelPrompt(item.Description, true, clothingText, extraText, photoStyle, hasSecondModel);
                        item.Prompt = item.Description;
                    }
                    // The plan's prompts go into the task's model rows; the steps below may replace them.
                    await SafeSavePromptTaskAsync(state, promptItems);
                    // Reports translation steps from whatever thread runs them. BeginInvoke queues
                    // the card update without waiting, so the translation is not held up by the
                    // UI; the phase label defaults to TXT翻译 when blank.
                    PromptGenService.TranslationProgressHandler translationProgress = delegate(int finished, int total, string phase)
                    {
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            string label = string.IsNullOrWhiteSpace(phase) ? "TXT翻译" : phase;
                            state.ReportProgress(1, "分镜图参考图生成中，" + label + " " + finished + "/" + total + "...");
                            state.ReferencePhase = "分镜图参考图生成完成 -> " + label + " " + finished + "/" + total;
                            SaveOperationStateSafe();
                        }));
                    };
                    // Stays empty unless a reference image is made below; an empty path skips the
                    // translated-prompt step and leaves the plan's rows as saved.
                    string generatedReferenceImagePath = string.Empty;
                    // The reference image needs both a prompt image API and clothing text; without
                    // either, the task goes straight on with its planned rows.
                    if (!string.IsNullOrWhiteSpace(state.PromptImageApi) && !string.IsNullOrWhiteSpace(clothingText))
                    {
                        Dispatcher.Invoke(new Action(delegate
                        {
                            state.Card.SetWaiting(1, "正在生成分镜图...");
                            state.ReferencePhase = "分镜图参考图生成中：4宫格参考图请求";
                            SaveOperationStateSafe();
                        }));
                        PoseImageInput fluxPrimaryInput = poseImages == null || poseImages.Count == 0 ? null : poseImages[0];
                        // The first pose input counts as a model photo when there is none or its
                        // label contains 模特.
                        bool primaryIsModel = fluxPrimaryInput == null || IsModelReferenceInput(fluxPrimaryInput.Label);
                        // Model descriptions for the reference request: the first model goes into
                        // primaryModelArg without a scene, or into primaryModel2Arg with a scene
                        // and a second model, in both cases only when the first input is a model
                        // photo; the second model's description goes into secondaryModelArg
                        // whenever there is one. No scene, one model aged 25, gender 女, and a
                        // first label with 模特 give 25 女 as primaryModelArg and empty others.
                        string primaryModelArg = !hasScene && primaryIsModel ? ComposeModelDescription(gender, age) : string.Empty;
                        string primaryModel2Arg = hasSecondModel && hasScene && primaryIsModel ? ComposeModelDescription(gender, age) : string.Empty;
                        string secondaryModelArg = hasSecondModel && !hasScene ? ComposeModelDescription(gender2, age2) : (hasSecondModel && hasScene ? ComposeModelDescription(gender2, age2) : string.Empty);
                        string cleanedExtra = FluxExtraRequirementForReference(extraText, hasSecondModel);
                        GeneratedReferenceImageResult fluxRefResult = await service.GenerateFluxReferenceImageFullAsync(
                            PromptGenService.Make4ViewReferenceInstruction(true),
                            PromptGenService.Make4ViewReferenceInstruction(false),
                            state.PromptImageApi,
                            state.PromptImageModel,
                            state.OutputDir,
                            "flux_reference_" + state.TaskId,
                            ratio,
                            clothingText,
                            cleanedExtra,
                            photoStyle,
                            stash.ClothingFront,
                            stash.ClothingBack,
                            stash.ClothingFrontLabel,
                            stash.ClothingBackLabel,
                            primaryModelArg,
                            primaryModel2Arg,
                            secondaryModelArg,
                            null,
                            apiPaths,
                            poseImages,
                            localFrontTemplate,
                            localBackTemplate,
                            translationProgress);
                        // A null result leaves the image path and both English prompts empty.
                        generatedReferenceImagePath = fluxRefResult == null ? string.Empty : fluxRefResult.ImagePath;
                        string frontPrompt = fluxRefResult == null ? string.Empty : fluxRefResult.ForwardEnglishPrompt;
                        string backPrompt = fluxRefResult == null ? string.Empty : fluxRefResult.BackEnglishPrompt;
                        // The reference's English prompts replace the first two items: item 0
                        // takes the front prompt and item 1 the back prompt, each with clothing,
                        // extra text and style appended where missing.
                        if (promptItems.Count > 0)
                            promptItems[0].Description = FormatFluxModelPrompt(frontPrompt, true, clothingText, extraText, photoStyle, hasSecondModel);
                        if (promptItems.Count > 1)
                            promptItems[1].Description = FormatFluxModelPrompt(backPrompt, false, clothingText, extraText, photoStyle, hasSecondModel);
                        // The changed items are saved only when the result reports its English
                        // prompts ready; otherwise the earlier save stands.
                        if (fluxRefResult != null && fluxRefResult.EnglishPromptReady)
                            await SafeSavePromptTaskAsync(state, promptItems);
                        Dispatcher.Invoke(new Action(delegate
                        {
                            // A refused request ends the plan: the card row and phase are marked
                            // failed, and the exception thrown inside Invoke is passed back to
                            // this thread by the Dispatcher, so it reaches the outer catch and no
                            // translation or image follows.
                            if (fluxRefResult != null && fluxRefResult.RequestAccepted)
                            {
                                state.Card.SetWaiting(1);
                                state.Card.SetMessage("分镜图参考图已生成");
                                state.ReferencePhase = "分镜图参考图生成完成";
                                SaveOperationStateSafe();
                            }
                            else
                            {
                                state.Card.SetResult(1, false, null, "分镜图参考图生成失败");
                                state.Card.SetPromptPlanFailed(fluxRefResult == null ? "分镜图参考图生成失败" : fluxRefResult.ErrorMessage);
                                state.ReferencePhase = "分镜图参考图生成失败/已中断后续翻译与生图";
                                SaveOperationStateSafe();
                                throw new Exception(fluxRefResult == null ? "分镜图参考图生成失败" : fluxRefResult.ErrorMessage);
                            }
                        }));
                        // If the prompt file still does not exist after the reference step, the
                        // sheet is created and the items written again.
                        if (!File.Exists(state.PromptWorkbookPath))
                        {
                            PromptTask.EnsureSheet(state.PromptWorkbookPath);
                            await SafeSavePromptTaskAsync(state, promptItems);
                        }
                    }
                        // With a reference image, one translated prompt replaces the plan.
                        // PromptRunResult is set before the translation so the log below sees it
                        // even with empty titles. The new item is saved as the only item, which
                        // SafeSavePromptTaskAsync puts in row 2; rows 3 onward keep the items
                        // saved earlier.
                        if (!string.IsNullOrWhiteSpace(generatedReferenceImagePath))
                        {
                            PromptGenerateRunResult ttPromptResult = new PromptGenerateRunResult();
                            ttPromptResult.PromptShortTitle = string.Empty;
                            ttPromptResult.PromptShortSummary = string.Empty;
                            ttPromptResult.ItemOverride = null;
                            state.PromptRunResult = ttPromptResult;
                            PromptItem localTtTemplate = BuildTTLocalTemplateItem(clothingText, extraText, hasSecondModel);
                            string ttPrompt = await service.TranslateTTReferencePromptAsync(clothingText, hasScene ? ComposeModelDescription(gender, age) : string.Empty, hasSecondModel ? ComposeModelDescription(gender2, age2) : string.Empty, extraText, state.PromptImageApi, state.PromptImageModel, generatedReferenceImagePath, localTtTemplate, translationProgress);
                            ttPromptResult.ItemOverride = CreateTTPromptItem(state, ttPrompt);
                            promptItems = new List<PromptItem>();
                            promptItems.Add(ttPromptResult.ItemOverride);
                            await SafeSavePromptTaskAsync(state, promptItems);
                            Dispatcher.Invoke(new Action(delegate
                            {
                                state.Card.SetWaiting(1);
                                state.ReportProgress(1, "TT已翻译，正在保存...");
                                state.ReferencePhase = "分镜图参考图生成完成 -> TT英文翻译已完成，已保存参考图与提示词";
                                SaveOperationStateSafe();
                            }));
                        }
                    // Logs the run result's titles and, when a translated prompt was made, its
                    // item; without one ItemOverride is null and only the titles are logged.
                    Dispatcher.Invoke(new Action(delegate
                    {
                        PromptGenerateRunResult promptResult = state.PromptRunResult ?? new PromptGenerateRunResult();
                        ApiDebugLogger.Log(
                            "帮我生成：TXT写入完成",
                            "TaskId=" + state.TaskId +
                            " 路径=" + state.PromptWorkbookPath +
                            " 共享钥匙=[" + (promptResult.PromptShortSummary ?? string.Empty) + "]" +
                            " Titel=[" + (promptResult.PromptShortTitle ?? string.Empty) + "]" +
                            " English(平台展示标题)=[" + (promptResult.PlatformTitle ?? string.Empty) + "]" +
                            " 双语标题=[" + (promptResult.BilingualTitle ?? string.Empty) + "]" +
                            (promptResult.ItemOverride == null
                                ? string.Empty
                                : (" TT参考图=[" + (promptResult.ItemOverride.ApiName ?? string.Empty) + "]" +
                                   " TT标题=[" + (promptResult.ItemOverride.Title ?? string.Empty) + "]" +
                                   " TT背景=[" + (promptResult.ItemOverride.Background ?? string.Empty) + "]" +
                                   " TT正文=[" + (promptResult.ItemOverride.Prompt ?? string.Empty) + "]")));
                    }));
                    Dispatcher.Invoke(new Action(delegate
                    {
                        // The plan is marked ready before MaybeRunPromptPlan, which checks the
                        // card's failed state and starts the model rows.
                        state.Card.SetPromptPlanReady(true, state.PromptWorkbookPath);
                        MaybeRunPromptPlan(state);
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(new Action(delegate
                    {
                        // Any failure in the steps above, including a refused reference image,
                        // marks the plan failed and fails every waiting row.
                        state.Card.SetPromptPlanFailed(ex.Message);
                        Fail(state, ex.Message);
                        SaveOperationStateSafe();
                        ApiDebugLogger.Log("帮我生成：任务失败", "TaskId=" + state.TaskId + " 原因=" + ex.Message);
                    }));
                }
            });
        }

        private void ClearFinishedTasks()
        {
            // Ids are collected first and removed in a second loop, since removing from the
            // dictionary while enumerating it would throw. Only tasks of the page now shown are
            // taken: those whose card has finished, and prompt-plan tasks whose plan failed.
            List<string> finished = new List<string>();
            foreach (KeyValuePair<string, GenerationState> item in _tasks)
            {
                if (item.Value != null && item.Value.Card != null && TaskMatchesActiveGenerator(item.Value)
                    && (item.Value.Card.IsFinished() || (item.Value.HasPromptPlan && item.Value.Card.IsPromptPlanFailed())))
                {
                    finished.Add(item.Key);
                }
            }
            foreach (string id in finished)
            {
                GenerationState state = _tasks[id];
                // The card leaves the list of its own kind, checked in the order video, detail,
                // physical, main image, else model; a task with several flags leaves the list of
                // the first match.
                StackPanel taskList = state != null && state.IsVideo
                    ? _videoTaskList
                    : (state != null && state.IsDetail
                    ? _detailTaskList
                        : (state != null && state.IsPhysicalImage ? _physicalImageTaskList
                            : (state != null && state.IsMainImage ? _mainImageTaskList : _modelTaskList)));
                if (state != null && state.Card != null && taskList != null) taskList.Children.Remove(state.Card);
                _tasks.Remove(id);
            }
            SaveOperationStateSafe();
        }

        /// <summary>
        /// The task list's ↻: video tasks are asked for their state again; the other pages show
        /// their own list from the top.
        /// </summary>
        private void RefreshTaskList()
        {
            if (_activeGenerator == Tx.T327680()) QueryAllSubmittedVideoTasks();
            SwitchOperationSidebars(_activeGenerator);
            if (_taskScroller != null) _taskScroller.ScrollToTop();
        }

        private bool TaskMatchesActiveGenerator(GenerationState state)
        {
            // Gives each task exactly one page by flag precedence: video first, then detail, then
            // physical or main image, while the model page takes tasks with none of the four
            // flags. A task flagged both detail and physical shows on the detail page only.
            if (state == null) return false;
            if (_activeGenerator == "Video") return state.IsVideo;
            if (_activeGenerator == "Detail") return state.IsDetail && !state.IsVideo;
            if (_activeGenerator == "PhysicalImage") return state.IsPhysicalImage && !state.IsDetail && !state.IsVideo;
            if (_activeGenerator == "MainImage") return state.IsMainImage && !state.IsDetail && !state.IsVideo;
            return !state.IsDetail && !state.IsVideo && !state.IsMainImage && !state.IsPhysicalImage;
        }

        private void RetryFailed(string taskId)
        {
            // An unknown id is ignored, and video tasks are not retried here; the message tells
            // the user to wait for the final state or submit again.
            if (!_tasks.ContainsKey(taskId)) return;
            if (_tasks[taskId].IsVideo)
            {
                MessageBox.Show("视频任务请等待火山返回最终状态；超时/失败请重新点击“帮我视频”。", "提示");
                return;
            }
            // Only the rows the card reports as failed are run again.
            List<int> indices = _tasks[taskId].Card.FailedIndices();
            if (indices.Count == 0)
            {
                MessageBox.Show("没有失败项。", "提示");
                return;
            }
            // The sound flag is reset so a retry that completes every row plays the completion
            // sound again; the rows are set waiting and saved before the run starts.
            _tasks[taskId].CompletionSoundPlayed = false;
            _tasks[taskId].Card.SetWaiting(indices);
            SaveOperationStateSafe();
            RunIndices(_tasks[taskId], indices);
        }

        /// <summary>
        /// Indices run one after another. A failed image lands on its own row; an exception outside
        /// the images ends the remaining indices, whose rows then show the failure.
        /// </summary>
        private void RunIndices(GenerationState state, List<int> indices)
        {
            // An empty list starts nothing and leaves the API call count unchanged.
            if (indices == null || indices.Count == 0) return;
            ApiDebugLogger.Log("生图：提交任务", "TaskId=" + state.TaskId + " API=" + state.ApiName + " Index=" + string.Join(",", indices.ToArray()) + " 输出目录=" + state.OutputDir);
            // Counts one API call per index; EndApiCall lowers the count per finished index, and
            // the catch below ends those the batch did not reach.
            BeginApiCalls(indices.Count);
            Task.Run(async delegate
            {
                // Each index ends its own API call once it has run; a batch cut short ends the rest.
                int ended = 0;
                try
                {
                    if (state.IsDetail)
                    {
                        foreach (int index in indices)
                        {
                            List<string> pageLines;
                            // The prompts are read again for each page, with lines holding each
                            // prompt's text in the same order.
                            List<PromptItem> pagePrompts = PromptsForDetailGeneration(state, out pageLines);
                            // Index is 1-based like the card rows. Too few prompts throws and ends
                            // the whole batch.
                            if (pagePrompts == null || pagePrompts.Count < index)
                                throw new Exception("详情页提示词数量不足，无法生成第 " + index + " 页。");
                            PromptItem pagePrompt = pagePrompts[index - 1];
                            // The text sent for the page is its line when non-blank, else the
                            // prompt's own text.
                            string pageLine = pageLines != null && pageLines.Count >= index && !string.IsNullOrWhiteSpace(pageLines[index - 1])
                                ? pageLines[index - 1]
                                : (pagePrompt == null ? string.Empty : pagePrompt.Prompt);
                            string target = Path.Combine(state.OutputDir, ImageFileName(state, index, "jpg"));
                            List<string> localInputPaths = new List<string>();
                            // The board's own references, as ProductDetailPromptBuilder picked them.
                            if (pagePrompt.ImagePaths != null)
                            {
                                for (int i = 0; i < pagePrompt.ImagePaths.Count; i++)
                                {
                                    string item = pagePrompt.ImagePaths[i];
                                    if (!string.IsNullOrWhiteSpace(item))
                                        localInputPaths.Add(item.Trim());
                                }
                            }
                            List<string> actualInputPaths = new List<string>();
                            for (int i = 0; i < localInputPaths.Count; i++)
                            {
                                actualInputPaths.Add(localInputPaths[i]);
                            }
                            // A page with no reference image throws rather than sending a
                            // text-only request, which ends the rest of the batch.
                            if (actualInputPaths.Count == 0)
                                throw new Exception("详情页生成失败：没有可用于生图的参考图，已阻止文本提示词直接提交。");
                            List<string> inputSummaryParts = new List<string>();
                            for (int i = 0; i < actualInputPaths.Count; i++)
                                inputSummaryParts.Add("API参考图" + (i + 1) + "=" + actualInputPaths[i]);
                            ApiDebugLogger.Log("详情页生成：开始请求", "TaskId=" + state.TaskId + " Index=" + index + " API=" + state.ApiName + " Model=" + state.Model + " 来源=本地宫格自动裁切" + " 开图=" + (string.IsNullOrWhiteSpace(pagePrompt.Label) ? "详情页第" + index + "页" : pagePrompt.Label) + " 单图提示词长度=" + (pagePrompt.Prompt == null ? 0 : pagePrompt.Prompt.Length) + " 实际输入图=" + string.Join("；", inputSummaryParts.ToArray()));
                            // Generation failures stay on the page's row; only missing prompts or
                            // references above end the batch.
                            await ExecuteDetailGenerationWithTimeoutRetryAsync(state, index, pageLine, pagePrompt, target, actualInputPaths);
                            ended++;
                            EndApiCall();
                        }
                    }
                    else if (state.IsVideo)
                    {
                        string outputDir = state.OutputDir;
                        SeedanceVideoService service = new SeedanceVideoService(CurrentConfig());
                        string taskPath = Path.Combine(outputDir, "视频任务.txt");
                        foreach (int index in indices)
                        {
                            string target = Path.Combine(outputDir, VideoFileName(state, index, "mp4"));
                            // The shot's duration and prompt are looked up by the index itself and
                            // fall back to the task-wide values when the list is missing or too
                            // short. The duration is clamped to 4 through 15 seconds, so 2 becomes
                            // 4 and 20 becomes 15.
                            int itemDuration = state.VideoDurations != null && state.VideoDurations.Count > index ? state.VideoDurations[index] : state.Duration;
                            itemDuration = Math.Max(4, Math.Min(15, itemDuration));
                            string itemPrompt = state.VideoPrompts != null && state.VideoPrompts.Count > index ? state.VideoPrompts[index] : state.Prompt;
                            await DownloadVideoBackupAsync(service, state, index, itemDuration, itemPrompt, taskPath, string.Empty, target);
                        }
                    }
                    else
                    {
                        foreach (int index in indices)
                        {
                            // A row with its own prompt is cloned so the changes below don't alter
                            // the stored row; without one, a new item is built from the task-wide
                            // prompt, API, ratio and size.
                            PromptItem localPlanItem = BuildLocalApiPromptItem(state, index);
                            PromptItem item = localPlanItem != null
                                ? ClonePromptItem(localPlanItem)
                                : new PromptItem { Index = index, Prompt = state.Prompt, ApiName = state.ApiName, Ratio = state.Ratio, PixelSize = state.PixelSize };
                            // directPromptTask marks a row with its own prompt;
                            // useLocalFluxTemplate adds that the API name passes
                            // IsDashScopeApiName, which later sends the request in local reference
                            // mode with an empty prompt.
                            bool directPromptTask = localPlanItem != null;
                            bool useLocalFluxTemplate = localPlanItem != null && IsDashScopeApiName(state.ApiName);

                            // The task kinds are checked in this order and the first match shapes
                            // the item's references and prompt.
                            if (IsMainImageTask(state))
                            {
                                // For a main image the board is the only reference in all three
                                // cases, since IsMainImageTask requires a board path; the row
                                // title picks the label and, for 正面 or 背面, the front or back
                                // prompt format. A title holding both words takes the front.
                                bool usesFrontDetailRef = !string.IsNullOrWhiteSpace(state.ModelBoardImagePath) && IsFrontDetailReferenceRow(item, index);
                                bool usesBackDetailRef = !string.IsNullOrWhiteSpace(state.ModelBoardImagePath) && IsBackDetailReferenceRow(item, index);
                                string refPath = usesFrontDetailRef
                                    ? state.ModelBoardImagePath
                                    : (usesBackDetailRef
                                        ? state.ModelBoardImagePath
                                        : GetModelBoardReferencePath(state));
                                item.Primary = refPath;
                                item.ImagePaths = new List<string> { refPath };
                                item.ImageLabels = new List<string> { usesFrontDetailRef ? "模特1正面详情图参考" : (usesBackDetailRef ? "模特1背面详情图参考" : "模特图") };
                                if (usesFrontDetailRef)
                                    item.Description = FormatFluxModelPrompt(item.Description, true, state.ClothingText, state.ExtraText, state.PhotoStyle, !string.IsNullOrWhiteSpace(state.SecondModelImagePath));
                                else if (usesBackDetailRef)
                                    item.Description = FormatFluxModelPrompt(item.Description, false, state.ClothingText, state.ExtraText, state.PhotoStyle, !string.IsNullOrWhiteSpace(state.SecondModelImagePath));
                                item.Prompt = item.Description;
                            }
                            else if (IsDetailTask(state))
                            {
                            }
                               else if (IsFrontBackClothingClosureTask(state))
                               {
                                   // A closure task draws from the model board alone and keeps its
                                   // prompt.
                                   item.Primary = state.ModelBoardImagePath;
                                   item.ImagePaths = new List<string> { state.ModelBoardImagePath };
                                   item.ImageLabels = new List<string> { "模特图" };
                               }
                            else if (IsPhysicalImageTask(state))
                            {
                                // Inputs are the product photo, then the board, each only when
                                // set, labelled by position: with both, 实物图 then 模特图/无. The board
                                // is also ExtraPrimary, and the prompt is the product title with
                                // extra text and style.
                                item.Primary = state.PhysicalInputPath;
                                item.ExtraPrimary = GetModelBoardReferencePath(state);
                                item.ImagePaths = new List<string>();
                                if (!string.IsNullOrWhiteSpace(state.PhysicalInputPath)) item.ImagePaths.Add(state.PhysicalInputPath);
                                if (!string.IsNullOrWhiteSpace(GetModelBoardReferencePath(state))) item.ImagePaths.Add(GetModelBoardReferencePath(state));
                                item.ImageLabels = new List<string>();
                                for (int labelIndex = 0; labelIndex < item.ImagePaths.Count; labelIndex++)
                                    item.ImageLabels.Add(labelIndex == 0 ? "实物图" : (labelIndex == 1 ? "模特图/无" : "参考图"));
                                item.Description = FormatFluxPhysicalPrompt(state.ModelBoardImagePath, state.PhysicalProductTitle, state.ExtraText, state.PhotoStyle, false);
                                item.Prompt = item.Description;
                            }
                            else if (!directPromptTask)
                            {
                                // A row with no prompt of its own. In a replace task, rows above
                                // index 0 swap in another model: the base image and the target
                                // model image become the references, and the prompt carries only
                                // the extra text and style. Otherwise the model photo,
                                // ModelImagePath or else Primary, is the single reference.
                                bool replaceAnotherModel = IsReplaceAnotherModelTask(state) && index > 0;
                                // Primary is the generated prompt image when the task uses one,
                                // else the task's main model path.
                                item.Primary = state.UsePromptImage ? state.PromptRunResult.GeneratedImagePath : GetPrimaryModelPath(state);
                                item.Secondary = replaceAnotherModel ? state.SecondaryPath : string.Empty;
                                item.ExtraPrimary = string.Empty;
                                item.ExtraSecondary = string.Empty;
                                // In the non-replace prompt the extra text is both the description
                                // and the extra part; FormatFluxModelPrompt skips a part already
                                // present, so it appears once.
                                item.Description = replaceAnotherModel ? FormatFluxReplaceModelPrompt(state.ExtraText, state.PhotoStyle, true) : FormatFluxModelPrompt(state.ExtraText, true, state.ClothingText, state.ExtraText, state.PhotoStyle, false);
                                item.Ratio = state.Ratio;
                                item.PixelSize = state.PixelSize;
                                item.ApiName = state.ApiName;
                                item.Prompt = item.Description;
                                item.ImagePaths = new List<string>();
                                item.ImageLabels = new List<string>();
                                string modelReferencePath = string.IsNullOrWhiteSpace(state.ModelImagePath) ? state.Primary : state.ModelImagePath;
                                if (!replaceAnotherModel && !string.IsNullOrWhiteSpace(modelReferencePath))
                                {
                                    item.ImagePaths.Add(modelReferencePath);
                                    item.ImageLabels.Add("模特参考此图，保持面部一致");
                                }
                                else if (replaceAnotherModel)
                                {
                                    if (!string.IsNullOrWhiteSpace(state.ReplaceBaseImagePath))
                                    {
                                        item.ImagePaths.Add(state.ReplaceBaseImagePath);
                                        item.ImageLabels.Add("基图（正面信息）");
                                    }
                                    if (!string.IsNullOrWhiteSpace(state.ReplaceTargetImagePath))
                                    {
                                        item.ImagePaths.Add(state.ReplaceTargetImagePath);
                                        item.ImageLabels.Add("替换模特参考此图，保持面部和整体人物一致");
                                    }
                                }
                            }
                            else
                            {
                                bool replaceAnotherModel = IsReplaceAnotherModelTask(state) && index > 0;
                                // For a row with its own prompt, modelDesc is the model
                                // description, or a fixed replace phrase on replace rows. The
                                // requirement becomes the replace prompt on replace rows; on other
                                // rows outside the template path, the row prompt gets
                                // BuildModelPrompt's text, the description with extra text and
                                // style, appended through ApiPromptBuilder.AppendRequirement.
                                string modelDesc = replaceAnotherModel ? "替换要求" : ComposeModelDescription(item.Gender, item.Age);
                                if (!replaceAnotherModel && !IsDashScopeApiName(state.ApiName)) AppendScopedModelDescription(item, item.Gender, item.Age);
                                bool useFluxTemplate = !useLocalFluxTemplate && IsDashScopeApiName(state.ApiName);
                                string requirement = useFluxTemplate
                                    ? FormatFluxModelPrompt(modelDesc, true, state.ClothingText, state.ExtraText, state.PhotoStyle, false)
                                    : (replaceAnotherModel
                                        ? FormatFluxReplaceModelPrompt(modelDesc, state.PhotoStyle, true)
                                        : ApiPromptBuilder.AppendRequirement(item.Prompt, useFluxTemplate ? modelDesc : BuildModelPrompt(modelDesc, state.ExtraText, state.PhotoStyle, true, state.PromptImagePath)));
                                item.Primary = string.IsNullOrWhiteSpace(item.Primary) ? state.Primary : item.Primary;
                                // The second image goes with replace rows above index 0, or with
                                // odd indices when AlternateSecondary is set; rows 2 to 5 give it
                                // to 3 and 5.
                                bool useSecondary = replaceAnotherModel ? index > 0 : (state.AlternateSecondary && index % 2 == 1);
                                item.Secondary = useSecondary ? state.SecondaryPath : string.Empty;
                                // The row's own values are kept; only a blank ratio or size takes
                                // the task's, and a blank API name only when the task's passes
                                // IsDashScopeApiName.
                                if (string.IsNullOrWhiteSpace(item.Ratio)) item.Ratio = state.Ratio;
                                if (string.IsNullOrWhiteSpace(item.PixelSize)) item.PixelSize = state.PixelSize;
                                if (string.IsNullOrWhiteSpace(item.ApiName) && IsDashScopeApiName(state.ApiName)) item.ApiName = state.ApiName;
                                if (useFluxTemplate) item.Description = requirement;
                                item.Prompt = requirement;
                                // An item that brings its own references (clothing, rows, boards)
                                // keeps them; a plan item without any gets the model photo.
                                item.ImagePaths = item.ImagePaths ?? new List<string>();
                                item.ImageLabels = item.ImageLabels ?? new List<string>();
                                string modelReferencePath = string.IsNullOrWhiteSpace(state.ModelImagePath) ? item.Primary : state.ModelImagePath;
                                if (!replaceAnotherModel && item.ImagePaths.Count == 0 && !string.IsNullOrWhiteSpace(modelReferencePath))
                                {
                                    item.ImagePaths.Add(modelReferencePath);
                                    item.ImageLabels.Add("模特参考此图，保持面部一致");
                                }
                                else if (replaceAnotherModel)
                                {
                                    if (!string.IsNullOrWhiteSpace(state.ReplaceBaseImagePath))
                                    {
                                        item.ImagePaths.Add(state.ReplaceBaseImagePath);
                                        item.ImageLabels.Add("基图（正面信息）");
                                    }
                                    if (!string.IsNullOrWhiteSpace(state.ReplaceTargetImagePath))
                                    {
                                        item.ImagePaths.Add(state.ReplaceTargetImagePath);
                                        item.ImageLabels.Add("替换模特参考此图，保持面部和整体人物一致");
                                    }
                                }
                            }
                            // Blank item values fall back to the task's. The file always ends in
                            // .jpg because ReusablePromptFile returns jpg for a null extension, so
                            // row 3 ends in _03.jpg.
                            string effectiveRatio = string.IsNullOrWhiteSpace(item.Ratio) ? state.Ratio : item.Ratio;
                            string effectivePixelSize = string.IsNullOrWhiteSpace(item.PixelSize) ? state.PixelSize : item.PixelSize;
                            string ext = ReusablePromptFile(state.TaskId, index, null);
                            string fileName = ImageFileName(state, index, ext);
                            string target = Path.Combine(state.OutputDir, fileName);
                            string effectiveApiName = string.IsNullOrWhiteSpace(item.ApiName) ? state.ApiName : item.ApiName;
                            // Blank reference paths are dropped and the rest trimmed; when none
                            // remain, ExtraPrimary becomes the single input.
                            List<string> localInputPaths = new List<string>();
                            if (item.ImagePaths != null && item.ImagePaths.Count > 0)
                            {
                                for (int i = 0; i < item.ImagePaths.Count; i++)
                                {
                                    string candidate = item.ImagePaths[i];
                                    if (!string.IsNullOrWhiteSpace(candidate))
                                        localInputPaths.Add(candidate.Trim());
                                }
                            }
                if (localInputPaths.Count == 0 && item.ExtraPrimary != null && !string.IsNullOrWhiteSpace(item.ExtraPrimary))
                    localInputPaths.Add(item.ExtraPrimary.Trim());
                            List<string> actualInputPaths = new List<string>();
                            for (int i = 0; i < localInputPaths.Count; i++)
                            {
                                actualInputPaths.Add(localInputPaths[i]);
                            }
                            // A row with no input image throws instead of going out text-only,
                            // which ends the remaining rows of the batch.
                            if (actualInputPaths.Count == 0)
                                throw new Exception("生图参考构建失败：本地参考图素材为空，已阻止文本提示词直接提交。");
                            List<string> inputSummaryParts = new List<string>();
                            for (int i = 0; i < actualInputPaths.Count; i++)
                                inputSummaryParts.Add("API参考图" + (i + 1) + "=" + actualInputPaths[i]);
                            // For a result prompt, the request is built only to learn the prompt
                            // text the API route would send, which is then logged and used; any
                            // failure in that step falls back to the item's own prompt.
                            string actualPrompt = item.Prompt ?? string.Empty;
                            try
                            {
                                if (item.IsResultPrompt)
                                {
                                    string preferredTT = string.Empty;
                                    if (state.PromptRunResult != null && !string.IsNullOrWhiteSpace(state.PromptRunResult.GeneratedImagePath))
                                        preferredTT = state.PromptRunResult.GeneratedImagePath;
                                    List<string> fluxCollected = CollectFluxReferencePaths(item);
                                    // A snapshot of the item with task values for blank fields and
                                    // copied lists, marked FixedPrompt, for the selection and
                                    // request builders.
                                    PromptItem backupItemForSelection = new PromptItem
                                    {
                                        Index = index,
                                        Title = item.Title ?? string.Empty,
                                        Background = item.Background ?? string.Empty,
                                        Prompt = item.Prompt ?? string.Empty,
                                        ApiName = item.ApiName ?? state.ApiName ?? string.Empty,
                                        Primary = item.Primary ?? string.Empty,
                                        Ratio = item.Ratio ?? state.Ratio ?? string.Empty,
                                        PixelSize = item.PixelSize ?? state.PixelSize ?? string.Empty,
                                        ImagePaths = item.ImagePaths == null ? null : new List<string>(item.ImagePaths),
                                        ImageLabels = item.ImageLabels == null ? null : new List<string>(item.ImageLabels),
                                        Description = item.Description ?? state.ExtraText ?? string.Empty,
                                        FixedPrompt = true,
                                    };
                                    ImageReferenceSelection selection = ImageGenService.SelectFluxReferenceByApi(
                                        state.ApiName,
                                        preferredTT,
                                        item.Primary,
                                        GetModelBoardReferencePath(state),
                                        backupItemForSelection,
                                        fluxCollected);
                                    ImageApiRequest request = ImageGenService.BuildFluxRequestForApi(
                                        state.ApiName,
                                        item.Prompt ?? string.Empty,
                                        selection.PrimaryPath,
                                        state.ApiKey,
                                        state.Model,
                                        state.OutputDir,
                                        state.RequestTimeoutSeconds,
                                        state.ExtraText,
                                        selection.BackupPath,
                                        state.PromptGenModel,
                                        item.Title ?? string.Empty,
                                        item.Background ?? string.Empty,
                                        state.ClothingText,
                                        index,
                                        backupItemForSelection);
                                    actualPrompt = string.IsNullOrWhiteSpace(request == null ? string.Empty : request.Prompt) ? (item.Prompt ?? string.Empty) : request.Prompt;
                                }
                            }
                            catch
                            {
                                actualPrompt = item.Prompt ?? string.Empty;
                            }
                            // Logs the length and hash of the extra text instead of the text
                            // itself.
                            ApiDebugLogger.Log("生图：开始请求", "TaskId=" + state.TaskId + " Index=" + (index + 1) + " API=" + effectiveApiName + " 尺寸=" + effectivePixelSize + " 比例=" + effectiveRatio + " Model=" + state.Model + " ExtraLen=" + (state.ExtraText == null ? 0 : state.ExtraText.Length) + " ExtraHash=" + (state.ExtraText == null ? 0 : state.ExtraText.GetHashCode()) + " 实际输入图=" + string.Join("；", inputSummaryParts.ToArray()) + " 带宫格参考=否" + " 开图=" + item.Title + " 背景=" + item.Background + " 提示词长度=" + (actualPrompt == null ? 0 : actualPrompt.Length));
                            bool forceLocalReferenceMode = false;
                            // Rows on the local template path, other than result prompts, go out
                            // with an empty prompt and forced local reference mode.
                            if (useLocalFluxTemplate && !item.IsResultPrompt)
                            {
                                forceLocalReferenceMode = true;
                                actualPrompt = string.Empty;
                            }
                // The generate delegate writes toward the path it is given, and the finalize
                // delegate turns that result into the row's target file.
                await ExecuteImageGenerationWithTimeoutRetryAsync(state, index, delegate(string targetPath)
                            {
                                return SafeGenerateImageForTaskAsync(state, actualPrompt, actualInputPaths, effectivePixelSize, effectiveRatio, targetPath, true, item.Index, effectiveApiName, forceLocalReferenceMode, item);
                            }, target, delegate(string resultPath)
                            {
                                return FinalizeGeneratedImage(state, resultPath, target);
                            });
                            ended++;
                            EndApiCall();
                        }
                    }
                    Dispatcher.Invoke(new Action(delegate
                    {
                        // After the loop, success is judged from the card, so rows that failed
                        // inside ExecuteImageGenerationWithTimeoutRetryAsync leave the task
                        // incomplete without throwing.
                        bool allSuccess = state != null && state.Card != null && state.Card.AllSuccess();
                        if (allSuccess)
                        {
                            MaybePlayCompletionSound(state);
                            ApiDebugLogger.Log("生图：任务完成", "TaskId=" + (state == null ? string.Empty : state.TaskId) + " Index=" + string.Join(",", indices.ToArray()) + " 全部成功，输出目录=" + (state == null ? string.Empty : state.OutputDir));
                        }
                        else
                        {
                            ApiDebugLogger.Log("生图：未完成", "TaskId=" + (state == null ? string.Empty : state.TaskId) + " Index=" + string.Join(",", indices.ToArray()) + " 任务仍有失败项，请看卡片状态。输出目录=" + (state == null ? string.Empty : state.OutputDir));
                        }
                        SaveOperationStateSafe();
                    }));
                }
                catch (Exception ex)
                {
                    // A blocked execution is told apart from other failures by its exception type.
                    ImageExecutionBlockedException blockedEx = ex as ImageExecutionBlockedException;
                    ApiDebugLogger.Log("生图：任务失败", "TaskId=" + state.TaskId + " Index=" + string.Join(",", indices.ToArray()) + " API=" + state.ApiName + " Exception=" + ex.GetType().FullName + " Message=" + ex.Message + " 已看日志=AI_MODEL_STUDIO_API.txt");
                    Dispatcher.Invoke(new Action(delegate
                    {
                        // A blocked execution shows "已拦截" and leaves the rows waiting instead of
                        // failed.
                        if (blockedEx != null)
                        {
                            state.Card.SetWaiting(indices);
                            state.Card.SetStatus("已拦截");
                        }
                        else
                        {
                            Fail(state, ex.Message);
                        }
                        // Ends the API calls the batch did not reach: five indices failing on the
                        // third have ended 2, so 3 more are ended here.
                        if (!state.IsVideo)
                            for (int i = ended; i < indices.Count; i++) EndApiCall();
                        SaveOperationStateSafe();
                        ApiDebugLogger.Log("生图：界面收尾完成", "TaskId=" + state.TaskId + " 已释放API运行状态并恢复操作按钮");
                    }));
                }
            });
        }

        /// <summary>
        /// A null item gives an empty one. The two lists are copied, so adding references to the
        /// clone leaves the stored row's lists unchanged; fields not listed here, such as
        /// ExtraPrimary and Secondary, start at their defaults on the copy.
        /// </summary>
        private static PromptItem ClonePromptItem(PromptItem item)
        {
            if (item == null) return new PromptItem();
            return new PromptItem
            {
                Index = item.Index,
                Prompt = item.Prompt,
                ApiName = item.ApiName,
                Ratio = item.Ratio,
                PixelSize = item.PixelSize,
                Title = item.Title,
                Background = item.Background,
                ResponseFormat = item.ResponseFormat,
                BoardIndex = item.BoardIndex,
                Sku = item.Sku,
                Spec = item.Spec,
                Color = item.Color,
                ImagePaths = item.ImagePaths == null ? null : new List<string>(item.ImagePaths),
                ImageLabels = item.ImageLabels == null ? null : new List<string>(item.ImageLabels),
                Primary = item.Primary,
                Description = item.Description,
                Gender = item.Gender,
                Age = item.Age,
                Label = item.Label,
                IsResultPrompt = item.IsResultPrompt
            };
        }

        private void MaybePlayCompletionSound(GenerationState state)
        {
            // The flag is set before the sound toggle is checked, so a finished task plays at most
            // once even if sound is turned on later; RetryFailed clears it. A failure to play is
            // ignored.
            if (state.CompletionSoundPlayed || !state.Card.AllSuccess()) return;
            state.CompletionSoundPlayed = true;
            if (_soundToggle != null && !_soundToggle.IsChecked) return;
            try
            {
                System.Media.SystemSounds.Asterisk.Play();
            }
            catch { }
        }

        /// <summary>
        /// Deletes a generated file that was only an intermediate step. It skips a missing file,
        /// the final file itself and any path outside the task's output folder; errors are logged,
        /// never thrown.
        /// </summary>
        private static void CleanupGeneratedTempFile(GenerationState state, string tempPath, string finalPath)
        {
            try
            {
                if (state == null || string.IsNullOrWhiteSpace(state.OutputDir)) return;
                if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath)) return;
                if (string.Equals(Path.GetFullPath(tempPath), Path.GetFullPath(finalPath ?? string.Empty), StringComparison.OrdinalIgnoreCase)) return;
                // The trailing separator keeps a sibling folder from passing the prefix test: with
                // output folder out, a file under out2 does not match.
                string outputRoot = EnsureTrailingSeparator(Path.GetFullPath(state.OutputDir));
                string fullTempPath = Path.GetFullPath(tempPath);
                if (!fullTempPath.StartsWith(outputRoot, StringComparison.OrdinalIgnoreCase)) return;
                File.Delete(fullTempPath);
                ApiDebugLogger.Log("生图：清理临时文件", "TaskId=" + state.TaskId + " 文件=" + fullTempPath);
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("生图：清理临时文件失败", "TaskId=" + (state == null ? string.Empty : state.TaskId) + " 文件=" + tempPath + " 原因=" + ex.Message);
            }
        }

        /// <summary>
        /// One prompt per model photo, planned from the pose plans. The description keeps the
        /// plan's prompt for the formatting that follows; each photo goes out with the task's
        /// references, whose back image is named as such for a back view.
        /// </summary>
        private static List<PromptItem> BuildModelPromptItems(List<PosePlan> plans, ModelTaskStash stash, int count, int backCount, bool backUsesFrontReference, string gender, string age, string gender2, string age2, string ratio, string clothingText, string extraText, string photoStyle, bool hasScene, bool hasSecondModel)
        {
            List<PromptItem> items = PromptBuilder.BuildFromPlans(plans, count, backCount, gender, age, gender2, age2, ratio, clothingText, extraText, photoStyle, hasScene, hasSecondModel, backUsesFrontReference);
            foreach (PromptItem item in items)
            {
                // Items whose Index is at most backCount are back views and get the stash's back
                // references; backCount 2 makes indices 1 and 2 back views.
                bool isBack = item.Index <= backCount;
                // Description keeps the plan's prompt so the later formatting starts from it.
                item.Description = item.Prompt;
                item.Ratio = ratio;
                item.Gender = gender;
                item.Age = age;
                item.ImagePaths = stash.GenerationImages(isBack);
                item.ImageLabels = stash.GenerationImageLabels(isBack);
            }
            return items;
        }

        private static string ModelDisplayText(string gender, string age)
        {
            // Shows 未指定 when neither age nor gender is given.
            string text = ComposeModelDescription(gender, age);
            return string.IsNullOrWhiteSpace(text) ? "未指定" : text;
        }

        private static string ModelListSummary(bool hasSecondModel, string first, string second)
        {
            // The two model descriptions are joined with ； only when a second model is present.
            return hasSecondModel ? first + "；" + second : first;
        }

        private static string ReferenceListSummary(List<string> paths, string clothingFront, string clothingBack, bool hasSecondModel)
        {
            // Log text: the reference paths joined with ；, then both clothing images and a note
            // for a second model.
            return string.Join("；", (paths ?? new List<string>()).ToArray()) + " 服装正面=" + clothingFront + " 服装背面=" + clothingBack + (hasSecondModel ? " 含第二模特" : "");
        }

        /// <summary>"25 女": the age and gender that are given, in that order.</summary>
        private static string ComposeModelDescription(string gender, string age)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(age)) parts.Add(age.Trim());
            if (!string.IsNullOrWhiteSpace(gender)) parts.Add(gender.Trim());
            return string.Join(" ", parts.ToArray());
        }

        private static bool IsModelReferenceInput(string label)
        {
            // A null label counts as empty and so never as a model photo.
            return (label ?? "").IndexOf("模特", StringComparison.Ordinal) >= 0;
        }

        private static string FluxExtraRequirementForReference(string extraText, bool hasSecondModel)
        {
            // The extra requirement trimmed, with null as empty.
            return (extraText ?? "").Trim();
        }

        /// <summary>
        /// The prompt of a model photo: the description, followed by the clothing, the extra
        /// requirement and the style where the description does not hold them yet. The view and
        /// the second model are in the description already.
        /// </summary>
        private static string FormatFluxModelPrompt(string description, bool front, string clothingText, string extraText, string photoStyle, bool hasSecondModel)
        {
            string prompt = (description ?? "").Trim();
            // Appends each non-blank part in order unless the prompt already holds its trimmed
            // text; description 'a red dress' with clothing 'red dress' and style 'studio' only
            // gets 'studio' appended.
            foreach (string part in new[] { clothingText, extraText, photoStyle })
                if (!string.IsNullOrWhiteSpace(part) && prompt.IndexOf(part.Trim(), StringComparison.Ordinal) < 0) prompt = ApiPromptBuilder.AppendRequirement(prompt, part);
            return prompt;
        }

        private static string FormatFluxReplaceModelPrompt(string requirement, string photoStyle, bool front)
        {
            // Replace prompts carry the requirement and style only, no clothing or extra text.
            return FormatFluxModelPrompt(requirement, front, "", "", photoStyle, false);
        }

        private static string FormatFluxPhysicalPrompt(string boardPath, string productTitle, string extraText, string photoStyle, bool hasSecondModel)
        {
            // Product title, extra text and style, with no clothing text.
            return FormatFluxModelPrompt(productTitle, true, "", extraText, photoStyle, hasSecondModel);
        }

        private static PromptItem BuildFluxLocalTemplateItem(bool front, string clothingText, string extraText, string photoStyle, bool hasSecondModel)
        {
            // With an empty description the template is just the clothing text, extra text and
            // style.
            string prompt = FormatFluxModelPrompt("", front, clothingText, extraText, photoStyle, hasSecondModel);
            return new PromptItem { Prompt = prompt, Description = prompt };
        }

        private static PromptItem BuildTTLocalTemplateItem(string clothingText, string extraText, bool hasSecondModel)
        {
            // The translated-prompt template uses the front view and no style.
            return BuildFluxLocalTemplateItem(true, clothingText, extraText, "", hasSecondModel);
        }

        /// <summary>The single prompt that the reference image's prompt makes of the whole plan.</summary>
        private static PromptItem CreateTTPromptItem(GenerationState state, string prompt)
        {
            // Index 2 puts the item in the first model row, and IsResultPrompt sends it down the
            // result-prompt path in RunIndices.
            return new PromptItem { Index = 2, Prompt = prompt, Description = prompt, ApiName = state.ApiName, Ratio = state.Ratio, Title = "", Background = "", IsResultPrompt = true };
        }

        /// <summary>
        /// Puts the planned prompts into the model rows (2, 3, ...) of the task, on the UI thread
        /// that reads them, and writes them to the task's prompt file. A failed write is logged and
        /// the plan goes on.
        /// </summary>
        private async Task SafeSavePromptTaskAsync(GenerationState state, List<PromptItem> items)
        {
            try
            {
                Dispatcher.Invoke(new Action(delegate
                {
                    // Row 1, index 0, is never touched: item i goes to row i+2 and takes that as
                    // its Index, which changes the passed items too. With five rows, items 0 to 3
                    // fill rows 2 to 5 and later items only reach the file save.
                    for (int i = 0; i < items.Count && i + 1 < state.Prompts.Count; i++)
                    {
                        items[i].Index = i + 2;
                        state.Prompts[i + 1] = items[i];
                    }
                }));
                // The file write runs on the thread pool; a failure in either step is logged below
                // and the plan goes on.
                await Task.Run(delegate { PromptTask.Save(state.PromptWorkbookPath, items); });
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("帮我生成：提示词保存失败", "TaskId=" + state.TaskId + " 原因=" + ex.Message);
            }
        }

        /// <summary>
        /// Starts the model photos (rows 2 to count+1) once the plan is ready. It runs once: the
        /// task's stash is taken here, and a plan that failed starts nothing.
        /// </summary>
        private void MaybeRunPromptPlan(GenerationState state)
        {
            ModelTaskStash stash;
            // A null state, a task with no stash left or a failed plan starts nothing.
            if (state == null || !_modelTaskStashes.TryGetValue(state.TaskId, out stash) || state.Card.IsPromptPlanFailed()) return;
            _modelTaskStashes.Remove(state.TaskId);
            List<int> indices = new List<int>();
            // Rows from 2 up to the planned count plus one, limited to the rows that exist; a
            // count of 4 with six rows runs rows 2 to 5.
            for (int i = 2; i <= stash.Count + 1 && i <= state.Prompts.Count; i++) indices.Add(i);
            state.Card.SetWaiting(indices);
            SaveOperationStateSafe();
            RunIndices(state, indices);
        }

        /// <summary>
        /// Every row of the task still waiting fails with the message, for Retry to take up. A run
        /// cut short stops before its next image starts, so its rows are the waiting ones.
        /// </summary>
        private void Fail(GenerationState state, string message)
        {
            if (state != null && state.Card != null) state.Card.FailWaiting(message);
        }

        /// <summary>The task's own prompt for the 1-based index, or null while it has none (a model row whose plan has not come).</summary>
        private static PromptItem BuildLocalApiPromptItem(GenerationState state, int index)
        {
            // index is 1-based like the card rows; out-of-range indices, null rows and rows with a
            // blank prompt give null.
            if (state.Prompts == null || index < 1 || index > state.Prompts.Count) return null;
            PromptItem item = state.Prompts[index - 1];
            return item == null || string.IsNullOrWhiteSpace(item.Prompt) ? null : item;
        }

        private static bool IsDashScopeApiName(string apiName)
        {
            // Matches anywhere in the API name, ignoring case; null counts as empty.
            return (apiName ?? "").IndexOf("DashScope", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // The kinds below are tasks built on a model board or a product photo of the whole task;
        // tasks whose items bring their own references (rows, boards) are not among them.
        private static bool IsMainImageTask(GenerationState state)
        {
            return state.IsMainImage && !string.IsNullOrWhiteSpace(state.ModelBoardImagePath);
        }

        private static bool IsDetailTask(GenerationState state)
        {
            return state.IsDetail;
        }

        private static bool IsFrontBackClothingClosureTask(GenerationState state)
        {
            // A prompt-plan task with a board that is not a main image.
            return state.HasPromptPlan && !state.IsMainImage && !string.IsNullOrWhiteSpace(state.ModelBoardImagePath);
        }

        private static bool IsPhysicalImageTask(GenerationState state)
        {
            return state.IsPhysicalImage && !string.IsNullOrWhiteSpace(state.PhysicalInputPath);
        }

        /// <summary>
        /// Any task with a replace target image counts, whatever its other flags.
        /// </summary>
        private static bool IsReplaceAnotherModelTask(GenerationState state)
        {
            return !string.IsNullOrWhiteSpace(state.ReplaceTargetImagePath);
        }

        private static bool IsFrontDetailReferenceRow(PromptItem item, int index)
        {
            // Chosen by the row title containing 正面.
            return (item.Title ?? "").IndexOf("正面", StringComparison.Ordinal) >= 0;
        }

        private static bool IsBackDetailReferenceRow(PromptItem item, int index)
        {
            // Chosen by the row title containing 背面.
            return (item.Title ?? "").IndexOf("背面", StringComparison.Ordinal) >= 0;
        }

        private static string GetModelBoardReferencePath(GenerationState state)
        {
            // A missing board gives an empty string, never null.
            return state.ModelBoardImagePath ?? "";
        }

        private static string GetPrimaryModelPath(GenerationState state)
        {
            return state.Primary;
        }

        private static void AppendScopedModelDescription(PromptItem item, string gender, string age)
        {
            string model = ComposeModelDescription(gender, age);
            if (model.Length > 0 && (item.Description ?? "").IndexOf(model, StringComparison.Ordinal) < 0) item.Description = ApiPromptBuilder.AppendRequirement(item.Description, model);
        }

        private static string BuildModelPrompt(string modelDescription, string extraText, string photoStyle, bool front, string promptImagePath)
        {
            // Description, extra text and style, with no clothing text.
            return FormatFluxModelPrompt(modelDescription, front, "", extraText, photoStyle, false);
        }

        /// <summary>The extension of the task's image files: the given one, else JPEG, which the results are saved as.</summary>
        private static string ReusablePromptFile(string taskId, int index, string extension)
        {
            return string.IsNullOrWhiteSpace(extension) ? "jpg" : extension.Trim().TrimStart('.');
        }

        private static string ImageFileName(GenerationState state, int index, string extension)
        {
            // The task id goes through SanitizeFolderName and the index is padded to two digits;
            // index 3 with extension jpg ends in _03.jpg.
            return SanitizeFolderName(state.TaskId) + "_" + index.ToString("00") + "." + (extension ?? "jpg").TrimStart('.');
        }

        /// <summary>
        /// Primary, then ExtraPrimary, then the item's images, with blanks and exact duplicates
        /// dropped; Primary a.jpg with images [a.jpg, b.jpg] gives [a.jpg, b.jpg].
        /// </summary>
        private static List<string> CollectFluxReferencePaths(PromptItem item)
        {
            List<string> paths = new List<string>();
            List<string> candidates = new List<string> { item.Primary, item.ExtraPrimary };
            if (item.ImagePaths != null) candidates.AddRange(item.ImagePaths);
            foreach (string path in candidates) if (!string.IsNullOrWhiteSpace(path) && !paths.Contains(path)) paths.Add(path);
            return paths;
        }

        private static List<PromptItem> PromptsForDetailGeneration(GenerationState state, out List<string> lines)
        {
            // Returns the task's prompt list itself, not a copy, and fills lines with each
            // prompt's text in the same order; a null item gives an empty line.
            List<PromptItem> prompts = state.Prompts ?? new List<PromptItem>();
            lines = new List<string>();
            foreach (PromptItem item in prompts) lines.Add(item == null ? "" : item.Prompt);
            return prompts;
        }

        /// <summary>
        /// Runs one image on its row: the row shows it running, a request that timed out is sent
        /// once more, and the result is finalised at the target and archived into the SKU folders.
        /// A failure lands on the row, where Retry takes it up; it is not thrown.
        /// </summary>
        private async Task ExecuteImageGenerationWithTimeoutRetryAsync(GenerationState state, int index, Func<string, Task<string>> generate, string target, Func<string, string> finalize)
        {
            // At most two attempts; the row shows the retry note on the second.
            for (int attempt = 1; ; attempt++)
            {
                Dispatcher.Invoke(new Action(delegate { state.Card.UpdateRow(index, "生成中...", attempt > 1 ? "请求超时，正在重试" : "", ""); }));
                try
                {
                    string finalPath = finalize(await generate(target));
                    PromptItem item = state.Prompts != null && index >= 1 && index <= state.Prompts.Count ? state.Prompts[index - 1] : null;
                    // The archive uses the row's own ratio when it has one, else the task's.
                    string archived = ArchiveGeneratedImage(state, item, finalPath, index, item != null && !string.IsNullOrWhiteSpace(item.Ratio) ? item.Ratio : state.Ratio);
                    Dispatcher.Invoke(new Action(delegate { state.Card.SetResult(index, true, archived, ""); SaveOperationStateSafe(); }));
                    return;
                }
                catch (Exception ex)
                {
                    // A timeout is a TimeoutException or a cancelled task, directly or as the
                    // inner exception, which is how HttpClient reports its own timeout.
                    bool timedOut = ex is TimeoutException || ex is TaskCanceledException || ex.InnerException is TaskCanceledException;
                    ApiDebugLogger.Log("生图：单图失败", "TaskId=" + state.TaskId + " Index=" + index + " 第" + attempt + "次 超时=" + timedOut + " 原因=" + ex.Message);
                    // Only a first-attempt timeout is retried; any other error, or a second
                    // timeout, ends on the row as 生成失败 or 重试失败.
                    if (timedOut && attempt == 1) continue;
                    Dispatcher.Invoke(new Action(delegate { state.Card.UpdateRow(index, attempt > 1 ? "重试失败" : "生成失败", ex.Message, ""); SaveOperationStateSafe(); }));
                    return;
                }
            }
        }

        private Task ExecuteDetailGenerationWithTimeoutRetryAsync(GenerationState state, int index, string pageLine, PromptItem pagePrompt, string target, List<string> inputPaths)
        {
            // A detail page sends its line text as the prompt with the page's own size, ratio and
            // API, never in forced local mode.
            return ExecuteImageGenerationWithTimeoutRetryAsync(state, index, delegate(string targetPath)
            {
                return SafeGenerateImageForTaskAsync(state, pageLine, inputPaths, pagePrompt.PixelSize, pagePrompt.Ratio, targetPath, true, index, pagePrompt.ApiName, false, pagePrompt);
            }, target, delegate(string resultPath)
            {
                return FinalizeGeneratedImage(state, resultPath, target);
            });
        }

        private static string FinalizeGeneratedImage(GenerationState state, string resultPath, string target)
        {
            // A result already at the target is kept as it is, without conversion.
            if (string.Equals(Path.GetFullPath(resultPath), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                return target;
            // Otherwise it becomes a JPEG of at most 10 MB, 10,485,760 bytes, at the target, and
            // the intermediate file is removed when SamePath finds it different and it lies in the
            // output folder.
            string finalized = ConvertImageToJpegUnderLimit(resultPath, target, 10L * 1024 * 1024);
            if (!SamePath(resultPath, finalized))
                CleanupGeneratedTempFile(state, resultPath, finalized);
            return finalized;
        }

        /// <summary>
        /// Charges the image, then makes it through the ApiClient route its API name names (gpt
        /// image, Seedream, else banana) with the key the charge gave. A failed image is refunded
        /// and its error passed on.
        /// </summary>
        private async Task<string> SafeGenerateImageForTaskAsync(GenerationState state, string prompt, List<string> inputPaths, string pixelSize, string ratio, string targetPath, bool archive, int index, string apiName, bool forceLocalReferenceMode, PromptItem item)
        {
            string feature = ImageGenerationFeatureName(apiName);
            // The ratio is brought to W:H form first; see RouteRatio.
            ratio = RouteRatio(ratio, pixelSize, state.Ratio);
            // The charge comes before the request; only an exception refunds it, and the error is
            // rethrown to the retry loop.
            AccountChargeResult charge = await ChargeForFeatureAsync(Tx.T393216(), feature, ImageGenerationCost(apiName), state.TaskId);
            try
            {
                string outputDir = Path.GetDirectoryName(targetPath);
                string name = apiName ?? "";
                // The route is chosen by substring of the API name, ignoring case, in this order;
                // any other name takes the last route.
                if (name.IndexOf("gpt", StringComparison.OrdinalIgnoreCase) >= 0)
                    return await ApiClient.GenerateGptImageRouteAsync(charge.ApiKey, inputPaths, prompt, ratio, outputDir, index, pixelSize, item == null ? "" : item.Background, item == null ? "" : item.ResponseFormat, state.AllowForcedGptModelImage);
                if (name.IndexOf("seedream", StringComparison.OrdinalIgnoreCase) >= 0)
                    return await ApiClient.GenerateSeedreamV5RouteAsync(charge.ApiKey, inputPaths, prompt, ratio, outputDir, index, pixelSize);
                return await ApiClient.GenerateBananaAsync(charge.ApiKey, inputPaths, prompt, ratio, outputDir, index, "", item == null ? null : item.ImageLabels);
            }
            catch (Exception ex)
            {
                RefundChargeQuiet(charge, feature, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The W:H the routes read. A ratio that is none (a detail board's empty one, a fixed
        /// placeholder) gives way to the W:H of a size text such as "全图 1328×1328", else the task's.
        /// </summary>
        private static string RouteRatio(string ratio, string pixelSize, string taskRatio)
        {
            int width, height;
            if (TryParseRatio(ratio, out width, out height)) return width + ":" + height;
            System.Text.RegularExpressions.Match size = System.Text.RegularExpressions.Regex.Match(pixelSize ?? "", @"(\d+)\s*[x×]\s*(\d+)");
            // A size text without two numbers leaves the task's ratio.
            if (!size.Success) return taskRatio;
            width = int.Parse(size.Groups[1].Value);
            height = int.Parse(size.Groups[2].Value);
            int divisor = width, rest = height;
            // Euclid's algorithm for the greatest common divisor: 1920×1080 runs 1920,1080 →
            // 1080,840 → 840,240 → 240,120 → 120,0, so the divisor is 120 and the ratio 16:9;
            // 1328×1328 gives 1:1.
            while (rest != 0) { int next = divisor % rest; divisor = rest; rest = next; }
            return width / divisor + ":" + height / divisor;
        }
    }
}
