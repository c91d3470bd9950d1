using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Deletes a task's output folder only when it is empty, then deletes its parent too if
        /// that parent is named "tmp_output" (in any letter case) and is now empty. A null state or
        /// blank OutputDir does nothing. Example: an empty "D:\x\tmp_output\T1" is removed, and
        /// "D:\x\tmp_output" follows if T1 was its only entry. Any exception, such as a file
        /// appearing between the check and the delete or access being denied, is logged under
        /// "empty-task-temp" and not rethrown.
        /// </summary>
        private static void CleanupEmptyTaskTempDirectory(GenerationState state)
        {
            try
            {
                if (state == null || string.IsNullOrWhiteSpace(state.OutputDir))
                {
                    return;
                }
                // The path is made absolute first, so a relative OutputDir still yields a real
                // parent folder whose name can be compared below.
                string full = Path.GetFullPath(state.OutputDir);
                if (!Directory.Exists(full))
                {
                    return;
                }
                // Delete with recursive set to false is used only after the entry count is zero,
                // so no file is ever removed by this method.
                if (Directory.GetFileSystemEntries(full).Length == 0)
                {
                    Directory.Delete(full, false);
                }
                // The parent step runs even when the task folder was kept; a parent that still
                // holds that folder is not empty and stays.
                string parent = Path.GetDirectoryName(full);
                if (!string.IsNullOrWhiteSpace(parent)
                    && Directory.Exists(parent)
                    && string.Equals(Path.GetFileName(parent), "tmp_output", StringComparison.OrdinalIgnoreCase)
                    && Directory.GetFileSystemEntries(parent).Length == 0)
                {
                    Directory.Delete(parent, false);
                }
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("empty-task-temp", "TaskId=" + (state == null ? "" : state.TaskId) + " OutputDir=" + (state == null ? "" : state.OutputDir) + " 错误=" + ex.Message);
            }
        }

        /// <summary>
        /// Returns "" for a blank path rather than a lone separator. A path ending in either the
        /// primary or the alternate separator is returned unchanged. Otherwise the primary
        /// separator is added: "C:\out" becomes "C:\out\", while "C:/out/" stays as it is.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }
            return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                || path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? path
                    : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Reruns one row of a task, with a 1-based index matching PromptItem.Index as
        /// RestoreTaskSnapshot and AddSpecialPrompts number it. An unknown task id or an index
        /// outside 1..Prompts.Count returns without any change, so no sound flag, card state or
        /// save is touched.
        /// </summary>
        private void RetryOne(string taskId, int index, string appendPrompt)
        {
            if (!_tasks.ContainsKey(taskId))
            {
                return;
            }
            GenerationState state = _tasks[taskId];
            // A video task is submitted again, not rerun row by row: RetryFailed says so.
            if (state.IsVideo) { RetryFailed(taskId); return; }
            if (index < 1 || index > state.Prompts.Count)
            {
                return;
            }
            // The added text is written into the stored PromptItem, not into a copy. Later retries
            // and saved snapshots therefore keep it, and each retry with text appends another
            // "；用户补充要求：" segment.
            if (!string.IsNullOrWhiteSpace(appendPrompt))
            {
                PromptItem item = state.Prompts[index - 1];
                item.Prompt = item.Prompt + "；用户补充要求：" + appendPrompt.Trim();
            }
            // Clearing the flag lets the completion sound play again when this rerun finishes. The
            // card is set to waiting and state is saved before RunIndices starts, so the saved
            // snapshot already holds the edited prompt and the new row state.
            state.CompletionSoundPlayed = false;
            state.Card.SetWaiting(new[] { index });
            SaveOperationStateSafe();
            RunIndices(state, new List<int> { index });
        }

        /// <summary>
        /// Appends the white-background front and back prompts and one prompt per checked detail
        /// box, then renumbers the whole list. Gender and age come from the stash when it holds a
        /// non-blank value, and otherwise from the live gender and age controls. This lets a queued
        /// task keep the values it was captured with.
        /// </summary>
        private void AddSpecialPrompts(List<PromptItem> prompts, string clothingText, string extraText, List<string> clothingImages, ModelTaskStash stash)
        {
            string gender = stash != null && !string.IsNullOrWhiteSpace(stash.Gender) ? stash.Gender : Convert.ToString(_genderBox.SelectedItem);
            string age = stash != null && !string.IsNullOrWhiteSpace(stash.Age) ? stash.Age : _ageBox.Text;
            if (_whiteFrontBox != null && _whiteFrontBox.IsChecked == true)
            {
                // The front prompt gets its own copy of clothingImages, so later changes to that
                // list or to another prompt's list do not affect it.
                PromptItem item = PromptBuilder.BuildWhiteBackground("Front", gender, age, false);
                item.ImagePaths = new List<string>(clothingImages);
                prompts.Add(item);
            }
            if (_whiteBackBox != null && _whiteBackBox.IsChecked == true)
            {
                // The back prompt is told to reuse the front garment when there is no stash or the
                // stash has no back clothing picture. In the same cases its images come from the
                // front or from BuildBackClothingImages, which falls back to the front picture.
                bool reuseFrontForBack = stash == null || string.IsNullOrWhiteSpace(stash.ClothingBack);
                PromptItem item = PromptBuilder.BuildWhiteBackground("Back", gender, age, true, reuseFrontForBack);
                item.ImagePaths = stash != null ? stash.BackClothingImages() : BuildBackClothingImages();
                prompts.Add(item);
            }
            foreach (CheckBox box in _detailBoxes)
            {
                if (box.IsChecked == true)
                {
                    // The prompt for each checked detail box is built from the box's Content text,
                    // and each prompt gets its own copy of the clothing images.
                    PromptItem item = PromptBuilder.BuildDetail(Convert.ToString(box.Content));
                    item.ImagePaths = new List<string>(clothingImages);
                    prompts.Add(item);
                }
            }
            // Every prompt, including those already in the list, is renumbered 1..N by position.
            // Example: two existing prompts plus a front prompt and one detail prompt end up as 1,
            // 2, 3, 4. RetryOne depends on Index - 1 being the list position.
            for (int i = 0; i < prompts.Count; i++)
            {
                prompts[i].Index = i + 1;
            }
        }

        /// <summary>
        /// Copies the current slot paths into a stash so a queued task keeps the pictures it was
        /// started with. A null slot or a null path becomes "". The two image lists are computed
        /// last, once every path field and LowerBodyMode are already set on the stash.
        /// </summary>
        private ModelTaskStash CaptureModelTaskStash(string taskId, string extraText)
        {
            ModelTaskStash stash = new ModelTaskStash();
            stash.TaskId = taskId ?? "";
            stash.ModelFront = _modelFrontSlot == null ? "" : _modelFrontSlot.PathValue ?? "";
            stash.ModelSide = _modelSideSlot == null ? "" : _modelSideSlot.PathValue ?? "";
            stash.ClothingFront = _clothingFrontSlot == null ? "" : _clothingFrontSlot.PathValue ?? "";
            stash.ClothingBack = _clothingBackSlot == null ? "" : _clothingBackSlot.PathValue ?? "";
            stash.Detail = FirstModelDetailPath();
            stash.Scene = _sceneSlot == null ? "" : _sceneSlot.PathValue ?? "";
            stash.LowerBodyMode = IsLowerBodyRequest(extraText);
            stash.DefaultGenerationImages = stash.GenerationImages(false);
            stash.PoseImages = stash.BuildPoseImages();
            return stash;
        }

        /// <summary>
        /// With both values empty, ResolveModelOutfitText can only return user-typed text until
        /// RememberModelOutfitFromPlans stores a new description.
        /// </summary>
        private void ClearModelOutfitCache()
        {
            _modelOutfitCacheKey = "";
            _modelOutfitCacheText = "";
        }

        /// <summary>
        /// The key is built only from the front and back clothing paths. Replacing either picture
        /// changes the key, and if both slots are empty the key is "", which ResolveModelOutfitText
        /// treats as having no cache.
        /// </summary>
        private string CurrentModelOutfitCacheKey()
        {
            string front = _clothingFrontSlot == null ? "" : _clothingFrontSlot.PathValue ?? "";
            string back = _clothingBackSlot == null ? "" : _clothingBackSlot.PathValue ?? "";
            return front + "" + back;
        }

        /// <summary>
        /// User-typed text always wins and is trimmed. Otherwise the cached outfit text is reused
        /// only when the current clothing key is non-blank and equal to the key it was stored
        /// under. Example: after the front clothing picture is swapped, the keys differ and "" is
        /// returned.
        /// </summary>
        private string ResolveModelOutfitText(string userText)
        {
            if (!string.IsNullOrWhiteSpace(userText))
            {
                return userText.Trim();
            }
            string key = CurrentModelOutfitCacheKey();
            if (!string.IsNullOrWhiteSpace(key)
                && key == _modelOutfitCacheKey
                && !string.IsNullOrWhiteSpace(_modelOutfitCacheText))
            {
                return _modelOutfitCacheText.Trim();
            }
            return "";
        }

        /// <summary>
        /// Caches the first non-blank outfit_info among the plans under the stash's outfit key.
        /// Null plan entries are skipped, and later plans are ignored once one is found. Nothing is
        /// stored when the user typed the outfit text, the stash has no key, or there are no plans.
        /// This keeps a typed description from being cached as if it were planned.
        /// </summary>
        private void RememberModelOutfitFromPlans(List<PosePlan> plans, ModelTaskStash stash)
        {
            if (stash == null || stash.UserProvidedOutfitText || string.IsNullOrWhiteSpace(stash.OutfitCacheKey) || plans == null)
            {
                return;
            }
            for (int i = 0; i < plans.Count; i++)
            {
                string text = plans[i] == null ? "" : plans[i].outfit_info;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    _modelOutfitCacheKey = stash.OutfitCacheKey;
                    _modelOutfitCacheText = text.Trim();
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the labelled pictures for pose planning in a fixed order: model front, model
        /// side, clothing front, clothing back, first detail, scene. When the extra text asks for a
        /// lower-body garment, the two model pictures are left out.
        /// </summary>
        private List<PoseImageInput> BuildPosePlanImages(string extraText)
        {
            List<PoseImageInput> images = new List<PoseImageInput>();
            if (!IsLowerBodyRequest(extraText))
            {
                AddPoseImage(images, _modelFrontSlot.PathValue, "模特正面图");
                AddPoseImage(images, _modelSideSlot.PathValue, "模特侧面图");
            }
            AddPoseImage(images, _clothingFrontSlot.PathValue, "衣服正面图");
            AddPoseImage(images, _clothingBackSlot.PathValue, "衣服背面图");
            AddPoseImage(images, FirstModelDetailPath(), "细节图");
            AddPoseImage(images, _sceneSlot.PathValue, "场景图");
            return images;
        }

        /// <summary>
        /// A path is added only when it is non-blank and the file exists on disk. A picture deleted
        /// after selection is therefore dropped silently instead of failing the plan.
        /// </summary>
        private static void AddPoseImage(List<PoseImageInput> list, string path, string label)
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                list.Add(new PoseImageInput { Path = path, Label = label });
            }
        }

        /// <summary>
        /// Uses the same picture order and lower-body rule as BuildPosePlanImages, but it reads the
        /// extra text from the live input box. Paths are only checked for being non-blank, not for
        /// existing on disk.
        /// </summary>
        private List<string> BuildModelGenerationImages(bool isBack)
        {
            List<string> images = new List<string>();
            bool lowerBody = IsLowerBodyRequest(GetInputText(_extraText));
            if (!lowerBody)
            {
                AddIfPresent(images, _modelFrontSlot.PathValue);
                AddIfPresent(images, _modelSideSlot.PathValue);
            }
            AddIfPresent(images, _clothingFrontSlot.PathValue);
            AddIfPresent(images, _clothingBackSlot.PathValue);
            AddIfPresent(images, FirstModelDetailPath());
            AddIfPresent(images, _sceneSlot.PathValue);
            return images;
        }

        /// <summary>
        /// A null text counts as "". Any occurrence of "下装" marks the request as lower-body, so the
        /// model front and side pictures are left out of both picture lists.
        /// </summary>
        private static bool IsLowerBodyRequest(string extraText)
        {
            return (extraText ?? "").IndexOf("下装", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the back clothing picture when one is set and the front one in its place otherwise,
        /// then adds the first detail picture. With all of these blank, the list is empty.
        /// </summary>
        private List<string> BuildBackClothingImages()
        {
            List<string> images = new List<string>();
            if (!string.IsNullOrWhiteSpace(_clothingBackSlot.PathValue))
            {
                AddIfPresent(images, _clothingBackSlot.PathValue);
            }
            else
            {
                AddIfPresent(images, _clothingFrontSlot.PathValue);
            }
            AddIfPresent(images, FirstModelDetailPath());
            return images;
        }

        /// <summary>
        /// Does nothing until RestoreOperationState has finished, while a restore is running, or
        /// before the panels exist. This keeps the controls being filled during a restore from
        /// writing a half-loaded state over the saved file. The capture runs on the calling thread
        /// because it reads WPF controls. Only the file write is moved to the thread pool.
        /// </summary>
        private void SaveOperationStateSafe()
        {
            if (!_operationStateReady || _restoringOperationState || _modelFrontSlot == null || _modelDraftList == null || _modelTaskList == null)
            {
                return;
            }
            try
            {
                OperationState state = CaptureOperationState();
                // Each request takes a new serial. A background save whose serial is no longer the
                // latest returns without writing, so a burst of changes writes only the most
                // recent capture. The check and the write share one lock, so an older capture
                // cannot pass the check and then write over a newer one.
                int serial = Interlocked.Increment(ref _operationStateSaveSerial);
                Task.Run(delegate
                {
                    lock (_operationStateSaveLock)
                    {
                        if (Volatile.Read(ref _operationStateSaveSerial) != serial)
                        {
                            return;
                        }
                        // Reached only when no later save request has been made since this one was
                        // scheduled.
                        OperationStateStore.Save(state);
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Captures and writes synchronously inside the same lock the background saves use. Bumping
        /// the serial first makes every background save scheduled earlier skip its write. Because
        /// of this, an older capture can never land on disk after this one.
        /// </summary>
        private void SaveOperationStateImmediate()
        {
            if (!_operationStateReady || _restoringOperationState || _modelFrontSlot == null || _modelDraftList == null || _modelTaskList == null)
            {
                return;
            }
            try
            {
                lock (_operationStateSaveLock)
                {
                    Interlocked.Increment(ref _operationStateSaveSerial);
                    OperationStateStore.Save(CaptureOperationState());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the full persisted state: the five current editors, each saved draft list in
        /// on-screen order, and one snapshot per task. Panel children that are not the expected
        /// card type, or cards with no Draft, are skipped. A task with no card is left out
        /// entirely. Reading the panel children ties this method to the thread that owns the
        /// window.
        /// </summary>
        private OperationState CaptureOperationState()
        {
            OperationState state = new OperationState();
            state.Current = CaptureDraft();
            // The current model editor is always stored under the title "当前草稿", whatever
            // CaptureDraft set.
            state.Current.Title = "当前草稿";
            state.DetailCurrent = CaptureDetailDraft();
            state.MainImageCurrent = CaptureMainImageDraft();
            state.PhysicalImageCurrent = CapturePhysicalImageDraft();
            state.VideoCurrent = CaptureVideoDraft();
            // A null active page is stored as "Model". RestoreOperationState also opens the model
            // page for any unknown value.
            state.ActiveGenerator = _activeGenerator ?? "Model";
            state.DraftSerial = _draftSerial;
            state.Drafts = new List<DraftTask>();
            state.MainImageDrafts = new List<MainImageDraft>();
            state.PhysicalImageDrafts = new List<PhysicalImageDraft>();
            state.DetailDrafts = new List<DetailDraft>();
            state.VideoDrafts = new List<VideoDraft>();
            foreach (UIElement child in _modelDraftList.Children)
            {
                DraftCard card = child as DraftCard;
                if (card != null && card.Draft != null)
                {
                    state.Drafts.Add(card.Draft);
                }
            }
            foreach (UIElement child in _mainImageDraftList.Children)
            {
                MainImageDraftCard card = child as MainImageDraftCard;
                if (card != null && card.Draft != null)
                {
                    state.MainImageDrafts.Add(card.Draft);
                }
            }
            foreach (UIElement child in _physicalImageDraftList.Children)
            {
                PhysicalImageDraftCard card = child as PhysicalImageDraftCard;
                if (card != null && card.Draft != null)
                {
                    state.PhysicalImageDrafts.Add(card.Draft);
                }
            }
            foreach (UIElement child in _detailDraftList.Children)
            {
                DetailDraftCard card = child as DetailDraftCard;
                if (card != null && card.Draft != null)
                {
                    state.DetailDrafts.Add(card.Draft);
                }
            }
            foreach (UIElement child in _videoDraftList.Children)
            {
                VideoDraftCard card = child as VideoDraftCard;
                if (card != null && card.Draft != null)
                {
                    state.VideoDrafts.Add(card.Draft);
                }
            }
            state.Tasks = new List<TaskSnapshot>();
            foreach (KeyValuePair<string, GenerationState> pair in _tasks)
            {
                GenerationState task = pair.Value;
                if (task == null || task.Card == null)
                {
                    continue;
                }
                // The API key is not part of the snapshot. RestoreTaskSnapshot sets it to "" on
                // the rebuilt task state.
                TaskSnapshot snapshot = new TaskSnapshot();
                snapshot.TaskId = task.TaskId;
                snapshot.Folder = task.Folder;
                snapshot.OutputDir = task.OutputDir;
                snapshot.ApiName = task.ApiName;
                snapshot.Sku = task.Sku;
                snapshot.Ratio = task.Ratio;
                snapshot.ImagePaths = task.ImagePaths;
                snapshot.Prompts = task.Prompts;
                snapshot.HasPromptPlan = task.HasPromptPlan;
                snapshot.IsDetail = task.IsDetail;
                snapshot.IsMainImage = task.IsMainImage;
                snapshot.IsPhysicalImage = task.IsPhysicalImage;
                snapshot.IsVideo = task.IsVideo;
                snapshot.AllowForcedGptModelImage = task.AllowForcedGptModelImage;
                // Row statuses come from the card's own snapshot, so the saved rows match what the
                // card shows at capture time.
                snapshot.Rows = task.Card.SnapshotRows();
                state.Tasks.Add(snapshot);
            }
            return state;
        }

        /// <summary>
        /// Loads the saved state, refills the five current editors and the draft lists, rebuilds
        /// every task card, then opens the saved page. The finally block always clears the
        /// restoring flag and enables saving, even when nothing was saved or loading throws.
        /// Exceptions are not caught here and reach the caller.
        /// </summary>
        private void RestoreOperationState()
        {
            _restoringOperationState = true;
            try
            {
                OperationState state = OperationStateStore.Load();
                if (state == null)
                {
                    return;
                }
                if (state.Current != null)
                {
                    RestoreDraft(state.Current);
                }
                if (state.DetailCurrent != null)
                {
                    RestoreDetailDraft(state.DetailCurrent);
                }
                if (state.MainImageCurrent != null)
                {
                    RestoreMainImageDraft(state.MainImageCurrent);
                }
                if (state.PhysicalImageCurrent != null)
                {
                    RestorePhysicalImageDraft(state.PhysicalImageCurrent);
                }
                if (state.VideoCurrent != null)
                {
                    RestoreVideoDraft(state.VideoCurrent);
                }
                // Each list is cleared before it is refilled, so cards already on screen are not
                // duplicated. A missing list in the saved state leaves that panel empty.
                _modelDraftList.Children.Clear();
                _mainImageDraftList.Children.Clear();
                _physicalImageDraftList.Children.Clear();
                _detailDraftList.Children.Clear();
                _videoDraftList.Children.Clear();
                if (state.Drafts != null)
                {
                    foreach (DraftTask draft in state.Drafts)
                    {
                        // The removal holder is created first because the card's constructor needs
                        // its RemoveCard callback. The card is then stored back into the holder so
                        // the callback knows which card to take out of which list. The same
                        // pattern repeats for the four other draft kinds below.
                        var removal = new DraftCardRemoval { list = _modelDraftList, owner = this };
                        var card = removal.card = new DraftCard(draft, RestoreDraftFromCard, removal.RemoveCard);
                        _modelDraftList.Children.Add(card);
                    }
                }
                if (state.MainImageDrafts != null)
                {
                    foreach (MainImageDraft draft in state.MainImageDrafts)
                    {
                        var removal = new MainImageDraftCardRemoval { list = _mainImageDraftList, owner = this };
                        var card = removal.card = new MainImageDraftCard(draft, RestoreMainImageDraftFromCard, removal.RemoveCard);
                        _mainImageDraftList.Children.Add(card);
                    }
                }
                if (state.PhysicalImageDrafts != null)
                {
                    foreach (PhysicalImageDraft draft in state.PhysicalImageDrafts)
                    {
                        var removal = new PhysicalImageDraftCardRemoval { list = _physicalImageDraftList, owner = this };
                        var card = removal.card = new PhysicalImageDraftCard(draft, RestorePhysicalImageDraftFromCard, removal.RemoveCard);
                        _physicalImageDraftList.Children.Add(card);
                    }
                }
                if (state.DetailDrafts != null)
                {
                    foreach (DetailDraft draft in state.DetailDrafts)
                    {
                        var removal = new DetailDraftCardRemoval { list = _detailDraftList, owner = this };
                        var card = removal.card = new DetailDraftCard(draft, RestoreDetailDraftFromCard, removal.RemoveCard);
                        _detailDraftList.Children.Add(card);
                    }
                }
                if (state.VideoDrafts != null)
                {
                    foreach (VideoDraft draft in state.VideoDrafts)
                    {
                        var removal = new VideoDraftCardRemoval { list = _videoDraftList, owner = this };
                        var card = removal.card = new VideoDraftCard(draft, RestoreVideoDraftFromCard, removal.RemoveCard);
                        _videoDraftList.Children.Add(card);
                    }
                }
                // All tasks and task panels are emptied before the snapshots are replayed. If a
                // TaskId repeats, a second card is added to the panel and the later snapshot
                // replaces the earlier entry in _tasks.
                _tasks.Clear();
                _modelTaskList.Children.Clear();
                _mainImageTaskList.Children.Clear();
                _physicalImageTaskList.Children.Clear();
                _detailTaskList.Children.Clear();
                _videoTaskList.Children.Clear();
                if (state.Tasks != null)
                {
                    foreach (TaskSnapshot snapshot in state.Tasks)
                    {
                        RestoreTaskSnapshot(snapshot);
                    }
                }
                // A stored serial of zero or less leaves the current counter unchanged.
                if (state.DraftSerial > 0)
                {
                    _draftSerial = state.DraftSerial;
                }
                if (state.ActiveGenerator == "Video")
                {
                    ShowVideoGenerator();
                }
                else if (state.ActiveGenerator == "Detail")
                {
                    ShowDetailGenerator();
                }
                else if (state.ActiveGenerator == "PhysicalImage")
                {
                    ShowPhysicalImageGenerator();
                }
                else if (state.ActiveGenerator == "MainImage")
                {
                    ShowMainImageGenerator();
                }
                else
                {
                    ShowModelGenerator();
                }
            }
            finally
            {
                _restoringOperationState = false;
                _operationStateReady = true;
            }
        }

        /// <summary>
        /// Rebuilds one task card and its GenerationState from a snapshot. A snapshot with no
        /// TaskId, or with neither prompts nor rows, is dropped without a card. Prompts are
        /// renumbered 1..N by position, and a null entry still takes up its number. The row count
        /// is the larger of the two counts. Example: 3 prompts and 5 saved rows give a 5-row card.
        /// </summary>
        private void RestoreTaskSnapshot(TaskSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.TaskId))
            {
                return;
            }
            List<PromptItem> prompts = snapshot.Prompts ?? new List<PromptItem>();
            for (int i = 0; i < prompts.Count; i++)
            {
                if (prompts[i] != null)
                {
                    prompts[i].Index = i + 1;
                }
            }
            int rowCount = Math.Max(prompts.Count, snapshot.Rows == null ? 0 : snapshot.Rows.Count);
            if (rowCount <= 0)
            {
                return;
            }
            var card = new TaskProgressCard(snapshot.TaskId, snapshot.ApiName, rowCount, snapshot.Folder, RetryFailed, RetryOne);
            // A task kind is set by its stored flag or by the TaskId prefix, so an older snapshot
            // saved without the flag is still placed correctly. && binds tighter than ||. Example:
            // TaskId "主图-01" with IsMainImage false still yields isMainImage true.
            bool isDetail = snapshot.IsDetail || !string.IsNullOrWhiteSpace(snapshot.TaskId) && snapshot.TaskId.StartsWith("细节图", StringComparison.OrdinalIgnoreCase);
            bool isMainImage = snapshot.IsMainImage || !string.IsNullOrWhiteSpace(snapshot.TaskId) && snapshot.TaskId.StartsWith("主图", StringComparison.OrdinalIgnoreCase);
            bool isPhysicalImage = snapshot.IsPhysicalImage || !string.IsNullOrWhiteSpace(snapshot.TaskId) && snapshot.TaskId.StartsWith("白底图", StringComparison.OrdinalIgnoreCase);
            bool isVideo = snapshot.IsVideo || !string.IsNullOrWhiteSpace(snapshot.TaskId) && snapshot.TaskId.StartsWith("视频", StringComparison.OrdinalIgnoreCase);
            // Rows are normalized in place before the card reads them, so the card shows the
            // corrected statuses and retry buttons apply to interrupted rows.
            NormalizeInterruptedRows(snapshot.Rows, isVideo);
            card.RestoreRows(snapshot.Rows);
            // When several flags are true, the panel is chosen in this order: video, then detail,
            // then flat-lay image, then main image, with the model panel as the default.
            StackPanel target = isVideo ? _videoTaskList : isDetail ? _detailTaskList : isPhysicalImage ? _physicalImageTaskList : isMainImage ? _mainImageTaskList : _modelTaskList;
            if (target != null)
            {
                target.Children.Add(card);
            }
            // A blank OutputDir falls back to "tmp_output" under the task folder; if Folder is
            // also null, this is a relative "tmp_output". HasPromptPlan is also inferred when the
            // first prompt came from the named planning agent. Forced GPT model images are allowed
            // for every plain model task.
            _tasks[snapshot.TaskId] = new GenerationState
            {
                TaskId = snapshot.TaskId,
                Folder = snapshot.Folder,
                OutputDir = string.IsNullOrWhiteSpace(snapshot.OutputDir) ? Path.Combine(snapshot.Folder ?? "", "tmp_output") : snapshot.OutputDir,
                ApiName = snapshot.ApiName,
                Sku = snapshot.Sku,
                ApiKey = "",
                Ratio = snapshot.Ratio,
                ImagePaths = snapshot.ImagePaths ?? new List<string>(),
                Prompts = prompts,
                Card = card,
                HasPromptPlan = snapshot.HasPromptPlan || prompts.Count > 0 && prompts[0] != null && prompts[0].ApiName == "本任务出图提示词规划Agent",
                IsDetail = isDetail,
                IsMainImage = isMainImage,
                IsPhysicalImage = isPhysicalImage,
                IsVideo = isVideo,
                AllowForcedGptModelImage = snapshot.AllowForcedGptModelImage || (!isDetail && !isMainImage && !isPhysicalImage && !isVideo)
            };
        }

        /// <summary>
        /// Fixes the statuses of rows that were still in progress when the app stopped. It changes
        /// the snapshot rows themselves and does not rebuild the list. Null rows are skipped, and
        /// only the listed in-progress statuses are changed.
        /// </summary>
        private static void NormalizeInterruptedRows(List<SubTaskSnapshot> rows, bool isVideo)
        {
            if (rows == null)
            {
                return;
            }
            foreach (SubTaskSnapshot row in rows)
            {
                if (row == null)
                {
                    continue;
                }
                // Video row 3 already waiting for its result keeps that status, so it goes on
                // waiting instead of being marked failed.
                if (isVideo && row.Index == 3 && row.Status == "等待返回视频")
                {
                    continue;
                }
                // Row 3 still "生成中" (or the card's running text "生成中...") at restart is treated as
                // already submitted. It becomes a waiting row with its path cleared.
                if (isVideo && row.Index == 3 && (row.Status == "生成中" || row.Status == "生成中..."))
                {
                    row.Status = "等待返回视频";
                    row.Error = "软件重启后沿用已提交的视频任务并继续等待结果，不会重复提交。";
                    row.Path = "";
                    continue;
                }
                // A push that was cut off is marked failed, and its message tells the user that
                // retrying resends only the push request.
                if (isVideo && row.Index == 3 && row.Status == "正在推送视频")
                {
                    row.Status = "生成失败";
                    row.Error = "软件重启后中断了视频推送。若已提交任务，请使用视频任务重试只重发推送请求，不会重复生成视频。";
                    row.Path = "";
                    continue;
                }
                // Any other row left in progress at restart fails with an empty path so the retry
                // buttons apply: "生成失败" is the failure text the card counts and retries. Finished
                // and failed rows are left as they are.
                if (row.Status == "生成中" || row.Status == "生成中..." || row.Status == "等待返回视频")
                {
                    row.Status = "生成失败";
                    row.Error = "软件重启或弹窗关闭后中断，可点击重试再次生成。";
                    row.Path = "";
                }
            }
        }

        /// <summary>
        /// Joins the Content text of each checked detail box with "|", in the order of
        /// _detailBoxes. With nothing checked, the result is "". RestoreDetailOptions reads this
        /// format back.
        /// </summary>
        private string SelectedDetailOptions()
        {
            List<string> items = new List<string>();
            foreach (CheckBox box in _detailBoxes)
            {
                if (box.IsChecked == true)
                {
                    items.Add(Convert.ToString(box.Content));
                }
            }
            return string.Join("|", items.ToArray());
        }

        /// <summary>
        /// Splits on "|" and drops empty parts, so a null or empty value unchecks every box. Each
        /// box is set explicitly, so boxes not named in the text become unchecked.
        /// </summary>
        private void RestoreDetailOptions(string options)
        {
            HashSet<string> selected = new HashSet<string>((options ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (CheckBox box in _detailBoxes)
            {
                box.IsChecked = selected.Contains(Convert.ToString(box.Content));
            }
        }

        /// <summary>
        /// Only blankness is checked, not whether the file exists.
        /// </summary>
        private static void AddIfPresent(List<string> paths, string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                paths.Add(path);
            }
        }

        /// <summary>
        /// Returns the product folder for a SKU and makes sure its standard subfolders exist. A
        /// blank save folder falls back to "tmp_output" under the config folder. A SKU that is
        /// blank after cleaning becomes "未填写SKU". Example: save folder "D:\out" and SKU " A/B "
        /// give "D:\out\A_B".
        /// </summary>
        private static string ProductRoot(string saveDir, string sku)
        {
            string root = string.IsNullOrWhiteSpace(saveDir) ? Path.Combine(ConfigStore.ConfigDir, "tmp_output") : saveDir;
            string folder = SanitizeFolderName(sku);
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = "未填写SKU";
            }
            string productRoot = Path.Combine(root, folder);
            EnsureProductFolders(productRoot);
            return productRoot;
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for folders that already exist, so this is
        /// repeated on every archive call without harm. The main-image folder also gets the
        /// "2K_1_1", "3_4" and "原图" subfolders.
        /// </summary>
        private static void EnsureProductFolders(string root)
        {
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(ProductSubfolder(root, "模特图"));
            Directory.CreateDirectory(ProductSubfolder(root, "平铺图"));
            Directory.CreateDirectory(ProductSubfolder(root, "细节图"));
            Directory.CreateDirectory(ProductSubfolder(root, "视频"));
            Directory.CreateDirectory(ProductSubfolder(root, "主图"));
            Directory.CreateDirectory(ProductSubfolder(root, "白底图"));
            Directory.CreateDirectory(Path.Combine(ProductSubfolder(root, "主图"), "2K_1_1"));
            Directory.CreateDirectory(Path.Combine(ProductSubfolder(root, "主图"), "3_4"));
            Directory.CreateDirectory(Path.Combine(ProductSubfolder(root, "主图"), "原图"));
        }

        private static string ProductSubfolder(string root, string name)
        {
            return Path.Combine(root, name);
        }

        /// <summary>
        /// Trims the value, turns each character the platform forbids in file names into '_', turns
        /// both slash kinds into '_', and trims again. Example: " A:B " becomes "A_B". A null value
        /// gives "".
        /// </summary>
        private static string SanitizeFolderName(string value)
        {
            string name = (value ?? "").Trim();
            foreach (char ch in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(ch, '_');
            }
            name = name.Replace("/", "_").Replace("\\", "_");
            return name.Trim();
        }

        /// <summary>
        /// Copies or converts one generated picture into the SKU's product folder and returns the
        /// final path. The checks for a missing state or source file throw before the try, so they
        /// are not logged or wrapped. Flat-lay image tasks use the item's own SKU when it has one.
        /// Any failure inside the try is logged twice and rethrown with the "产出图片归档失败：" prefix and
        /// the original as inner exception.
        /// </summary>
        private string ArchiveGeneratedImage(GenerationState state, PromptItem item, string sourcePath, int index, string ratio)
        {
            if (state == null)
            {
                throw new Exception("缺少任务状态，无法归档图片");
            }
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new FileNotFoundException("生成图片不存在", sourcePath);
            }
            string sku = state.IsPhysicalImage && item != null && !string.IsNullOrWhiteSpace(item.Sku) ? item.Sku : state.Sku;
            string root = ProductRoot(_config == null ? "" : _config.SaveDir, sku);
            try
            {
                // The lock is held while a target name is chosen and the file is written, so two
                // rows finishing at the same time do not pick file names concurrently.
                lock (OutputArchiveLock)
                {
                    // White-background clothing prompts are checked first, so they go to the
                    // main-image folder whatever kind the task is.
                    if (IsWhiteBackgroundClothingPrompt(item))
                    {
                        string whiteDir = ProductSubfolder(root, "主图");
                        Directory.CreateDirectory(whiteDir);
                        // A title containing "背面图", or the model page's "Back", saves as the back
                        // image. Any other title, including a blank one, saves as the front image.
                        string prefix = (item.Title ?? "").IndexOf("背面图", StringComparison.OrdinalIgnoreCase) >= 0 || item.Title == "Back" ? "背面图" : "正面图";
                        // The file name is fixed, so a later picture for the same side and SKU is
                        // aimed at the same path.
                        string whitePath = Path.Combine(whiteDir, prefix + ".jpg");
                        SaveWhiteJpeg800(sourcePath, whitePath);
                        ValidateFinalGeneratedImage(whitePath, state.TaskId, index, "白底图JPG最终保存");
                        return whitePath;
                    }
                    if (state.IsMainImage)
                    {
                        string mainRatioDir = MainImageRatioFolder(root, ratio);
                        Directory.CreateDirectory(mainRatioDir);
                        string mainPath = NextSequentialPath(mainRatioDir, ".jpg");
                        SaveMainImageJpegExactRatio(sourcePath, mainPath, ratio);
                        ValidateFinalGeneratedImage(mainPath, state.TaskId, index, "主图JPG最终保存");
                        return mainPath;
                    }
                    if (state.IsPhysicalImage)
                    {
                        string physicalDir = ProductSubfolder(root, "白底图");
                        Directory.CreateDirectory(physicalDir);
                        // A flat-lay image keeps its own format: its source extension is
                        // normalized, and the file is copied with overwrite allowed onto the next
                        // free sequential name.
                        string extension = NormalizeImageExtension(Path.GetExtension(sourcePath));
                        string physicalPath = NextSequentialImagePath(physicalDir, extension);
                        File.Copy(sourcePath, physicalPath, true);
                        ValidateFinalGeneratedImage(physicalPath, state.TaskId, index, "平铺图最终保存");
                        return physicalPath;
                    }
                    if (state.IsDetail)
                    {
                        string detailDir = ProductSubfolder(root, "细节图");
                        Directory.CreateDirectory(detailDir);
                        string detailName = DetailBoardFileName(item, index);
                        string savedDetail = SaveDetailJpegAndSplitIfNeeded(sourcePath, detailDir, detailName);
                        ValidateFinalGeneratedImage(savedDetail, state.TaskId, index, "细节图JPG最终保存");
                        return savedDetail;
                    }
                    // All other pictures are saved as PNG, to the flat-lay folder for flat prompts
                    // and to the model folder otherwise.
                    string outputDir = IsFlatPrompt(item) ? ProductSubfolder(root, "平铺图") : ProductSubfolder(root, "模特图");
                    Directory.CreateDirectory(outputDir);
                    if (IsFlatPrompt(item))
                    {
                        string flatPath = NextSequentialImagePath(outputDir, ".png");
                        SavePngCopy(sourcePath, flatPath);
                        ValidateFinalGeneratedImage(flatPath, state.TaskId, index, "平铺图最终保存");
                        return flatPath;
                    }
                    string modelPath = NextSequentialImagePath(outputDir, ".png");
                    SavePngCopy(sourcePath, modelPath);
                    ValidateFinalGeneratedImage(modelPath, state.TaskId, index, "模特出图最终保存");
                    return modelPath;
                }
            }
            catch (Exception ex)
            {
                ApiDebugLogger.LogImageRuntimeResource(
                    "image-archive-failed",
                    "任务=" + state.TaskId + " 单图=" + index
                    + " 来源图=" + sourcePath
                    + " 错误=" + ex);
                ApiDebugLogger.Log("image-archive-failed", "TaskId=" + state.TaskId + " 单图=" + index + " 来源图=" + sourcePath + " 错误=" + ex);
                throw new Exception("产出图片归档失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the shared image check with a fixed failure title. The stage text says which save
        /// path produced the file. Inside ArchiveGeneratedImage, a failure here is logged and
        /// rethrown like any other archive error.
        /// </summary>
        private static void ValidateFinalGeneratedImage(string path, string taskId, int index, string stage)
        {
            ValidateImageFile(path, "产出图片验证失败", taskId, index, stage);
        }
    }
}
