/*
 * Manages the drafts and model-image generation flow of the main window. Capture methods copy a
 * generator's form controls into a draft object, and the matching Restore methods write one back;
 * draft cards hold these drafts in side lists. Video drafts are de-duplicated by comparing
 * normalized image-path lists, and a matching card is updated in place. ValidateGenerationInputs
 * gates StartGeneration, which builds a ModelTaskStash, a prompt list, a TaskProgressCard and a
 * GenerationState, registers them under one task id, then starts the runnable prompts. The mouse
 * entry points share _startGenerationClickGuard, which a 1200 ms timer clears, so rapid repeat
 * clicks start only one task.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using wf = System.Windows.Forms;
using dc=System.Drawing;
namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Saves the current physical-image rows as a new draft card and then resets the rows.
        /// Unlike the video path, it does not look for an existing matching card, so every call
        /// that passes validation adds a card.
        /// </summary>
        private void NewPhysicalImageDraftTask()
        {
            ApiDebugLogger.Log("立即创建实物图草稿", OperationStateSummary());
            if (!ValidatePhysicalImageGenerationInputs()) return;
            PhysicalImageDraft draft = CapturePhysicalImageDraft();
            // The title uses the serial before it is incremented, formatted to two digits, so
            // serial 3 gives "… 03" and serial 12 gives "… 12".
            draft.Title = "实物图草稿 " + _draftSerial.ToString("00");
            draft.CreatedAt = DateTime.Now;
            // card is declared as null first so the removal delegate can capture the variable. The
            // delegate reads it when the user removes the card, which is after the assignment
            // below, so it sees the constructed card.
            PhysicalImageDraftCard card = null;
            // Falls back to the shared _draftList when no physical-image draft list exists; if
            // both are null the card is never shown, but the inputs are still cleared.
            StackPanel list = _physicalImageDraftList ?? _draftList;
            _draftSerial++;
            card = new PhysicalImageDraftCard(draft,
                delegate(PhysicalImageDraft d) { RestorePhysicalImageDraftFromCard(d); },
                delegate { new PhysicalImageDraftCardRemoval { list = list, card = card, owner = this }.RemoveCard(); });
            if (list != null) list.Children.Add(card);
            ClearPhysicalImageInputs();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Saves the video form as a draft, or refreshes an existing card built from the same
        /// material images, then clears the video form.
        /// </summary>
        private void NewVideoDraftTask()
        {
            // Refuses while a shot edit is still running, because the captured script and grid
            // state would belong to an unfinished shot.
            if (_videoShotEditRunning > 0)
            {
                MessageBox.Show("当前镜头还在生成中，请等当前镜头完成后再组合视频。", "提示");
                return;
            }
            string sku = _videoSkuBox == null ? "" : _videoSkuBox.Text;
            if (string.IsNullOrWhiteSpace(sku))
            {
                MessageBox.Show("请输入SKU", "缺少SKU");
                return;
            }
            VideoDraft draft = CaptureVideoDraft();
            draft.Title = "视频草稿 " + _draftSerial.ToString("00");
            draft.CreatedAt = DateTime.Now;
            VideoDraftCard card = null;
            StackPanel list = _videoDraftList ?? _draftList;
            // A card matches when its material image list equals this draft's list path by path
            // and in the same order (see SamePathList).
            VideoDraftCard existing = FindMatchingVideoDraftCard(draft);
            if (existing != null)
            {
                // Keeps the existing card's title so an updated draft keeps its number.
                // _draftSerial is not incremented on this path.
                if (existing.Draft != null && !string.IsNullOrWhiteSpace(existing.Draft.Title)) draft.Title = existing.Draft.Title;
                existing.UpdateDraft(draft);
                ClearVideoInputs();
                SaveOperationStateSafe();
                return;
            }
            _draftSerial++;
            card = new VideoDraftCard(draft,
                delegate(VideoDraft d) { RestoreVideoDraftFromCard(d); },
                delegate { new VideoDraftCardRemoval { list = list, card = card, owner = this }.RemoveCard(); });
            if (list != null) list.Children.Add(card);
            ClearVideoInputs();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Each Restore…FromCard method first switches to the matching generator view, then fills
        /// its controls from the draft, then calls SaveOperationStateSafe so the restored form
        /// becomes the saved state.
        /// </summary>
        private void RestoreDraftFromCard(DraftTask draft)
        {
            ShowModelGenerator();
            RestoreDraft(draft);
            SaveOperationStateSafe();
        }

        private void RestoreDetailDraftFromCard(DetailDraft draft)
        {
            ShowDetailGenerator();
            RestoreDetailDraft(draft);
            SaveOperationStateSafe();
        }

        private void RestoreMainImageDraftFromCard(MainImageDraft draft)
        {
            ShowMainImageGenerator();
            RestoreMainImageDraft(draft);
            SaveOperationStateSafe();
        }

        private void RestorePhysicalImageDraftFromCard(PhysicalImageDraft draft)
        {
            ShowPhysicalImageGenerator();
            RestorePhysicalImageDraft(draft);
            SaveOperationStateSafe();
        }

        private void RestoreVideoDraftFromCard(VideoDraft draft)
        {
            ShowVideoGenerator();
            RestoreVideoDraft(draft);
            SaveOperationStateSafe();
        }

        private void ClearMainImageInputs()
        {
            // Passing an empty list empties all main-image reference slots through the same helper
            // used for restoring.
            RestoreDetailSlotPaths(_mainImageSlots, new List<string>());
            if (_mainImageSkuBox != null) _mainImageSkuBox.Text = "";
            // Clears the rows and then adds one fresh row, so the main-image editor is never left
            // without a row to type into.
            _mainImageRows.Clear();
            AddMainImageRow();
            RefreshMainImageReferenceOptions();
        }

        private void ClearPhysicalImageInputs()
        {
            // Like the main-image reset, this leaves exactly one new blank row.
            _physicalImageRows.Clear();
            AddPhysicalImageRow();
        }

        /// <summary>
        /// Returns the first model draft card whose clothing front and back paths both match the
        /// given draft after normalization. Returns null for a null draft, a missing list or no
        /// match.
        /// </summary>
        private DraftCard FindMatchingModelDraftCard(DraftTask draft)
        {
            if (draft == null || _modelDraftList == null) return null;
            foreach (UIElement child in _modelDraftList.Children)
            {
                DraftCard card = child as DraftCard;
                if (card != null && card.Draft != null &&
                    SamePath(card.Draft.ClothingFront, draft.ClothingFront) &&
                    SamePath(card.Draft.ClothingBack, draft.ClothingBack))
                {
                    return card;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches detail draft cards on their model image lists only. Other fields such as SKU or
        /// colours are not compared.
        /// </summary>
        private DetailDraftCard FindMatchingDetailDraftCard(DetailDraft draft)
        {
            if (draft == null || _detailDraftList == null) return null;
            foreach (UIElement child in _detailDraftList.Children)
            {
                DetailDraftCard card = child as DetailDraftCard;
                if (card != null && card.Draft != null &&
                    SamePathList(card.Draft.ModelImages, draft.ModelImages)) return card;
            }
            return null;
        }

        private VideoDraftCard FindMatchingVideoDraftCard(VideoDraft draft)
        {
            if (draft == null || _videoDraftList == null) return null;
            foreach (UIElement child in _videoDraftList.Children)
            {
                VideoDraftCard card = child as VideoDraftCard;
                if (card != null && card.Draft != null &&
                    SamePathList(card.Draft.MaterialImages, draft.MaterialImages)) return card;
            }
            return null;
        }

        /// <summary>
        /// Compares two paths case-insensitively after normalization, so null, "" and
        /// whitespace-only all compare equal, and "C:\\A\\x.png" equals " c:\\a\\X.png ".
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            return string.Equals(NormalizePathForCompare(a), NormalizePathForCompare(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null lists count as empty, so null equals an empty list. The comparison depends on
        /// order: [a, b] and [b, a] are not the same.
        /// </summary>
        private static bool SamePathList(List<string> a, List<string> b)
        {
            a = a ?? new List<string>();
            b = b ?? new List<string>();
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!SamePath(a[i], b[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Trims the path and resolves it to an absolute path, so a relative path is resolved
        /// against the process's current directory. If GetFullPath throws (for example on invalid
        /// characters) the trimmed text is compared as it is.
        /// </summary>
        private static string NormalizePathForCompare(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            try { return System.IO.Path.GetFullPath(path.Trim()); }
            catch { return path.Trim(); }
        }

        /// <summary>
        /// Returns the detail-page generator to its blank state. It logs the state before clearing,
        /// so the log records what was discarded.
        /// </summary>
        private void ClearDetailInputs()
        {
            ApiDebugLogger.Log("清空详情页生成器", OperationStateSummary());
            RestoreDetailSlotPaths(_detailModelSlots, new List<string>());
            if (_detailClothingFrontSlot != null) _detailClothingFrontSlot.ClearPath();
            if (_detailClothingBackSlot != null) _detailClothingBackSlot.ClearPath();
            RestoreDetailSlotPaths(_detailClothingDetailSlots, new List<string>());
            if (_detailStyleNameBox != null) _detailStyleNameBox.Text = "";
            if (_detailSkuBox != null) _detailSkuBox.Text = "";
            RestoreDetailColors("");
            if (_detailFabricBox != null) _detailFabricBox.Text = "";
            if (_detailHighlightsBox != null) _detailHighlightsBox.Text = "";
            // The typed flag is reset together with the size-range text.
            _detailSizeRangeTyped = false;
            if (_detailSizeRangeBox != null) SetInputText(_detailSizeRangeBox, "");
            RestoreDetailSizeTable("");
            SetInputText(_detailRequirementText, "");
            int i;
            for (i = 0; i < _detailBoardChecks.Count; i++)
            {
                // Every board option is re-checked, so the blank state has all boards enabled, not
                // disabled.
                _detailBoardChecks[i].IsChecked = true;
            }
            for (i = 0; i < _detailBoardReferenceButtons.Count; i++)
            {
                // Clears each board's reference stored in Tag, then refreshes the button caption
                // so it no longer shows a reference.
                _detailBoardReferenceButtons[i].Tag = "";
                UpdateDetailReferenceButtonText(_detailBoardReferenceButtons[i]);
            }
        }

        /// <summary>
        /// Resets the video form to defaults: 9:16 portrait and 720P. It also empties the script,
        /// grid and version ids kept in fields, so a later draft or run does not reuse the previous
        /// script or grid.
        /// </summary>
        private void ClearVideoInputs()
        {
            RestoreDetailSlotPaths(_videoSlots, new List<string>());
            if (_videoSkuBox != null) _videoSkuBox.Text = "";
            SetInputText(_videoRequirementText, "");
            SelectCombo(_videoRatioBox, "9:16 竖屏");
            SelectCombo(_videoResolutionBox, "720P");
            SetInputText(_videoScriptText, "");
            SetInputText(_videoScriptImproveText, "");
            SetInputText(_videoGridImproveText, "");
            _videoGridPrompt = "";
            _videoScriptJson = "";
            _videoGridPath = "";
            _videoScriptVersionId = "";
            _videoGridScriptVersionId = "";
            if (_videoGridSlot != null) _videoGridSlot.ClearPath();
            ClearVideoShotPreviews();
            SetVideoScriptState("");
            SetVideoStatus("准备就绪");
        }

        /// <summary>
        /// Copies every model-generator control into a new DraftTask. The slot and combo fields are
        /// used without null checks; only the SKU box is null-checked.
        /// </summary>
        private DraftTask CaptureDraft()
        {
            DraftTask draft = new DraftTask();
            draft.ModelFront = _modelFrontSlot.PathValue;
            draft.ModelSide = _modelSideSlot.PathValue;
            draft.ClothingFront = _clothingFrontSlot.PathValue;
            draft.ClothingBack = _clothingBackSlot.PathValue;
            draft.Detail = _detailSlot.PathValue;
            draft.Details = DetailSlotPaths(_modelDetailSlots);
            draft.Scene = _sceneSlot.PathValue;
            draft.Gender = Convert.ToString(_genderBox.SelectedItem);
            draft.Age = _ageBox.Text;
            draft.Sku = _modelSkuBox == null ? "" : _modelSkuBox.Text;
            draft.Gender2 = Convert.ToString(_gender2Box.SelectedItem);
            draft.Age2 = _age2Box.Text;
            // Counts are clamped to at least 0. The second argument to ParseTextBox is 1 for the
            // model count and 0 for the back count.
            draft.Count = Math.Max(0, ParseTextBox(_countBox, 1));
            draft.BackCount = Math.Max(0, ParseTextBox(_backCountBox, 0));
            draft.Ratio = Convert.ToString(_ratioBox.SelectedItem);
            draft.ApiName = Convert.ToString(_apiBox.SelectedItem);
            draft.Style = Convert.ToString(_styleBox.SelectedItem);
            draft.ClothingText = GetInputText(_clothingText);
            draft.ExtraText = GetInputText(_extraText);
            draft.WhiteFront = _whiteFrontBox.IsChecked == true;
            draft.WhiteBack = _whiteBackBox.IsChecked == true;
            draft.DetailOptions = SelectedDetailOptions();
            draft.CreatedAt = DateTime.Now;
            return draft;
        }

        /// <summary>
        /// Writes a DraftTask back into the model-generator controls, then updates the layout and
        /// calls SaveOperationStateSafe.
        /// </summary>
        private void RestoreDraft(DraftTask draft)
        {
            SetSlotPath(_modelFrontSlot, draft.ModelFront);
            SetSlotPath(_modelSideSlot, draft.ModelSide);
            SetSlotPath(_clothingFrontSlot, draft.ClothingFront);
            SetSlotPath(_clothingBackSlot, draft.ClothingBack);
            // A non-empty Details list fills the multi-slot detail row. Otherwise those slots are
            // emptied and the single Detail path is put in _detailSlot instead.
            if (draft.Details != null && draft.Details.Count > 0)
            {
                RestoreDetailSlotPaths(_modelDetailSlots, draft.Details);
            }
            else
            {
                RestoreDetailSlotPaths(_modelDetailSlots, new List<string>());
                SetSlotPath(_detailSlot, draft.Detail);
            }
            SetSlotPath(_sceneSlot, draft.Scene);
            SelectCombo(_genderBox, draft.Gender);
            _ageBox.Text = draft.Age;
            if (_modelSkuBox != null) _modelSkuBox.Text = draft.Sku ?? "";
            SelectCombo(_gender2Box, draft.Gender2);
            _age2Box.Text = draft.Age2;
            // Counts go back as plain integer text, so a captured 0 shows as "0".
            _countBox.Text = draft.Count.ToString();
            _backCountBox.Text = draft.BackCount.ToString();
            SelectCombo(_ratioBox, draft.Ratio);
            SelectCombo(_apiBox, draft.ApiName);
            SelectCombo(_styleBox, draft.Style);
            SetInputText(_clothingText, draft.ClothingText);
            SetInputText(_extraText, draft.ExtraText);
            _whiteFrontBox.IsChecked = draft.WhiteFront;
            _whiteBackBox.IsChecked = draft.WhiteBack;
            RestoreDetailOptions(draft.DetailOptions);
            UpdateDynamicLayout();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Builds a one-line log summary that records only whether each slot has a path, never the
        /// paths themselves. Any exception while reading controls returns a fixed failure text
        /// instead of throwing into the logging caller.
        /// </summary>
        private string OperationStateSummary()
        {
            try
            {
                List<string> parts = new List<string>();
                parts.Add("功能=" + _detailGeneratorActive);
                parts.Add("模特正面=" + HasPath(_modelFrontSlot));
                parts.Add("模特侧面=" + HasPath(_modelSideSlot));
                parts.Add("服装正面=" + HasPath(_clothingFrontSlot));
                parts.Add("服装背面=" + HasPath(_clothingBackSlot));
                parts.Add("细节=" + HasPath(_detailSlot));
                parts.Add("场景=" + HasPath(_sceneSlot));
                parts.Add("详情模特图数量=" + CountPresent(_detailModelSlots));
                parts.Add("详情服装正面=" + HasPath(_detailClothingFrontSlot));
                parts.Add("详情服装背面=" + HasPath(_detailClothingBackSlot));
                parts.Add("详情细节图数量=" + CountPresent(_detailClothingDetailSlots));
                return string.Join(" | ", parts.ToArray());
            }
            catch { return "状态读取失败"; }
        }

        /// <summary>
        /// A null slot or a blank path both count as no image.
        /// </summary>
        private static bool HasPath(ImageSlot slot)
        {
            return slot != null && !string.IsNullOrWhiteSpace(slot.PathValue);
        }

        /// <summary>
        /// Resets the model generator to fixed defaults and logs the state before it is lost.
        /// </summary>
        private void ClearOperationInputs()
        {
            ApiDebugLogger.Log("清空全部输入内容", OperationStateSummary());
            _modelFrontSlot.ClearPath();
            _modelSideSlot.ClearPath();
            _clothingFrontSlot.ClearPath();
            _clothingBackSlot.ClearPath();
            RestoreDetailSlotPaths(_modelDetailSlots, new List<string>());
            _sceneSlot.ClearPath();
            SelectCombo(_genderBox, "女");
            _ageBox.Text = "青年";
            SelectCombo(_gender2Box, "女");
            _age2Box.Text = "青年";
            // The configured default count is raised to at least 1, so a DefaultCount of 0 or less
            // shows "1".
            _countBox.Text = Math.Max(1, _config.DefaultCount).ToString();
            _backCountBox.Text = "0";
            SelectCombo(_ratioBox, DefaultOperationRatio());
            SelectCombo(_apiBox, _config.DefaultApi);
            SelectCombo(_styleBox, "纯色墙面背景、结合实景");
            if (_modelSkuBox != null) _modelSkuBox.Text = "";
            SetInputText(_clothingText, "");
            SetInputText(_extraText, "");
            _whiteFrontBox.IsChecked = false;
            _whiteBackBox.IsChecked = false;
            // Unchecks every detail option box, unlike ClearDetailInputs, which checks its board
            // boxes.
            foreach (CheckBox box in _detailBoxes) box.IsChecked = false;
            UpdateDynamicLayout();
            SaveOperationStateSafe();
        }

        private bool HasWhiteBackgroundSelection()
        {
            return (_whiteFrontBox != null && _whiteFrontBox.IsChecked == true) ||
                   (_whiteBackBox != null && _whiteBackBox.IsChecked == true);
        }

        private bool HasDetailSelection()
        {
            if (_detailBoxes == null) return false;
            foreach (CheckBox box in _detailBoxes)
            {
                if (box.IsChecked == true) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the model form in a fixed order and shows a message for the first failure. Counts
        /// are parsed without clamping, so negative input reaches the n &lt; 0 and backCount &lt; 0
        /// checks. requireApi adds the login and image-service checks before the form checks.
        /// </summary>
        private bool ValidateGenerationInputs(bool requireApi)
        {
            AppConfig cfg = CurrentConfig();
            int n = ParseTextBox(_countBox, 1);
            int backCount = ParseTextBox(_backCountBox, 0);
            bool lowerOnly = IsLowerBodyRequest(GetInputText(_extraText));
            bool hasWhite = HasWhiteBackgroundSelection();
            bool hasCountImages = hasWhite || HasDetailSelection();
            if (requireApi && string.IsNullOrWhiteSpace(_config.AuthToken))
            {
                MessageBox.Show("请先完成登录。", "未登录");
                return false;
            }
            if (requireApi && !_accountImageAvailable)
            {
                MessageBox.Show("图片生成暂时不可用，请稍后刷新状态再试", "服务未配置");
                return false;
            }
            if (string.IsNullOrWhiteSpace(_modelSkuBox == null ? "" : _modelSkuBox.Text))
            {
                MessageBox.Show("请输入SKU", "缺少SKU");
                return false;
            }
            // The front model image is required only when model images are requested and the extra
            // text is not a lower-body request.
            if (n > 0 && !lowerOnly && string.IsNullOrWhiteSpace(_modelFrontSlot.PathValue))
            {
                MessageBox.Show("请选择 AI 模特正面参考图", "缺少参考图");
                return false;
            }
            if (string.IsNullOrWhiteSpace(_clothingFrontSlot.PathValue) && string.IsNullOrWhiteSpace(_clothingBackSlot.PathValue))
            {
                MessageBox.Show("请至少上传服装正面或服装背面其中一张图", "缺少服装参考图");
                return false;
            }
            if (n < 0)
            {
                MessageBox.Show("生成模特图数量不能小于 0", "数量错误");
                return false;
            }
            // Trial accounts may request at most 3 model images; for example, n = 4 is rejected.
            if (_accountTrial && n > 3)
            {
                MessageBox.Show("非VIP账户生成次数最多只能为3次，请输入3次及以下的数量。", "试用次数限制");
                return false;
            }
            // With n = 0 the task produces only option-based images, so at least one counted
            // option is needed. The next check also requires a white-background box, so n = 0 with
            // only a detail option ticked passes here and fails there.
            if (n == 0 && !hasCountImages)
            {
                MessageBox.Show("模特图数量为 0 时，必须至少勾选 1 个按图片数量计算的选项：带白底商品图 / 核心卖点图 / 核心细节图 / 同色款式组合图 / 视频图片分镜提示词 / 短视频图片分镜提示词 / 详情页图片计数 / 白底图组",
                    "缺少按图片数量计算的选项");
                return false;
            }
            if (n == 0 && !hasWhite)
            {
                MessageBox.Show("模特图数量为 0 时，白底商品图不能为空。", "白底图不能为空");
                return false;
            }
            if (backCount < 0)
            {
                MessageBox.Show("背眼神提示词数量不能小于 0", "数量错误");
                return false;
            }
            // Back-view prompts come from the model images, so there cannot be more of them than
            // n: n = 2 with backCount = 3 is rejected.
            if (backCount > n)
            {
                MessageBox.Show("背眼神提示词数量不能大于总共生成图片数量", "数量错误");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates and starts one model-image task after validation. It registers a ModelTaskStash
        /// and a GenerationState under the same task id and adds a progress card. Prompts that do
        /// not wait on model prompt generation start at once; the model prompts are handed to
        /// GenerateModelPromptsAsync.
        /// </summary>
        private void StartGeneration()
        {
            ApiDebugLogger.Log("开始生成请求被执行", OperationStateSummary());
            if (!ValidateGenerationInputs(true)) return;

            AppConfig cfg = CurrentConfig();
            // Counts are clamped here even though validation already rejected negatives.
            int n = Math.Max(0, ParseTextBox(_countBox, 1));
            int backCount = Math.Max(0, ParseTextBox(_backCountBox, 0));
            bool hasScene = !string.IsNullOrWhiteSpace(_sceneSlot.PathValue);
            string outfit = GetInputText(_clothingText);
            string userProvidedOutfit = outfit;
            outfit = ResolveModelOutfitText(outfit);
            string extra = GetInputText(_extraText);
            bool lowerOnly = IsLowerBodyRequest(extra);
            // Only informs the user that a scene image will be generated first; it does not stop
            // the task. The notice is skipped when the extra text already contains that
            // instruction.
            if (n > 0 && !hasScene && extra.IndexOf("缺少场景图自动生成场景图") < 0)
            {
                MessageBox.Show("没有上传场景图，程序会先生成场景图，再生成模特图。", "提示");
            }
            string taskId = NewTaskId("模特图");
            string folder = ProductRoot(cfg.SaveDir, _modelSkuBox == null ? "" : _modelSkuBox.Text);
            // Each run gets its own folder under the product root: the model-image subfolder, then
            // a timestamp plus the first 7 hex characters of a new GUID. Two runs in the same
            // second therefore still get different folders.
            string outDir = System.IO.Path.Combine(folder, "模特图", "模特图_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 7));
            Directory.CreateDirectory(outDir);
            ApiDebugLogger.Log("模特图任务已创建", "任务=" + taskId + " | 模特图数量=" + n + " | 背眼神提示词数量=" + backCount + " | 已选场景图=" + hasScene + " | 保存目录=" + outDir + " | 模特细节图=" + string.Join(",", ModelDetailPaths().ToArray()));
            string detailReference = PrepareModelDetailReference();
            ApiDebugLogger.Log("模特生图详情参考已准备", "任务=" + taskId + " | 参考图=" + detailReference);
            string gender = Convert.ToString(_genderBox.SelectedItem);
            string age = _ageBox.Text;
            string gender2 = Convert.ToString(_gender2Box.SelectedItem);
            string age2 = _age2Box.Text;
            string ratio = Convert.ToString(_ratioBox.SelectedItem);
            string photoStyle = Convert.ToString(_styleBox.SelectedItem);
            bool hasSecondModel = !string.IsNullOrWhiteSpace(_modelSideSlot == null ? "" : _modelSideSlot.PathValue);
            ModelTaskStash stash = CaptureModelTaskStash(taskId, extra);
            stash.Count = n;
            stash.BackCount = backCount;
            stash.Gender = gender;
            stash.Age = age;
            stash.Gender2 = gender2;
            stash.Age2 = age2;
            stash.Ratio = ratio;
            stash.ClothingText = outfit;
            stash.ExtraText = extra;
            stash.PhotoStyle = photoStyle;
            stash.HasScene = hasScene;
            stash.HasSecondModel = hasSecondModel;
            stash.OutfitCacheKey = CurrentModelOutfitCacheKey();
            stash.UserProvidedOutfitText = !string.IsNullOrWhiteSpace(userProvidedOutfit);
            stash.Detail = detailReference;
            stash.DefaultGenerationImages = stash.GenerationImages(false);
            stash.PoseImages = stash.BuildPoseImages();
            // The stash is stored under the task id before any prompt runs, so code that later
            // looks up this task id can find it.
            _modelTaskStashes[taskId] = stash;
            // The task works on a copy of the stash's default generation images, so changes to the
            // task's list do not change the stash.
            List<string> taskImages = new List<string>(stash.DefaultGenerationImages);
            List<PromptItem> prompts = new List<PromptItem>();
            // Prompt layout when n > 0: index 1 is the scene prompt on a fixed API, and indices
            // 2..n+1 are empty model slots. Special prompts are added after them. With n = 0 there
            // is no scene row and the special prompts start at 1.
            int promptOffset = n > 0 ? 1 : 0;
            if (n > 0)
            {
                prompts.Add(new PromptItem { Index = 1, Prompt = "生成场景图结合模特实景", ApiName = "Nano Banana Pro" });
                for (int i = 0; i < n; i++) prompts.Add(new PromptItem { Index = i + 2, Prompt = "" });
            }
            List<string> taskClothingImages = new List<string>();
            AddIfPresent(taskClothingImages, stash.ClothingFront);
            AddIfPresent(taskClothingImages, stash.ClothingBack);
            // The clothing images passed to AddSpecialPrompts are front, back and the prepared
            // detail reference, each only if present.
            AddIfPresent(taskClothingImages, stash.Detail);
            AddSpecialPrompts(prompts, outfit, extra, taskClothingImages, stash);
            TaskProgressCard card = new TaskProgressCard(taskId, Convert.ToString(_apiBox.SelectedItem), prompts.Count, folder,
                delegate(string id) { RetryFailed(id); },
                delegate(string id, int index, string api) { RetryOne(id, index, api); });
            // The card's row for index 1 is labelled as the scene row before the card is shown.
            if (promptOffset > 0) card.SetRowTitle(promptOffset, "生成场景图结合模特实景");
            if (_modelTaskList != null) _modelTaskList.Children.Add(card);

            GenerationState state = new GenerationState
            {
                TaskId = taskId,
                Folder = folder,
                OutputDir = outDir,
                ApiName = Convert.ToString(_apiBox.SelectedItem),
                Sku = _modelSkuBox == null ? "" : _modelSkuBox.Text,
                ApiKey = "",
                Ratio = ratio,
                ImagePaths = taskImages,
                Prompts = prompts,
                Card = card,
                HasPromptPlan = promptOffset > 0,
                IsDetail = false,
                AllowForcedGptModelImage = true,
                ClothingText = outfit,
                ExtraText = extra,
                PhotoStyle = photoStyle
            };
            // The state is registered and saved before any index runs.
            _tasks[taskId] = state;
            SaveOperationStateSafe();

            if (promptOffset > 0) card.UpdateRow(promptOffset, "生成中...", "", "");
            List<int> postParallel = new List<int>();
            // Worked example: n = 3 gives prompts 1 (scene) and 2–4 (models), so the runs start at
            // 5 and cover every special prompt. With n = 0, start is 1 and every prompt runs now.
            int start = n > 0 ? n + 2 : 1;
            for (int i = start; i <= prompts.Count; i++) postParallel.Add(i);
            RunIndices(state, postParallel);
            // The scene and model rows are left to GenerateModelPromptsAsync. When n is 0 nothing
            // takes that path, so the stash registered above is removed at once.
            if (n > 0)
            {
                GenerateModelPromptsAsync(state, n, backCount, gender, age, gender2, age2, ratio, outfit, extra, photoStyle, hasScene, hasSecondModel, stash);
            }
            else
            {
                _modelTaskStashes.Remove(taskId);
            }
        }

        /// <summary>
        /// Entry point for a mouse click. It returns at once if a start is already guarded or input
        /// is blocked, so double clicks start one task. Exceptions from StartGeneration are logged
        /// and shown here; the detail, main-image and physical-image versions below have no catch,
        /// so their exceptions pass on after the finally block runs.
        /// </summary>
        private void StartGenerationFromMouse()
        {
            if (_startGenerationClickGuard || _operationInputBlocked) return;
            _startGenerationClickGuard = true;
            BlockOperationInput();
            try
            {
                StartGeneration();
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("开始生成入口异常", ex.ToString());
                MessageBox.Show("开始生成失败：" + ex.Message, "开始生成");
            }
            finally
            {
                // Input unblocking is handed to UnblockOperationInputSoon, while the click guard
                // stays set for another 1200 ms through a one-shot timer that stops itself before
                // clearing the flag.
                UnblockOperationInputSoon();
                DispatcherTimer guardTimer = new DispatcherTimer();
                guardTimer.Interval = TimeSpan.FromMilliseconds(1200);
                guardTimer.Tick += delegate
                {
                    guardTimer.Stop();
                    _startGenerationClickGuard = false;
                };
                guardTimer.Start();
            }
        }

        /// <summary>
        /// Same guard, block and 1200 ms release pattern as StartGenerationFromMouse, applied to
        /// detail-page generation.
        /// </summary>
        private void StartDetailGenerationFromMouse()
        {
            if (_startGenerationClickGuard || _operationInputBlocked) return;
            _startGenerationClickGuard = true;
            BlockOperationInput();
            try
            {
                StartDetailGeneration();
            }
            finally
            {
                UnblockOperationInputSoon();
                DispatcherTimer guardTimer = new DispatcherTimer();
                guardTimer.Interval = TimeSpan.FromMilliseconds(1200);
                guardTimer.Tick += delegate
                {
                    guardTimer.Stop();
                    _startGenerationClickGuard = false;
                };
                guardTimer.Start();
            }
        }

        /// <summary>
        /// Same guard pattern, applied to main-image generation.
        /// </summary>
        private void StartMainImageGenerationFromMouse()
        {
            if (_startGenerationClickGuard || _operationInputBlocked) return;
            _startGenerationClickGuard = true;
            BlockOperationInput();
            try
            {
                StartMainImageGeneration();
            }
            finally
            {
                UnblockOperationInputSoon();
                DispatcherTimer guardTimer = new DispatcherTimer();
                guardTimer.Interval = TimeSpan.FromMilliseconds(1200);
                guardTimer.Tick += delegate
                {
                    guardTimer.Stop();
                    _startGenerationClickGuard = false;
                };
                guardTimer.Start();
            }
        }

        /// <summary>
        /// Same guard pattern, applied to physical-image generation.
        /// </summary>
        private void StartPhysicalImageGenerationFromMouse()
        {
            if (_startGenerationClickGuard || _operationInputBlocked) return;
            _startGenerationClickGuard = true;
            BlockOperationInput();
            try
            {
                StartPhysicalImageGeneration();
            }
            finally
            {
                UnblockOperationInputSoon();
                DispatcherTimer guardTimer = new DispatcherTimer();
                guardTimer.Interval = TimeSpan.FromMilliseconds(1200);
                guardTimer.Tick += delegate
                {
                    guardTimer.Stop();
                    _startGenerationClickGuard = false;
                };
                guardTimer.Start();
            }
        }

        private DetailDraft CaptureDetailDraft()
        {
            // With no detail model slots the method returns a default DetailDraft without reading
            // the other detail controls.
            if (_detailModelSlots.Count == 0) return new DetailDraft();
            return new DetailDraft
            {
                ModelImages = DetailSlotPaths(_detailModelSlots),
                ClothingFront = _detailClothingFrontSlot.PathValue,
                ClothingBack = _detailClothingBackSlot.PathValue,
                ClothingDetails = DetailSlotPaths(_detailClothingDetailSlots),
                StyleName = _detailStyleNameBox == null ? "" : _detailStyleNameBox.Text,
                Sku = _detailSkuBox == null ? "" : _detailSkuBox.Text,
                Color = DetailColorsText(),
                Fabric = _detailFabricBox == null ? "" : _detailFabricBox.Text,
                Highlights = GetInputText(_detailHighlightsBox),
                SizeInfo = DetailSizeInfoValue(),
                SizeDetail = DetailSizeTableText(),
                Requirement = GetInputText(_detailRequirementText),
                BoardEnabled = DetailBoardEnabledText(),
                BoardRefs = DetailBoardRefsText()
            };
        }

        private MainImageDraft CaptureMainImageDraft()
        {
            // Syncs the row objects from their UI first so the captured tags and copy text are
            // current.
            SyncMainImageRowTags();
            MainImageDraft draft = new MainImageDraft();
            draft.Sku = _mainImageSkuBox == null ? "" : _mainImageSkuBox.Text;
            draft.ReferenceImages = DetailSlotPaths(_mainImageSlots);
            draft.Rows = new List<MainImageRowDraft>();
            // Skipped null rows still take up a position, because Index is i + 1. Rows [A, null,
            // C] therefore give indices 1 and 3.
            for (int i = 0; i < _mainImageRows.Count; i++)
            {
                MainImageRowUi row = _mainImageRows[i];
                if (row == null) continue;
                draft.Rows.Add(new MainImageRowDraft
                {
                    Index = i + 1,
                    ReferenceMode = row.ReferenceTag ?? "",
                    Ratios = string.IsNullOrWhiteSpace(row.RatioTag) ? "3:4" : row.RatioTag,
                    CopyText = row.CopyText ?? "",
                    AiCopy = row.AiCopy
                });
            }
            return draft;
        }

        /// <summary>
        /// Rebuilds the main-image rows from a draft. A null draft leaves the form unchanged.
        /// </summary>
        private void RestoreMainImageDraft(MainImageDraft draft)
        {
            if (draft == null) return;
            if (_mainImageSkuBox != null) _mainImageSkuBox.Text = draft.Sku ?? "";
            RestoreDetailSlotPaths(_mainImageSlots, draft.ReferenceImages);
            _mainImageRows.Clear();
            if (draft.Rows != null)
            {
                for (int i = 0; i < draft.Rows.Count; i++)
                {
                    MainImageRowDraft row = draft.Rows[i];
                    if (row == null) continue;
                    // Indices are renumbered from the rows added so far, so gaps from capture
                    // close up. Indices 1 and 3 come back as 1 and 2.
                    _mainImageRows.Add(new MainImageRowUi
                    {
                        Index = _mainImageRows.Count + 1,
                        ReferenceTag = row.ReferenceMode ?? "",
                        RatioTag = string.IsNullOrWhiteSpace(row.Ratios) ? "3:4" : row.Ratios,
                        CopyText = row.CopyText ?? "",
                        AiCopy = row.AiCopy
                    });
                }
            }
            // An empty or missing row list still restores one default 3:4 row, so the editor
            // always has a row.
            if (_mainImageRows.Count == 0)
            {
                _mainImageRows.Add(new MainImageRowUi { Index = 1, ReferenceTag = "", RatioTag = "3:4" });
            }
            // The row UI is rebuilt before the reference options are refreshed.
            RebuildMainImageRows();
            RefreshMainImageReferenceOptions();
        }

        private PhysicalImageDraft CapturePhysicalImageDraft()
        {
            // Pulls the current UI values into the row objects before they are copied.
            SyncPhysicalImageRows();
            PhysicalImageDraft draft = new PhysicalImageDraft();
            draft.Rows = new List<PhysicalImageRowDraft>();
            for (int i = 0; i < _physicalImageRows.Count; i++)
            {
                PhysicalImageRowUi row = _physicalImageRows[i];
                if (row == null) continue;
                draft.Rows.Add(new PhysicalImageRowDraft
                {
                    Index = i + 1,
                    ModelImage = row.ModelImage ?? "",
                    ClothingImage = row.ClothingImage ?? "",
                    Ratios = NormalizePhysicalImageRatio(row.RatioTag),
                    Sku = row.Sku ?? "",
                    Spec = row.Spec ?? "",
                    Color = row.Color ?? ""
                });
            }
            return draft;
        }

        /// <summary>
        /// Rebuilds the physical-image rows from a draft, renumbering them without gaps. A null
        /// draft leaves the form unchanged.
        /// </summary>
        private void RestorePhysicalImageDraft(PhysicalImageDraft draft)
        {
            if (draft == null) return;
            _physicalImageRows.Clear();
            if (draft.Rows != null)
            {
                for (int i = 0; i < draft.Rows.Count; i++)
                {
                    PhysicalImageRowDraft row = draft.Rows[i];
                    if (row == null) continue;
                    _physicalImageRows.Add(new PhysicalImageRowUi
                    {
                        Index = _physicalImageRows.Count + 1,
                        ModelImage = row.ModelImage ?? "",
                        ClothingImage = row.ClothingImage ?? "",
                        RatioTag = NormalizePhysicalImageRatio(row.Ratios),
                        Sku = row.Sku ?? "",
                        Spec = row.Spec ?? "",
                        Color = row.Color ?? ""
                    });
                }
            }
            // When no rows were restored, one default row with a 3:4 ratio is added so the editor
            // is never empty.
            if (_physicalImageRows.Count == 0)
            {
                _physicalImageRows.Add(new PhysicalImageRowUi { Index = 1, RatioTag = "3:4" });
            }
            RebuildPhysicalImageRows();
        }
    }
}
