/*
 * Restores saved drafts into the detail and video pages, checks inputs before generation, and
 * starts generation tasks. The main-image, physical-image and detail paths share one sequence:
 * validate, capture a draft, create a timestamped output folder under the product root, build
 * prompts, add a TaskProgressCard, register a GenerationState in _tasks, save operation state,
 * then run prompt indices from 1 upward. Video work moves through stages (script, grid, shot
 * edits, submission), with the long steps on background tasks and control updates passed back
 * through the Dispatcher. Fields such as _videoScriptJson, _videoGridPath and _videoShotPaths
 * carry video state between stages and drafts, and _videoShotPaths is resized to match
 * _videoPreviewSlots before it is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;

namespace AIModelStudioWpf {
    internal sealed partial class MainWindow : Window {
        private void RestoreDetailDraft(DetailDraft draft) {
            // Nothing is restored when the draft is null or when _detailModelSlots is empty, so no
            // field is written before the model slots exist.
            if (draft == null || _detailModelSlots.Count == 0) return;
            RestoreDetailSlotPaths(_detailModelSlots, draft.ModelImages);
            SetSlotPath(_detailClothingFrontSlot, draft.ClothingFront);
            SetSlotPath(_detailClothingBackSlot, draft.ClothingBack);
            RestoreDetailSlotPaths(_detailClothingDetailSlots, draft.ClothingDetails);
            // A null draft field writes the T("") value instead of null into the text box.
            _detailStyleNameBox.Text = draft.StyleName ?? T("");
            _detailSkuBox.Text = draft.Sku ?? T("");
            RestoreDetailColors(draft.Color);
            _detailFabricBox.Text = draft.Fabric ?? T("");
            SetInputText(_detailHighlightsBox, draft.Highlights);
            // The flag is set before the size text is written, and it is true only when the saved
            // size info has non-whitespace content.
            _detailSizeRangeTyped = !string.IsNullOrWhiteSpace(draft.SizeInfo);
            SetInputText(_detailSizeRangeBox, draft.SizeInfo);
            RestoreDetailSizeTable(draft.SizeDetail);
            SetInputText(_detailRequirementText, draft.Requirement);
            // Boards are restored last, from their enabled flags and reference tags together.
            RestoreDetailBoards(draft.BoardEnabled, draft.BoardRefs);
        }

        /// <summary>
        /// Builds a snapshot of the video page. Each control is null-checked and replaced by T("")
        /// when absent, so capturing before the controls exist does not throw. Title and Mode are
        /// fixed T("") values rather than read from a control. ShotPaths comes from
        /// CurrentVideoShotPaths, which first resizes _videoShotPaths to the number of preview
        /// slots.
        /// </summary>
        private VideoDraft CaptureVideoDraft() {
            return new VideoDraft {
                Title = T(""),
                Sku = _videoSkuBox == null ? T("") : _videoSkuBox.Text,
                MaterialImages = DetailSlotPaths(_videoSlots),
                Requirement = GetInputText(_videoRequirementText),
                Ratio = _videoRatioBox == null ? T("") : Convert.ToString(_videoRatioBox.SelectedItem),
                Resolution = _videoResolutionBox == null ? T("") : Convert.ToString(_videoResolutionBox.SelectedItem),
                Mode = T(""),
                ScriptText = GetInputText(_videoScriptText),
                ScriptImprove = GetInputText(_videoScriptImproveText),
                GridImprove = GetInputText(_videoGridImproveText),
                GridPrompt = _videoGridPrompt ?? T(""),
                ScriptJson = _videoScriptJson ?? T(""),
                GridPath = _videoGridPath ?? T(""),
                ScriptVersionId = _videoScriptVersionId ?? T(""),
                GridScriptVersionId = _videoGridScriptVersionId ?? T(""),
                ShotPaths = CurrentVideoShotPaths(),
                StatusText = _videoStatusText == null ? T("") : _videoStatusText.Text
            };
        }

        /// <summary>
        /// Writes a VideoDraft back into the video page. The order matters: shot paths are restored
        /// before the grid check, because HasAnyVideoShotPath reads them to decide which previews
        /// to keep.
        /// </summary>
        private void RestoreVideoDraft(VideoDraft draft) {
            if (draft == null) return;
            if (_videoSkuBox != null) _videoSkuBox.Text = draft.Sku ?? T("");
            RestoreDetailSlotPaths(_videoSlots, draft.MaterialImages);
            SetInputText(_videoRequirementText, draft.Requirement);
            // A blank saved ratio selects the value from vg.abn.bB(), and a blank resolution
            // selects the one from vg.abn.CY().
            SelectCombo(_videoRatioBox, string.IsNullOrWhiteSpace(draft.Ratio) ? vg.abn.bB() : draft.Ratio);
            SelectCombo(_videoResolutionBox, string.IsNullOrWhiteSpace(draft.Resolution) ? vg.abn.CY() : draft.Resolution);
            SetInputText(_videoScriptText, draft.ScriptText);
            SetInputText(_videoScriptImproveText, draft.ScriptImprove);
            SetInputText(_videoGridImproveText, draft.GridImprove);
            // The backing fields take T("") for null draft values, so later code sees non-null
            // strings.
            _videoGridPrompt = draft.GridPrompt ?? T("");
            _videoScriptJson = draft.ScriptJson ?? T("");
            _videoGridPath = draft.GridPath ?? T("");
            _videoScriptVersionId = draft.ScriptVersionId ?? T("");
            _videoGridScriptVersionId = draft.GridScriptVersionId ?? T("");
            RestoreVideoShotPaths(draft.ShotPaths);
            // A grid file that still exists on disk goes back into the grid slot. It also fills
            // the shot previews, but only when no restored shot file exists, so restored shots are
            // never overwritten by the grid.
            if (!string.IsNullOrWhiteSpace(_videoGridPath) && File.Exists(_videoGridPath)) {
                if (_videoGridSlot != null) _videoGridSlot.SetPath(_videoGridPath);
                if (!HasAnyVideoShotPath()) UpdateVideoPreviewSlots(_videoGridPath);
            } else {
                // A missing grid file clears the grid slot. The shot previews are cleared only if
                // none of the restored shot files exist.
                if (_videoGridSlot != null) _videoGridSlot.ClearPath();
                if (!HasAnyVideoShotPath()) ClearVideoShotPreviews();
            }
            // The script state becomes vg.abn.aA() only when both the script text and the script
            // JSON are blank, and vg.abn.FT() otherwise. In the FT state SetVideoScriptState
            // enables the editor button.
            SetVideoScriptState(string.IsNullOrWhiteSpace(draft.ScriptText) && string.IsNullOrWhiteSpace(draft.ScriptJson) ? vg.abn.aA() : vg.abn.FT());
            // A blank saved status leaves the current status text unchanged.
            if (_videoStatusText != null && !string.IsNullOrWhiteSpace(draft.StatusText)) _videoStatusText.Text = draft.StatusText;
        }

        /// <summary>
        /// Refreshes the reference options first, so the board button tags are current before they
        /// are checked. The checks run in this order, and the first failure shows a message box and
        /// returns false: auth token, at least two model images, style name, SKU, at least one
        /// selected board, and a reference tag on each checked board.
        /// </summary>
        private bool ValidateDetailGenerationInputs() {
            RefreshDetailReferenceOptions();
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return false; }
            if (CountPresent(_detailModelSlots) < 2) { MessageBox.Show(T("2"), T("")); return false; }
            if (string.IsNullOrWhiteSpace(_detailStyleNameBox.Text)) { MessageBox.Show(T(""), T("")); return false; }
            if (string.IsNullOrWhiteSpace(_detailSkuBox == null ? T("") : _detailSkuBox.Text)) { MessageBox.Show(T("SKU"), T("SKU")); return false; }
            if (SelectedDetailBoards().Count == 0) { MessageBox.Show(T("1"), T("")); return false; }
            // Check i pairs with reference button i. A checked board with no matching button
            // counts as missing its reference.
            for (int i = 0; i < _detailBoardChecks.Count; i++) {
                if (_detailBoardChecks[i].IsChecked == true) {
                    string tag = i < _detailBoardReferenceButtons.Count ? Convert.ToString(_detailBoardReferenceButtons[i].Tag) : T("");
                    if (string.IsNullOrWhiteSpace(tag)) {
                        // DisplayName takes the one-based board number, so check 0 is reported as
                        // board 1.
                        MessageBox.Show(T("") + ProductDetailPromptBuilder.DisplayName(i + 1) + T(""), T(""));
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The checks run in this order: auth token, SKU, at least one main image, at least one
        /// row, and then each row in turn. The first failure shows a message and returns false.
        /// </summary>
        private bool ValidateMainImageGenerationInputs() {
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return false; }
            if (string.IsNullOrWhiteSpace(_mainImageSkuBox == null ? T("") : _mainImageSkuBox.Text)) { MessageBox.Show(T("SKU"), T("SKU")); return false; }
            if (CountPresent(_mainImageSlots) == 0) { MessageBox.Show(T("1"), T("")); return false; }
            // The rows are synced before any row is inspected, because the checks below read their
            // ReferenceTag and RatioTag.
            SyncMainImageRowTags();
            if (_mainImageRows.Count == 0) { MessageBox.Show(T("1"), T("")); return false; }
            for (int i = 0; i < _mainImageRows.Count; i++) {
                MainImageRowUi row = _mainImageRows[i];
                string rowLabel = T("") + (i + 1);
                // A null row fails here, just as a row with a blank reference tag does. rowLabel
                // carries the one-based row number.
                if (row == null || string.IsNullOrWhiteSpace(row.ReferenceTag)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
                // Empty entries are dropped, so "a;b;;c" counts as three references and passes,
                // while "a;b;c;d" counts as four and is rejected.
                string[] refs = row.ReferenceTag.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (refs.Length > 3) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
                if (string.IsNullOrWhiteSpace(row.RatioTag)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
            }
            return true;
        }

        /// <summary>
        /// Syncs the physical rows first, then requires at least one row.
        /// </summary>
        private bool ValidatePhysicalImageGenerationInputs() {
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return false; }
            SyncPhysicalImageRows();
            if (_physicalImageRows.Count == 0) { MessageBox.Show(T("1"), T("")); return false; }
            for (int i = 0; i < _physicalImageRows.Count; i++) {
                PhysicalImageRowUi row = _physicalImageRows[i];
                string rowLabel = T("") + (i + 1);
                // Null rows are skipped rather than rejected.
                if (row == null) continue;
                // Each row needs a model image and a clothing image that both exist on disk, and
                // SamePath must not treat the two paths as the same file.
                if (string.IsNullOrWhiteSpace(row.ModelImage) || !File.Exists(row.ModelImage)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
                if (string.IsNullOrWhiteSpace(row.ClothingImage) || !File.Exists(row.ClothingImage)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
                if (SamePath(row.ModelImage, row.ClothingImage)) { MessageBox.Show(T("") + rowLabel + T("not the same image"), T("")); return false; }
                // After the images, each row also needs a ratio, SKU, spec and color, checked in
                // that order.
                if (string.IsNullOrWhiteSpace(row.RatioTag)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
                if (string.IsNullOrWhiteSpace(row.Sku)) { MessageBox.Show(T("") + rowLabel + T("SKU"), T("SKU")); return false; }
                if (string.IsNullOrWhiteSpace(row.Spec)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
                if (string.IsNullOrWhiteSpace(row.Color)) { MessageBox.Show(T("") + rowLabel + T(""), T("")); return false; }
            }
            return true;
        }

        /// <summary>
        /// Starts a main-image generation task once the inputs pass
        /// ValidateMainImageGenerationInputs.
        /// </summary>
        private void StartMainImageGeneration() {
            if (!ValidateMainImageGenerationInputs()) return;
            AppConfig config = CurrentConfig();
            MainImageDraft draft = CaptureMainImageDraft();
            string taskId = NewTaskId(T(""));
            // The product folder is derived from the save directory and the draft's SKU.
            string productFolder = ProductRoot(config.SaveDir, draft.Sku);
            // The folder name joins a seconds-resolution timestamp, "_" and the first 7 characters
            // of a GUID in "N" format (32 hex digits, no hyphens). Two starts in the same second
            // therefore still get different folder names in practice.
            string outputDir = Path.Combine(productFolder, T(""), T("") + DateTime.Now.ToString(T("yyyyMMdd_HHmmss")) + T("_") + Guid.NewGuid().ToString(T("N")).Substring(0, 7));
            // The output folder is created before the prompts are built, so it remains on disk
            // even when the empty-prompt check below returns.
            Directory.CreateDirectory(outputDir);
            List<PromptItem> prompts = MainImagePromptBuilder.Build(draft, BuildMainImageAllImages());
            if (prompts.Count == 0) {
                MessageBox.Show(T(""), T(""));
                return;
            }
            // The card gets one row per prompt and takes RetryFailed and RetryOne as its retry
            // callbacks.
            TaskProgressCard card = new TaskProgressCard(taskId, T(""), prompts.Count, productFolder, RetryFailed, RetryOne);
            for (int i = 0; i < prompts.Count; i++) {
                // Card rows are one-based. A blank prompt title falls back to T("") followed by
                // the row number.
                card.SetRowTitle(i + 1, string.IsNullOrWhiteSpace(prompts[i].Title) ? T("") + (i + 1).ToString(T("")) : prompts[i].Title);
            }
            if (_mainImageTaskList != null) _mainImageTaskList.Children.Add(card);
            // The IsMainImage flag marks this task's kind. ImagePaths is a fresh list from
            // BuildMainImageAllImages, separate from the one passed to the prompt builder.
            GenerationState state = new GenerationState {
                TaskId = taskId,
                Folder = productFolder,
                OutputDir = outputDir,
                ApiName = T(""),
                Sku = draft.Sku,
                ApiKey = T(""),
                Ratio = T(""),
                ImagePaths = BuildMainImageAllImages(),
                Prompts = prompts,
                Card = card,
                HasPromptPlan = false,
                IsDetail = false,
                IsMainImage = true
            };
            // The state is stored under taskId, replacing any entry with the same id. Operation
            // state is saved before any prompt runs.
            _tasks[taskId] = state;
            SaveOperationStateSafe();
            List<int> indices = new List<int>();
            // The indices are one-based to match the card rows; for example, three prompts run as
            // [1, 2, 3].
            for (int i = 1; i <= prompts.Count; i++) indices.Add(i);
            RunIndices(state, indices);
        }

        /// <summary>
        /// Follows the same sequence as main-image generation, but the product folder and the
        /// state's Sku come from the first SKU found in the physical draft.
        /// </summary>
        private void StartPhysicalImageGeneration() {
            if (!ValidatePhysicalImageGenerationInputs()) return;
            AppConfig config = CurrentConfig();
            PhysicalImageDraft draft = CapturePhysicalImageDraft();
            string taskId = NewTaskId(T(""));
            string firstSku = PhysicalImagePromptBuilder.FirstSku(draft);
            string productFolder = ProductRoot(config.SaveDir, firstSku);
            // Uses the same timestamp and 7-character GUID naming as the main-image output folder.
            string outputDir = Path.Combine(productFolder, T(""), T("") + DateTime.Now.ToString(T("yyyyMMdd_HHmmss")) + T("_") + Guid.NewGuid().ToString(T("N")).Substring(0, 7));
            Directory.CreateDirectory(outputDir);
            List<PromptItem> prompts = PhysicalImagePromptBuilder.Build(draft);
            if (prompts.Count == 0) {
                MessageBox.Show(T("1"), T(""));
                return;
            }

            TaskProgressCard card = new TaskProgressCard(taskId, T(""), prompts.Count, productFolder, RetryFailed, RetryOne);
            for (int i = 0; i < prompts.Count; i++) {
                card.SetRowTitle(i + 1, string.IsNullOrWhiteSpace(prompts[i].Title) ? T("") + (i + 1).ToString(T("")) : prompts[i].Title);
            }
            if (_physicalImageTaskList != null) _physicalImageTaskList.Children.Add(card);
            // ImagePaths starts as an empty list, and IsPhysicalImage marks this task's kind.
            GenerationState state = new GenerationState {
                TaskId = taskId,
                Folder = productFolder,
                OutputDir = outputDir,
                ApiName = T(""),
                Sku = firstSku,
                ApiKey = T(""),
                Ratio = T(""),
                ImagePaths = new List<string>(),
                Prompts = prompts,
                Card = card,
                HasPromptPlan = false,
                IsDetail = false,
                IsMainImage = false,
                IsPhysicalImage = true
            };
            _tasks[taskId] = state;
            SaveOperationStateSafe();
            // Indices 1 to prompts.Count match the card's one-based rows.
            List<int> indices = new List<int>();
            for (int i = 1; i <= prompts.Count; i++) indices.Add(i);
            RunIndices(state, indices);
        }

        /// <summary>
        /// Collects the main-image slot paths in slot order. A null slot passes T("") to
        /// AddIfPresent instead of being dereferenced.
        /// </summary>
        private List<string> BuildMainImageAllImages() {
            List<string> paths = new List<string>();
            foreach (ImageSlot slot in _mainImageSlots) AddIfPresent(paths, slot == null ? T("") : slot.PathValue);
            return paths;
        }

        /// <summary>
        /// Starts a detail generation task once the inputs pass ValidateDetailGenerationInputs.
        /// </summary>
        private void StartDetailGeneration() {
            if (!ValidateDetailGenerationInputs()) return;
            AppConfig config = CurrentConfig();
            DetailDraft draft = CaptureDetailDraft();
            string taskId = NewTaskId(T(""));
            string productFolder = ProductRoot(config.SaveDir, draft.Sku);
            // Names the folder the same way as the main-image path: timestamp, then "_", then 7
            // GUID characters.
            string outputDir = Path.Combine(productFolder, T(""), T("") + DateTime.Now.ToString(T("yyyyMMdd_HHmmss")) + T("_") + Guid.NewGuid().ToString(T("N")).Substring(0, 7));
            Directory.CreateDirectory(outputDir);
            List<string> allImages = BuildDetailAllImages();
            List<string> clothingImages = BuildDetailClothingImages();
            // The builder receives the draft, the selected boards, all images, the clothing images
            // and the model slot paths.
            List<PromptItem> prompts = ProductDetailPromptBuilder.Build(draft, SelectedDetailBoards(), allImages, clothingImages, DetailSlotPaths(_detailModelSlots));
            TaskProgressCard card = new TaskProgressCard(taskId, T(""), prompts.Count, productFolder, RetryFailed, RetryOne);
            // A blank prompt title falls back to the display name of that prompt's BoardIndex
            // rather than to its position.
            for (int i = 0; i < prompts.Count; i++) card.SetRowTitle(i + 1, string.IsNullOrWhiteSpace(prompts[i].Title) ? ProductDetailPromptBuilder.DisplayName(prompts[i].BoardIndex) : prompts[i].Title);
            if (_detailTaskList != null) _detailTaskList.Children.Add(card);
            // ImagePaths is the same allImages list the prompt builder received, and IsDetail
            // marks this task's kind.
            GenerationState state = new GenerationState {
                TaskId = taskId,
                Folder = productFolder,
                OutputDir = outputDir,
                ApiName = T(""),
                Sku = draft.Sku,
                ApiKey = T(""),
                Ratio = T(""),
                ImagePaths = allImages,
                Prompts = prompts,
                Card = card,
                HasPromptPlan = false,
                IsDetail = true
            };
            _tasks[taskId] = state;
            SaveOperationStateSafe();
            // Runs every prompt, using one-based indices to match the card rows.
            List<int> indices = new List<int>();
            for (int i = 1; i <= prompts.Count; i++) indices.Add(i);
            RunIndices(state, indices);
        }

        /// <summary>
        /// Checks the token, SKU, material images and requirement in that order, stopping at the
        /// first one that is missing. The revise flag decides whether the improvement text and the
        /// previous script are sent.
        /// </summary>
        private void GenerateVideoScriptFromUi(bool revise) {
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return; }
            if (string.IsNullOrWhiteSpace(_videoSkuBox == null ? T("") : _videoSkuBox.Text)) { MessageBox.Show(T("SKU"), T("SKU")); return; }
            List<string> images = BuildVideoMaterialImages();
            if (images.Count == 0) { MessageBox.Show(T(""), T("")); return; }
            string requirement = GetInputText(_videoRequirementText);
            if (string.IsNullOrWhiteSpace(requirement)) { MessageBox.Show(T(""), T("")); return; }
            // Outside revise mode, both the improvement and the revision source are T("").
            string improvement = revise ? GetInputText(_videoScriptImproveText) : T("");
            string previousScriptForRevision = revise ? BuildVideoScriptRevisionSource() : T("");
            // The state is reset to T("") before the job starts. SetVideoScriptState then sets the
            // progress fill to width 238 and disables the editor button.
            SetVideoScriptState(T(""));
            SetVideoStatus(revise ? T("...") : T("..."));
            // Every input is read on the UI thread before the work starts. The job charges, writes
            // the script and refunds on failure, and touches controls only through the dispatcher.
            VideoScriptJob job = new VideoScriptJob { config = config, imagePaths = images, requirement = requirement, improvement = improvement, previousScriptForRevision = previousScriptForRevision, owner = this };
            // The handler returns as soon as the job is scheduled, so the UI thread is not held
            // during the job's work.
            Task.Run(new Func<Task>(job.RunAsync));
        }

        /// <summary>
        /// Checks the token, SKU, material images and a non-blank script before starting the grid
        /// job.
        /// </summary>
        private void GenerateVideoGridFromUi(bool revise) {
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return; }
            if (string.IsNullOrWhiteSpace(_videoSkuBox == null ? T("") : _videoSkuBox.Text)) { MessageBox.Show(T("SKU"), T("SKU")); return; }
            List<string> images = BuildVideoMaterialImages();
            if (images.Count == 0) { MessageBox.Show(T(""), T("")); return; }
            string script = CurrentVideoScriptForSubmit();
            if (string.IsNullOrWhiteSpace(script)) { MessageBox.Show(T(""), T("")); return; }
            // The script version id is read here, before the job starts, so the job is tied to the
            // script as it was at this moment.
            string scriptVersionId = EnsureVideoScriptVersionId();
            string improvement = revise ? GetInputText(_videoGridImproveText) : T("");
            // Each grid run writes grid.jpg into a new temporary folder created with the "grid_"
            // prefix.
            string outputDir = CreateVideoTempDir(T("grid_"));
            Directory.CreateDirectory(outputDir);
            string outputPath = Path.Combine(outputDir, T("grid.jpg"));
            // VideoGridRatio turns the selected video ratio into one of its two grid ratios.
            string ratio = VideoGridRatio();
            SetVideoStatus(revise ? T("...") : T("..."));
            // The job charges, makes the grid for the script version captured here and refunds on
            // failure. If the script changes meanwhile, IsVideoGridForCurrentScript rejects the grid.
            VideoGridJob job = new VideoGridJob { imagePaths = images, script = script, scriptVersionId = scriptVersionId, improvement = improvement, output = outputPath, ratio = ratio, owner = this };
            Task.Run(new Func<Task>(job.RunAsync));
        }

        /// <summary>
        /// Checks only the token and the grid file here, then hands off to SubmitVideoAsync.
        /// </summary>
        private void SubmitConfirmedVideo() {
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return; }
            // The grid path is read into a local once, so both checks test the same value.
            string gridPath = _videoGridPath;
            if (string.IsNullOrWhiteSpace(gridPath) || !File.Exists(gridPath)) { MessageBox.Show(T(""), T("")); return; }
            // SubmitVideoAsync checks the rest, charges, uploads the shots, submits the task and
            // saves its record, and refunds on failure.
            SubmitVideoAsync();
        }

        /// <summary>
        /// Forwards to QueryAllSubmittedVideoTasks.
        /// </summary>
        private void QueryVideoTaskFromUi() {
            QueryAllSubmittedVideoTasks();
        }

        /// <summary>
        /// Checks the token, loads the pending video records and shows a message when there are
        /// none. Otherwise it shows the record count and starts a single polling pass.
        /// </summary>
        private void QueryAllSubmittedVideoTasks() {
            AppConfig config = CurrentConfig();
            if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return; }
            List<VideoTaskRecord> records = VideoTaskRecordStore.LoadPending();
            if (records.Count == 0) {
                MessageBox.Show(T(""), T(""));
                return;
            }
            SetVideoStatus(T("") + records.Count + T(""));
            // Each pending record is queried once; a finished video is downloaded into its folder and
            // a failed task is refunded.
            PollVideoRecordsOnceAsync();
        }

        /// <summary>
        /// Updates row 4 of the task card that belongs to the record. It returns without effect
        /// when the record, its LocalTaskId, the stored state or the card is missing.
        /// </summary>
        private void UpdateVideoTaskQueryRow(VideoTaskRecord record, string status, string error, string path) {
            if (record == null || string.IsNullOrWhiteSpace(record.LocalTaskId)) return;
            GenerationState state;
            if (!_tasks.TryGetValue(record.LocalTaskId, out state) || state == null || state.Card == null) return;
            state.Card.UpdateRow(4, status, error, path);
        }

        /// <summary>
        /// Stores the script state, with blank input becoming T(""), and drives both the button and
        /// the progress bar from it.
        /// </summary>
        private void SetVideoScriptState(string state) {
            _videoScriptState = string.IsNullOrWhiteSpace(state) ? T("") : state;
            if (_videoScriptStatusButton != null) {
                _videoScriptStatusButton.Content = _videoScriptState;
                // Enabled in the state the script job sets on success, the one in which the click
                // opens the editor.
                _videoScriptStatusButton.IsEnabled = _videoScriptState == vg.abn.FT();
                // A disabled button is shown at 0.72 opacity.
                _videoScriptStatusButton.Opacity = _videoScriptStatusButton.IsEnabled ? 1.0 : 0.72;
            }
            if (_videoScriptProgressFill != null) {
                // The width maps from the state: T("") gives 238, vg.abn.FT() or vg.abn.FS() give
                // 478, and any other state gives 0.
                if (_videoScriptState == T("")) _videoScriptProgressFill.Width = 238;
                else if (_videoScriptState == vg.abn.FT()) _videoScriptProgressFill.Width = 478;
                else if (_videoScriptState == vg.abn.FS()) _videoScriptProgressFill.Width = 478;
                else _videoScriptProgressFill.Width = 0;
                // The FS state gets a solid (232, 119, 92) fill. Every other state gets the
                // diagonal brush.
                _videoScriptProgressFill.Background = _videoScriptState == vg.abn.FS() ? (Brush)new SolidColorBrush(Color.FromRgb(232, 119, 92)) : DiagonalBrush(Color.FromRgb(241, 211, 143), Colors.Primary, Color.FromRgb(184, 135, 57));
            }
        }

        /// <summary>
        /// Opens a modal-style overlay (Z-index 80) over _operationPage for editing the script
        /// text. Closing the overlay removes it without saving.
        /// </summary>
        private void ShowVideoScriptEditor() {
            Canvas overlay = new Canvas();
            overlay.Width = W;
            overlay.Height = H;
            overlay.Background = new SolidColorBrush(Color.FromArgb(96, 248, 245, 244));
            Panel.SetZIndex(overlay, 80);
            _operationPage.Children.Add(overlay);
            Border dialog = Glass(344, 356, 713, 540, 22);
            overlay.Children.Add(dialog);
            TextBlock title = CreateText(T(""), 376, 382, 420, 32, 20, FontWeights.Bold, Colors.Text);
            overlay.Children.Add(title);
            Button close = GlassButton(T(""), 944, 380, 80, 34, false);
            close.FontSize = 12;
            overlay.Children.Add(close);
            TextBox editor = TextArea(T(""));
            // The editor starts with the current script text, read through GetTextOnUi.
            SetInputText(editor, GetTextOnUi(_videoScriptText));
            editor.AcceptsReturn = true;
            editor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            EnableTextBoxMouseWheelScroll(editor);
            Place(overlay, editor, 376, 430, 648, 410);
            Button save = GlassButton(T(""), 862, 852, 162, 36, true);
            save.FontSize = 12;
            overlay.Children.Add(save);
            close.Click += delegate { _operationPage.Children.Remove(overlay); };
            // Save rejects blank text, writes the new script and refreshes the dependent state
            // before removing the overlay.
            save.Click += delegate {
                if (string.IsNullOrWhiteSpace(editor.Text)) { MessageBox.Show(T(""), T("")); return; }
                // The old script is read before the box is overwritten, so the comparison below
                // can detect a change.
                string oldScript = GetTextOnUi(_videoScriptText);
                // The structured script JSON is cleared on every save, even when the text is
                // unchanged, so the edited text becomes the only script source.
                _videoScriptJson = T("");
                SetInputText(_videoScriptText, editor.Text);
                // A changed script gets a new version, which drops the grid and shots built for the
                // old one; the editor stays available in the script job's state.
                if (!string.Equals(oldScript ?? "", editor.Text ?? "", StringComparison.Ordinal)) {
                    _videoGridPrompt = T("");
                    MarkVideoScriptChanged();
                }
                // The shot previews are cleared on every save, whether or not the text changed.
                ClearVideoShotPreviews();
                SetVideoStatus(T(""));
                SetVideoScriptState(vg.abn.FT());
                SaveOperationStateSafe();
                _operationPage.Children.Remove(overlay);
            };
        }

        /// <summary>
        /// Opens the overlay for editing one shot, using the zero-based shotIndex. It does nothing
        /// when the index is outside the preview slots. It shows a message and stops when the shot
        /// file is missing or the grid no longer matches the current script.
        /// </summary>
        private void ShowVideoShotEditor(int shotIndex) {
            // Resizes the path list first, so shotIndex maps to the same position in both lists.
            EnsureVideoShotPathCount();
            if (shotIndex < 0 || shotIndex >= _videoPreviewSlots.Count) return;
            string currentShot = shotIndex < _videoShotPaths.Count ? _videoShotPaths[shotIndex] : T("");
            if (string.IsNullOrWhiteSpace(currentShot) || !File.Exists(currentShot)) {
                MessageBox.Show(T(""), T(""));
                return;
            }
            if (!IsVideoGridForCurrentScript()) {
                MessageBox.Show(T(""), T(""));
                return;
            }
            Canvas overlay = new Canvas();
            overlay.Width = W;
            overlay.Height = H;
            overlay.Background = new SolidColorBrush(Color.FromArgb(112, 248, 245, 244));
            // Z-index 90 places this overlay above the script editor's 80.
            Panel.SetZIndex(overlay, 90);
            _operationPage.Children.Add(overlay);
            Border dialog = Glass(344, 334, 713, 520, 22);
            overlay.Children.Add(dialog);
            // The title shows the shot number as one-based.
            overlay.Children.Add(CreateText(T("") + (shotIndex + 1), 376, 360, 320, 34, 22, FontWeights.Bold, Colors.Text));
            Button close = GlassButton(T(""), 944, 360, 80, 34, false);
            close.FontSize = 12;
            overlay.Children.Add(close);
            // Two optional 150×180 reference image slots. Only the slots that hold a path are
            // sent.
            ImageSlot ref1 = new ImageSlot(T(""), 150, 180);
            ImageSlot ref2 = new ImageSlot(T(""), 150, 180);
            AddSlot(overlay, ref1, 376, 414);
            AddSlot(overlay, ref2, 548, 414);
            TextBox input = TextArea(T(""));
            input.AcceptsReturn = true;
            input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            EnableTextBoxMouseWheelScroll(input);
            Place(overlay, input, 720, 414, 304, 180);
            TextBlock status = CreateText(T(""), 376, 620, 648, 30, 12, FontWeights.Normal, Colors.Muted);
            overlay.Children.Add(status);
            Button run = GlassButton(T(""), 794, 678, 230, 44, true);
            run.FontSize = 13;
            overlay.Children.Add(run);
            close.Click += delegate { _operationPage.Children.Remove(overlay); };
            // The token and grid checks run again at click time, because the script can change
            // while the dialog is open.
            run.Click += delegate {
                AppConfig config = CurrentConfig();
                if (string.IsNullOrWhiteSpace(_config.AuthToken)) { MessageBox.Show(T(""), T("")); return; }
                if (!IsVideoGridForCurrentScript()) { MessageBox.Show(T(""), T("")); return; }
                // The advice is trimmed, and null text becomes T("").
                string advice = input.Text == null ? T("") : input.Text.Trim();
                List<ImageSlot> refs = new List<ImageSlot>();
                if (ref1 != null) refs.Add(ref1);
                if (ref2 != null) refs.Add(ref2);
                List<string> refPaths = CollectPresentSlotPaths(refs);
                string prompt = BuildVideoShotEditPrompt(shotIndex, advice);
                string outputDir = CreateVideoTempDir(T(""));
                Directory.CreateDirectory(outputDir);
                // The shot number is one-based and zero-padded to two digits; for example,
                // shotIndex 4 gives "05".
                string outputPath = Path.Combine(outputDir, T("") + (shotIndex + 1).ToString(T("00")) + T(""));
                // The shot image comes first, followed by the reference paths.
                List<string> mediaRefs = BuildVideoShotEditMediaRefs(shotIndex, refPaths);
                // The button stays disabled until the work ends. On success the overlay closes,
                // and on failure the button is re-enabled.
                run.IsEnabled = false;
                run.Content = T("...");
                status.Text = T("...") + (shotIndex + 1);
                Task.Run(async delegate {
                    try {
                        // The image model edits the shot with the references and saves it to
                        // outputPath.
                        await ApiClient.GeneratePoseImageToPathAsync(config.ApiKey, mediaRefs, prompt, outputPath);
                        // Polls for the output file for up to 30 seconds, then checks whether the
                        // grid still matches the current script.
                        bool verified = await VerifyVideoShotResultAsync(outputPath, IsVideoGridForCurrentScript, 30);
                        Dispatcher.Invoke(delegate {
                            // The index is checked again on the UI thread before the preview slot
                            // is written.
                            if (shotIndex >= 0 && shotIndex < _videoPreviewSlots.Count) {
                                _videoPreviewSlots[shotIndex].TrySetPath(outputPath);
                            }
                            while (_videoShotPaths.Count <= shotIndex) _videoShotPaths.Add(T(""));
                            // The new path is stored even when verification failed; only the
                            // status text differs.
                            _videoShotPaths[shotIndex] = outputPath;
                            // An edit of the first shot also replaces the image in the grid slot.
                            if (shotIndex == 0 && _videoGridSlot != null) _videoGridSlot.SetPath(outputPath);
                            SetVideoStatus(verified ? T("") + (shotIndex + 1) : T("") + (shotIndex + 1));
                            _operationPage.Children.Remove(overlay);
                        });
                    } catch (Exception ex) {
                        // On failure the overlay stays open, with the exception message shown, so
                        // the user can retry.
                        Dispatcher.Invoke(delegate {
                            run.IsEnabled = true;
                            run.Content = T("");
                            status.Text = T("") + ex.Message;
                        });
                    }
                });
            };
        }

        /// <summary>
        /// Builds the edit prompt from shotIndex, exactly as passed, and the advice text. Null
        /// advice becomes T("").
        /// </summary>
        private static string BuildVideoShotEditPrompt(int shotIndex, string advice) {
            return T("") + shotIndex + T("first_frame_image\n\uff1a") + (advice ?? T("")) + T("");
        }

        /// <summary>
        /// Ignores a blank or missing path. UseShellExecute opens the file with the application the
        /// system associates with its type, and any failure is shown in a message box.
        /// </summary>
        private void OpenImagePreview(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            } catch (Exception ex) {
                MessageBox.Show(T("") + ex.Message, T(""));
            }
        }

        /// <summary>
        /// Prefers the grid prompt and the script JSON whenever either one is non-blank, joining
        /// them with newlines; for example, a blank grid prompt with a non-blank JSON still uses
        /// this combined form. Only when both are blank does it fall back to the plain script text.
        /// </summary>
        private string BuildVideoScriptRevisionSource() {
            if (!string.IsNullOrWhiteSpace(_videoGridPrompt) || !string.IsNullOrWhiteSpace(_videoScriptJson)) {
                return T("\n") + (_videoGridPrompt ?? T("")) + T("\n\n") + (_videoScriptJson ?? T("")) + T("\n");
            }
            return GetTextOnUi(_videoScriptText);
        }

        /// <summary>
        /// Every slot in the list must be non-null, because PathValue is read without a check. The
        /// shot editor adds only non-null slots.
        /// </summary>
        private static List<string> CollectPresentSlotPaths(List<ImageSlot> slots) {
            List<string> paths = new List<string>();
            foreach (ImageSlot slot in slots) AddIfPresent(paths, slot.PathValue);
            return paths;
        }

        /// <summary>
        /// The images a shot edit sends: the shot itself first, then the reference images.
        /// </summary>
        private List<string> BuildVideoShotEditMediaRefs(int shotIndex, List<string> refPaths) {
            List<string> images = new List<string>();
            // A shotIndex beyond the path list passes T("") to AddIfPresent in place of the shot.
            AddIfPresent(images, shotIndex < _videoShotPaths.Count ? _videoShotPaths[shotIndex] : T(""));
            images.AddRange(refPaths);
            return images;
        }

        /// <summary>
        /// Waits up to timeoutSeconds for the edited shot to appear; it counts only while the grid
        /// still belongs to the current script.
        /// </summary>
        private static async Task<bool> VerifyVideoShotResultAsync(string path, Func<bool> isStillCurrent, int timeoutSeconds) {
            // Checks every 500 ms, so a 30-second timeout allows about 60 checks. isStillCurrent
            // is called only once, after the wait ends.
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!File.Exists(path) && DateTime.Now < end) await Task.Delay(500);
            return File.Exists(path) && isStillCurrent();
        }

        /// <summary>
        /// Collects the video material paths in slot order.
        /// </summary>
        private List<string> BuildVideoMaterialImages() {
            List<string> paths = new List<string>();
            foreach (ImageSlot slot in _videoSlots) {
                AddIfPresent(paths, slot.PathValue);
            }
            return paths;
        }

        /// <summary>
        /// Returns "3:4" when the selected ratio text equals T(""), and "9:16" for any other
        /// selection.
        /// </summary>
        private string VideoGridRatio() {
            string ratio = _videoRatioBox == null ? T("") : Convert.ToString(_videoRatioBox.SelectedItem);
            return ratio == T("") ? T("3:4") : T("9:16");
        }

        /// <summary>
        /// Reads a text box through Dispatcher.Invoke, which blocks until the read is done, so it
        /// can be called from a background thread and returns the value read on the UI thread.
        /// </summary>
        private string GetTextOnUi(TextBox box) {
            string value = T("");
            Dispatcher.Invoke(delegate { value = GetInputText(box); });
            return value;
        }

        /// <summary>
        /// Pads with T("") or trims from the end until the counts match; for example, 9 previews
        /// and 6 paths add 3 entries, and 9 previews and 12 paths remove the last 3.
        /// </summary>
        private void EnsureVideoShotPathCount() {
            while (_videoShotPaths.Count < _videoPreviewSlots.Count) _videoShotPaths.Add(T(""));
            while (_videoShotPaths.Count > _videoPreviewSlots.Count) _videoShotPaths.RemoveAt(_videoShotPaths.Count - 1);
        }

        /// <summary>
        /// Returns a copy, so a draft does not share the live list, and null entries become T("").
        /// </summary>
        private List<string> CurrentVideoShotPaths() {
            EnsureVideoShotPathCount();
            List<string> paths = new List<string>();
            for (int i = 0; i < _videoShotPaths.Count; i++) paths.Add(_videoShotPaths[i] ?? T(""));
            return paths;
        }

        /// <summary>
        /// Returns true only when at least one shot path is non-blank and exists on disk.
        /// </summary>
        private bool HasAnyVideoShotPath() {
            EnsureVideoShotPathCount();
            for (int i = 0; i < _videoShotPaths.Count; i++) {
                if (!string.IsNullOrWhiteSpace(_videoShotPaths[i]) && File.Exists(_videoShotPaths[i])) return true;
            }
            return false;
        }
    }
}
