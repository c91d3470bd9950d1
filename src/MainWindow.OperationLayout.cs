/*
 * Builds the operation page of the main window as one canvas with three columns: a draft list on
 * the left, a generator work area in the middle and a task library on the right. The model
 * generator's middle controls sit directly on the page and are gathered afterwards by their
 * horizontal position. The detail, main-image, physical-image and video generators each get their
 * own collapsed canvas over the same middle column, so switching generators means changing
 * visibility. The side columns switch between per-generator StackPanels through _draftList and
 * _taskList. Input and image changes call SaveOperationStateSafe, and main-image rows live as
 * MainImageRowUi data in _mainImageRows, which is synced from the screen before rows are added or
 * removed and then redrawn.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using WinPanel = System.Windows.Controls.Panel;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Lays out the whole operation page in a fixed order: left draft column, the model
        /// generator's reference and configuration panels, the task column, then the other
        /// generators' canvases. CaptureModelGeneratorCenter runs after the model controls are on
        /// the page and before ShowModelGenerator, so the model generator's middle elements are
        /// known before visibility is first set.
        /// </summary>
        private void BuildOperation()
        {
            // Left glass panel, 276 wide starting at x 38, so it ends at 314, left of the x 320
            // bound CaptureModelGeneratorCenter uses for the middle column.
            Border setup = Glass(38, 136, 276, 1100, 24); _operationPage.Children.Add(setup);
            Text(_operationPage, "AI 模特图生成器", 66, 162, 170, 32, 21, FontWeights.Bold, Colors.Text);
            Button newDraft = GlassButton("↻", 256, 150, 44, 44, false);
            // The refresh button starts a new draft for whichever generator is active; any
            // _activeGenerator value that matches none of the four names falls through to the
            // model generator's NewDraftTask.
            newDraft.Click += delegate { if (_activeGenerator == NormalTemplate) NewDetailDraftTask(); else if (_activeGenerator == MainImageTemplate) NewMainImageDraftTask(); else if (_activeGenerator == PhysicalImageTemplate) NewPhysicalImageDraftTask(); else if (_activeGenerator == VideoTemplate) NewVideoDraftTask(); else NewDraftTask(); };
            _operationPage.Children.Add(newDraft);

            _draftScroller = HiddenScroller(240, 922);
            Canvas.SetLeft(_draftScroller, 56);
            Canvas.SetTop(_draftScroller, 208);
            // One draft panel per generator; only the one held in _draftList is shown in the
            // scroller, and the model panel is the starting one.
            _modelDraftList = new StackPanel { Width = 240 };
            _mainImageDraftList = new StackPanel { Width = 240 };
            _physicalImageDraftList = new StackPanel { Width = 240 };
            _detailDraftList = new StackPanel { Width = 240 };
            _videoDraftList = new StackPanel { Width = 240 };
            _draftList = _modelDraftList;
            _draftScroller.Content = _draftList;
            _operationPage.Children.Add(_draftScroller);
            Button draftDown = GlassButton("↓", 151, 1148, 48, 32, false);
            draftDown.Click += delegate { ScrollDown(_draftScroller); };
            _operationPage.Children.Add(draftDown);
            Button clearDraft = GlassButton("清空草稿区", 64, 1188, 220, 46, false);
            // Clears only the draft panel currently in _draftList, then persists the emptied
            // state.
            clearDraft.Click += delegate { _draftList.Children.Clear(); SaveOperationStateSafe(); };
            _operationPage.Children.Add(clearDraft);

            Border reference = Glass(324, 136, 762, 360, 22); _operationPage.Children.Add(reference);
            Text(_operationPage, "参考图", 364, 160, 120, 30, 18, FontWeights.Bold, Colors.Text);
            Text(_operationPage, "正面图", 366, 194, 130, 24, 14, FontWeights.SemiBold, Colors.Text);
            Text(_operationPage, "白底图或背面参考图", 584, 194, 130, 24, 14, FontWeights.SemiBold, Colors.Text);
            Text(_operationPage, "场景参考", 882, 194, 130, 24, 14, FontWeights.SemiBold, Colors.Text);
            AddLine(560, 192, 1, 292); AddLine(854, 192, 1, 292);
            _modelFrontSlot = new ImageSlot("正面图", 140, 132); _modelFrontSlot.PathChanged += delegate { SaveOperationStateSafe(); }; AddSlot(_operationPage, _modelFrontSlot, 366, 218);
            // The side reference also calls UpdateDynamicLayout, so filling or clearing it can
            // change which configuration controls are shown.
            _modelSideSlot = new ImageSlot("侧面图", 140, 132); _modelSideSlot.PathChanged += delegate { UpdateDynamicLayout(); SaveOperationStateSafe(); }; AddSlot(_operationPage, _modelSideSlot, 366, 354);
            // Changing either clothing picture clears the cached model outfit before saving, so a
            // later generation cannot reuse an outfit based on the old clothing.
            _clothingFrontSlot = new ImageSlot("白底图", 128, 132); _clothingFrontSlot.PathChanged += delegate { ClearModelOutfitCache(); SaveOperationStateSafe(); }; AddSlot(_operationPage, _clothingFrontSlot, 578, 218);
            _clothingBackSlot = new ImageSlot("背面图", 128, 132); _clothingBackSlot.PathChanged += delegate { ClearModelOutfitCache(); SaveOperationStateSafe(); }; AddSlot(_operationPage, _clothingBackSlot, 718, 218);
            _modelDetailSlots.Clear();
            // Four detail slots on one row, 66 apart: x 578, 644, 710, 776.
            AddModelDetailSlot("细节1", 578, 354);
            AddModelDetailSlot("细节2", 644, 354);
            AddModelDetailSlot("细节3", 710, 354);
            AddModelDetailSlot("细节4", 776, 354);
            // _detailSlot 保持第一个细节图。
            _detailSlot = _modelDetailSlots.Count > 0 ? _modelDetailSlots[0] : null;
            _sceneSlot = new ImageSlot("场景参考图", 170, 200); _sceneSlot.PathChanged += delegate { SaveOperationStateSafe(); }; AddSlot(_operationPage, _sceneSlot, 884, 244);

            Border config = Glass(324, 508, 762, 760, 22); _operationPage.Children.Add(config);
            Text(_operationPage, AiConfigTemplate, 364, 524, 120, 30, 18, FontWeights.Bold, Colors.Text);
            _genderBox = Combo(new[] { MaleTemplate, FemaleTemplate, BoyTemplate, GirlTemplate }, MaleTemplate);
            Field(PhysicalModelSkuTemplate, _genderBox, 364, 584, 150);
            _ageBox = Input(SingleModelTemplate);
            Field(TwoModelTemplate, _ageBox, 548, 584, 150);
            // The count box never starts below 1: a configured default of 0 or -3 shows "1", a
            // default of 4 shows "4".
            _countBox = Input(Math.Max(1, _config.DefaultCount).ToString());
            Field(MainImageCountTemplate, _countBox, 730, 584, 150);
            _backCountBox = Input(DetailOneTemplate);
            Field(DetailTwoTemplate, _backCountBox, 898, 584, 150);
            // The ratio choices are the "W:H" constants plus a literal "2:3"; the selected start
            // value comes from DefaultOperationRatio.
            _ratioBox = Combo(new[] { Square, Portrait, Landscape, "2:3", PhysicalTwo, PhysicalThree, PhysicalFour }, DefaultOperationRatio());
            Field("比例", _ratioBox, 364, 656, 150);
            _apiBox = Combo(new[] { BackupApi, NextApi, PackageApi }, _config.DefaultApi);
            Field("生成接口", _apiBox, 548, 656, 150);
            _styleBox = Combo(PromptBuilder.Styles(), DefaultStyleTemplate);
            Field("摆拍风格", _styleBox, 730, 656, 230);
            _modelSkuBox = Input(NoneTemplate);
            Field(PhysicalModelSkuTemplate, _modelSkuBox, 964, 656, 84);
            _gender2Label = CreateText(TargetModelTypeTemplate, 364, 704, 140, 24, 14, FontWeights.SemiBold, Colors.Text); _operationPage.Children.Add(_gender2Label);
            _gender2Box = Combo(new[] { MaleTemplate, FemaleTemplate, BoyTemplate, GirlTemplate }, MaleTemplate);
            Place(_operationPage, _gender2Box, 364, 730, 150, 40);
            _age2Label = CreateText(AgeTemplate, 548, 704, 140, 24, 14, FontWeights.SemiBold, Colors.Text); _operationPage.Children.Add(_age2Label);
            _age2Box = Input(SingleModelTemplate);
            Place(_operationPage, _age2Box, 548, 730, 150, 40);
            // The second model's label and box pairs are collected in _dynamicControls so they can
            // be shown or hidden as a group; they occupy the same rows as the white-background and
            // detail options below them.
            _dynamicControls.Add(_gender2Label); _dynamicControls.Add(_gender2Box); _dynamicControls.Add(_age2Label); _dynamicControls.Add(_age2Box);
            _whiteLabel = CreateText(RequiredReferencesTemplate, 364, 724, 130, 26, 15, FontWeights.SemiBold, Colors.Text);
            _operationPage.Children.Add(_whiteLabel);
            _whiteFrontBox = OptionBox("白底图"); _whiteFrontBox.FontSize = 13;
            Place(_operationPage, _whiteFrontBox, 472, 722, 116, 28);
            _whiteBackBox = OptionBox("背面图"); _whiteBackBox.FontSize = 13;
            Place(_operationPage, _whiteBackBox, 600, 722, 116, 28);
            _detailLabel = CreateText(DetailTemplate, 364, 754, 130, 26, 15, FontWeights.SemiBold, Colors.Text);
            _operationPage.Children.Add(_detailLabel);
            string[] detailOptions = { DetailEnabledTemplate, DetailOneTemplate, DetailTwoTemplate, DetailThreeTemplate,
                DetailFourTemplate, DetailFiveTemplate, DetailSixTemplate, DetailSevenTemplate, DetailEightTemplate,
                DetailNineTemplate, DetailTenTemplate };
            // Lays the detail options out five per row, 136 apart and 31 rows apart: index 7 gives
            // column 2, row 1, so x 364+272=636 and y 811; index 10 starts a third row at x 364, y
            // 842.
            for (int index = 0; index < detailOptions.Length; index++)
            {
                CheckBox box = OptionBox(detailOptions[index]); box.FontSize = 12.8; _detailBoxes.Add(box);
                Place(_operationPage, box, 364 + index % 5 * 136, 780 + index / 5 * 31, 130, 26);
            }
            _clothingLabel = CreateText(VariableTemplatesTemplate, 366, 888, 180, 24, 14, FontWeights.SemiBold, Colors.Text);
            _operationPage.Children.Add(_clothingLabel);
            _clothingText = TextArea(DetailTwoTemplateTemplate); Place(_operationPage, _clothingText, 364, 916, 320, 128);
            // Character counters for the two text areas, placed in the lower right corner of each
            // area (638 and 1002 fall inside the 320-wide boxes at 364 and 728).
            _clothingCounter = CreateText(DetailOneTemplateTemplate, 638, 1018, 44, 22, 13, FontWeights.Normal, Colors.Muted); _operationPage.Children.Add(_clothingCounter);
            _extraLabel = CreateText(NegativePromptTemplate, 730, 888, 120, 24, 14, FontWeights.SemiBold, Colors.Text);
            _operationPage.Children.Add(_extraLabel);
            _extraText = TextArea(NegativePromptNoneTemplate); Place(_operationPage, _extraText, 728, 916, 320, 128);
            _extraCounter = CreateText(DetailOneTemplateTemplate, 1002, 1018, 44, 22, 13, FontWeights.Normal, Colors.Muted); _operationPage.Children.Add(_extraCounter);
            _startButton = GlassButton(StartTemplate, 410, 1148, 280, 54, true);
            // The start button cannot take focus and swallows Enter and Space, so a key press
            // cannot start a generation.
            _startButton.Focusable = false;
            _startButton.IsTabStop = false;
            _startButton.PreviewKeyDown += delegate (object sender, KeyEventArgs e) { if (e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Space) e.Handled = true; };
            // Generation starts on mouse press rather than on Click; marking the press handled
            // keeps the Button from processing it, and releasing mouse capture stops the button
            // from holding the mouse afterwards.
            _startButton.PreviewMouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs e) { e.Handled = true; Mouse.Capture(null); StartGenerationFromMouse(); };
            _operationPage.Children.Add(_startButton);
            _newTaskButton = GlassButton(NewTaskTemplate, 734, 1148, 260, 54, false);
            _newTaskButton.Click += delegate { NewDraftTask(); };
            _operationPage.Children.Add(_newTaskButton);
            // Autosave hooks and the first dynamic-layout pass run only after every model
            // configuration control has been created.
            AttachOperationStateAutosave();
            UpdateDynamicLayout();

            // Right glass panel from x 1098, past the 1096 upper bound of the middle column, so
            // nothing here is counted as a model generator element.
            Border queue = Glass(1098, 136, 308, 1100, 24); _operationPage.Children.Add(queue);
            Text(_operationPage, TaskLibraryTemplate, 1126, 162, 140, 28, 17, FontWeights.Bold, Colors.Text);
            Button refreshTaskButton = GlassButton("↻", 1346, 150, 44, 44, false);
            refreshTaskButton.Click += delegate { RefreshTaskList(); };
            _operationPage.Children.Add(refreshTaskButton);
            _taskScroller = HiddenScroller(260, 932);
            Canvas.SetLeft(_taskScroller, 1122);
            Canvas.SetTop(_taskScroller, 208);
            // One task panel per generator, switched through _taskList the same way as the draft
            // panels.
            _modelTaskList = new StackPanel { Width = 260 };
            _mainImageTaskList = new StackPanel { Width = 260 };
            _physicalImageTaskList = new StackPanel { Width = 260 };
            _detailTaskList = new StackPanel { Width = 260 };
            _videoTaskList = new StackPanel { Width = 260 };
            _taskList = _modelTaskList;
            _taskScroller.Content = _taskList;
            _operationPage.Children.Add(_taskScroller);
            Button taskDown = GlassButton("↓", 1226, 1156, 48, 32, false);
            taskDown.Click += delegate { ScrollDown(_taskScroller); };
            _operationPage.Children.Add(taskDown);
            _videoQueryAllButton = GlassButton("\u5237\u65b0\u5168\u90e8", 1126, 1106, 220, 42, true);
            _videoQueryAllButton.FontSize = 13;
            // Starts collapsed; it only queries submitted video tasks, so it is hidden until it is
            // made visible elsewhere.
            _videoQueryAllButton.Visibility = Visibility.Collapsed;
            _videoQueryAllButton.Click += delegate { QueryAllSubmittedVideoTasks(); };
            _operationPage.Children.Add(_videoQueryAllButton);
            Button clear = GlassButton(ClearCompletedTemplate, 1126, 1188, 220, 46, false);
            clear.Click += delegate { ClearFinishedTasks(); };
            _operationPage.Children.Add(clear);
            // 生成器通过切换元素可见性复用这一套左中右面板，避免重复维护结构。
            CaptureModelGeneratorCenter();
            BuildDetailGeneratorCenter();
            BuildMainImageGeneratorCenter();
            BuildPhysicalImageGeneratorCenter();
            BuildVideoGeneratorCenter();
            ShowModelGenerator();
        }
        /// <summary>
        /// Records which page children belong to the model generator's middle column by their
        /// Canvas.Left: a start button at 410 is included, the task scroller at 1122 and the draft
        /// scroller at 56 are not.
        /// </summary>
        private void CaptureModelGeneratorCenter()
        {
            _modelGeneratorCenterElements.Clear();
            foreach (UIElement child in _operationPage.Children)
            {
                double x = Canvas.GetLeft(child);
                // Children with no left coordinate read NaN and are treated as 0, which keeps them
                // out of the list; the generator canvases added later are such children.
                if (double.IsNaN(x)) x = 0;
                if (x >= 320 && x < 1096) _modelGeneratorCenterElements.Add(child);
            }
        }
        // 细节图生成器的中间列使用独立画布。
        private void BuildDetailGeneratorCenter()
        {
            // Hidden until the detail generator is chosen; z-index 4 draws it above page children
            // left at the default z-index, such as the model generator's middle controls.
            _detailGeneratorCenter = new Canvas { Visibility = Visibility.Collapsed };
            WinPanel.SetZIndex(_detailGeneratorCenter, 4);
            _operationPage.Children.Add(_detailGeneratorCenter);

            Border reference = Glass(324, 136, 762, 744, 22);
            _detailGeneratorCenter.Children.Add(reference);
            // Vertical divider at x 686 between the reference column and the plan column on the
            // right.
            AddDetailLine(686, 160, 1, 690);
            Text(_detailGeneratorCenter, "参考图", 354, 164, 120, 30, 18, FontWeights.Bold, Colors.Text);
            Button recognize = GlassButton(detailAiRecognition, 506, 158, 170, 38, false);
            recognize.FontSize = 14;
            recognize.Click += delegate { StartDetailAiRecognition(); };
            _detailGeneratorCenter.Children.Add(recognize);
            Text(_detailGeneratorCenter, PersonTemplate, 354, 222, 130, 24, 14, FontWeights.SemiBold, Colors.Text);
            _detailModelSlots.Clear();
            // Four person slots on one row, 84 apart.
            AddDetailModelSlot("人物正面图", 354, 254);
            AddDetailModelSlot("人物侧面图", 438, 254);
            AddDetailModelSlot("人物白底图", 522, 254);
            AddDetailModelSlot("人物背面图", 606, 254);
            AddDetailLine(354, 456, 304, 1);
            Text(_detailGeneratorCenter, ProductTemplate, 354, 486, 130, 24, 14, FontWeights.SemiBold, Colors.Text);
            _detailClothingFrontSlot = new ImageSlot("衣服正面图", 82, 82);
            // Clothing slot changes save first and then refresh the detail reference options, so
            // those options follow the current pictures.
            _detailClothingFrontSlot.PathChanged += delegate { SaveOperationStateSafe(); RefreshDetailReferenceOptions(); };
            AddSlot(_detailGeneratorCenter, _detailClothingFrontSlot, 354, 522);
            _detailClothingBackSlot = new ImageSlot("衣服背面图", 82, 82);
            _detailClothingBackSlot.PathChanged += delegate { SaveOperationStateSafe(); RefreshDetailReferenceOptions(); };
            AddSlot(_detailGeneratorCenter, _detailClothingBackSlot, 456, 522);
            _detailClothingDetailSlots.Clear();
            // Product detail slots fill the third place of the clothing row and then a second row
            // at y 630, giving a 3-by-2 grid together with the front and back slots.
            AddDetailClothingSlot("产品细节图1", 558, 522);
            AddDetailClothingSlot("产品细节图2", 354, 630);
            AddDetailClothingSlot("产品细节图3", 456, 630);
            AddDetailClothingSlot("产品细节图4", 558, 630);

            Text(_detailGeneratorCenter, "生成方案", 704, 164, 120, 30, 18, FontWeights.Bold, Colors.Text);
            _detailStyleNameBox = Input(NoneTemplate);
            // Field rows are 48 apart, starting at y 204; the fourth-row position at y 300 is
            // taken by the color-group label and inputs.
            DetailFieldRow(StyleNameTemplate, _detailStyleNameBox, 204, 264);
            _detailSkuBox = Input(NoneTemplate);
            DetailFieldRow(PhysicalModelSkuTemplate, _detailSkuBox, 252, 264);
            Text(_detailGeneratorCenter, DetailColorGroupsTemplate, 704, 312, 76, 26, 15, FontWeights.SemiBold, Colors.Text);
            AddDetailColorInput(806, 306, NoneTemplate);
            AddDetailColorInput(806, 306, NoneTemplate);
            AddDetailColorInput(806, 306, NoneTemplate);
            AddDetailColorInput(806, 306, NoneTemplate);
            _detailFabricBox = Input(NoneTemplate);
            DetailFieldRow(FabricPositionTemplate, _detailFabricBox, 348, 264);
            _detailHighlightsBox = Input(NoneTemplate);
            DetailFieldRow(DetailHighlightsTemplate, _detailHighlightsBox, 396, 264);
            _detailSizeRangeBox = Input(PhysicalModelSkuTemplate);
            ApplySingleLineHint(_detailSizeRangeBox, PhysicalModelSkuTemplate);
            // Records that the user edited the size range. PreviewTextInput does not fire for
            // Backspace, Delete or Space, so the key handler below sets the same flag for those
            // keys.
            _detailSizeRangeBox.PreviewTextInput += delegate { _detailSizeRangeTyped = true; };
            _detailSizeRangeBox.PreviewKeyDown += delegate (object sender, KeyEventArgs e)
            { if (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Space) _detailSizeRangeTyped = true; };
            // Every size-range change updates the size-mode look and rebuilds the size table
            // before saving, so the table and the saved state match the text.
            _detailSizeRangeBox.TextChanged += delegate { UpdateDetailSizeModeVisual(); RebuildDetailSizeTable(); SaveOperationStateSafe(); };
            DetailSizeInfoRow(444);
            Text(_detailGeneratorCenter, SizeGroupTemplate, 704, 496, 160, 26, 15, FontWeights.SemiBold, Colors.Text);
            _detailSizeTable = new Canvas();
            Canvas.SetLeft(_detailSizeTable, 704);
            Canvas.SetTop(_detailSizeTable, 526);
            _detailGeneratorCenter.Children.Add(_detailSizeTable);
            // First build of the size table, once its canvas is in place, because the TextChanged
            // handler only runs on later edits.
            RebuildDetailSizeTable();
            _detailRequirementText = Input(NoneTemplate);
            Text(_detailGeneratorCenter, ImportantDetailsTemplate, 704, 800, 140, 26, 15, FontWeights.SemiBold, Colors.Text);
            Place(_detailGeneratorCenter, _detailRequirementText, 704, 826, 366, 40);
            // Z-index 20 draws the requirement box above siblings on the detail canvas that have a
            // lower z-index.
            WinPanel.SetZIndex(_detailRequirementText, 20);

            Border scene = Glass(324, 896, 762, 372, 22);
            _detailGeneratorCenter.Children.Add(scene);
            Text(_detailGeneratorCenter, ShootingSceneTemplate, 354, 924, 220, 30, 18, FontWeights.Bold, Colors.Text);
            BuildDetailBoardSelectors();
            Button newDraft = GlassButton(NewTaskTemplate, 394, 1198, 220, 48, false);
            newDraft.Click += delegate { NewDetailDraftTask(); };
            _detailGeneratorCenter.Children.Add(newDraft);
            // Same mouse-press start pattern as the model start button: no focus, Enter and Space
            // swallowed, generation started on mouse press with capture released.
            _detailStartButton = GlassButton(GenerateOneTemplate, 646, 1198, 300, 48, true);
            _detailStartButton.Focusable = false;
            _detailStartButton.IsTabStop = false;
            _detailStartButton.PreviewKeyDown += delegate (object sender, KeyEventArgs e)
            { if (e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Space) e.Handled = true; };
            _detailStartButton.PreviewMouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs e)
            { e.Handled = true; Mouse.Capture(null); StartDetailGenerationFromMouse(); };
            _detailGeneratorCenter.Children.Add(_detailStartButton);
            BuildDetailAiOverlay();
            // Autosave for the detail controls is attached last, after every detail control
            // exists.
            AttachDetailStateAutosave();
        }
        /// <summary>
        /// Builds the main-image generator's hidden canvas: nine reference slots in a 3-by-3 grid,
        /// an SKU box, a canvas that holds the editable image-type rows, and buttons for a new
        /// draft and for generation.
        /// </summary>
        private void BuildMainImageGeneratorCenter()
        {
            _mainImageGeneratorCenter = new Canvas { Visibility = Visibility.Collapsed };
            WinPanel.SetZIndex(_mainImageGeneratorCenter, 4);
            _operationPage.Children.Add(_mainImageGeneratorCenter);
            Border reference = Glass(324, 136, 762, 430, 22);
            _mainImageGeneratorCenter.Children.Add(reference);
            Text(_mainImageGeneratorCenter, "商品参考图", 354, 164, 180, 30, 18, FontWeights.Bold, Colors.Text);
            Text(_mainImageGeneratorCenter, "影响SKU、标题与尺码表可用的数据", 520, 168, 420, 24, 13, FontWeights.Normal, Colors.Muted);
            _mainImageSlots.Clear();
            // Slot grid: index % 3 picks the column 230 apart and index / 3 picks the row 112
            // apart, so index 4 lands at x 584, y 326; labels are DazhongTemplate followed by 1 to
            // 9.
            for (int index = 0; index < 9; index++)
            {
                int col = index % 3, rowIndex = index / 3;
                AddMainImageSlot(DazhongTemplate + (index + 1), 354 + col * 230, 214 + rowIndex * 112);
            }
            Border config = Glass(324, 586, 762, 682, 22);
            _mainImageGeneratorCenter.Children.Add(config);
            Text(_mainImageGeneratorCenter, AiConfigTemplate, 354, 614, 120, 30, 18, FontWeights.Bold, Colors.Text);
            Text(_mainImageGeneratorCenter, "不依赖右侧视频任务已保存参考图", 462, 619, 520, 24, 13, FontWeights.Normal, Colors.Muted);
            Text(_mainImageGeneratorCenter, PhysicalModelSkuTemplate, 898, 619, 42, 24, 13, FontWeights.SemiBold, Colors.Text);
            _mainImageSkuBox = Input(NoneTemplate); _mainImageSkuBox.FontSize = 12.5;
            _mainImageSkuBox.TextChanged += delegate { SaveOperationStateSafe(); };
            Place(_mainImageGeneratorCenter, _mainImageSkuBox, 936, 612, 124, 34);
            // Fixed-size holder for the image-type rows, which RebuildMainImageRows redraws
            // whenever the row list changes.
            _mainImageRowsCanvas = new Canvas { Width = 706, Height = 464 };
            Canvas.SetLeft(_mainImageRowsCanvas, 354); Canvas.SetTop(_mainImageRowsCanvas, 662);
            _mainImageGeneratorCenter.Children.Add(_mainImageRowsCanvas);
            _mainImageRows.Clear();
            // 默认只给用户一行。
            AddMainImageRow();
            Button newDraft = GlassButton(NewTaskTemplate, 394, 1198, 220, 48, false);
            newDraft.Click += delegate { NewMainImageDraftTask(); };
            _mainImageGeneratorCenter.Children.Add(newDraft);
            Button start = GlassButton(mainImageGenerateCopyTemplate, 646, 1198, 300, 48, true);
            start.Focusable = false;
            start.IsTabStop = false;
            start.PreviewKeyDown += delegate (object sender, KeyEventArgs e)
            { if (e.Key == Key.Return || e.Key == Key.Enter || e.Key == Key.Space) e.Handled = true; };
            // Same mouse-press start pattern as the other generators, here calling
            // StartMainImageGenerationFromMouse.
            start.PreviewMouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs e)
            { e.Handled = true; Mouse.Capture(null); StartMainImageGenerationFromMouse(); };
            _mainImageGeneratorCenter.Children.Add(start);
        }
        private static readonly string mainImageGenerateCopyTemplate = "\u751f\u6210\u56fe\u7247";
        // The generator pages' labels and items hidden in the window's string table: each is its
        // own name, except the generator names (the vocabulary of _activeGenerator), the ratio
        // items (the "W:H" that TryParseRatio, the image routes and the main-image ratio menu
        // read, taken from the settings' ratio list), the item ClearOperationInputs selects, and
        // the empty text that the Clear*Inputs methods also give the boxes.
        private const string NormalTemplate = "Detail", MainImageTemplate = "MainImage", PhysicalImageTemplate = "PhysicalImage", VideoTemplate = "Video";
        /// <summary>
        /// Ratio constants in "W:H" form; Square is also the ratio every new main-image row starts
        /// with.
        /// </summary>
        private const string Square = "1:1", Portrait = "9:16", Landscape = "16:9", PhysicalTwo = "4:5", PhysicalThree = "3:4", PhysicalFour = "3:2";
        private const string FemaleTemplate = "\u5973", NoneTemplate = "";
        private const string AgeTemplate = "AgeTemplate", AiConfigTemplate = "AiConfigTemplate", BackupApi = "BackupApi";
        private const string BoyTemplate = "BoyTemplate", ClearCompletedTemplate = "ClearCompletedTemplate";
        private const string DazhongTemplate = "DazhongTemplate", DefaultStyleTemplate = "DefaultStyleTemplate";
        private const string DetailColorGroupsTemplate = "DetailColorGroupsTemplate";
        private const string DetailEightTemplate = "DetailEightTemplate", DetailEnabledTemplate = "DetailEnabledTemplate";
        private const string DetailFiveTemplate = "DetailFiveTemplate", DetailFourTemplate = "DetailFourTemplate";
        private const string DetailHighlightsTemplate = "DetailHighlightsTemplate";
        private const string DetailNineTemplate = "DetailNineTemplate", DetailOneTemplate = "DetailOneTemplate";
        private const string DetailOneTemplateTemplate = "DetailOneTemplateTemplate";
        private const string DetailSevenTemplate = "DetailSevenTemplate", DetailSixTemplate = "DetailSixTemplate";
        private const string DetailTemplate = "DetailTemplate", DetailTenTemplate = "DetailTenTemplate";
        private const string DetailThreeTemplate = "DetailThreeTemplate", DetailTwoTemplate = "DetailTwoTemplate";
        private const string DetailTwoTemplateTemplate = "DetailTwoTemplateTemplate";
        private const string FabricPositionTemplate = "FabricPositionTemplate", GenerateOneTemplate = "GenerateOneTemplate";
        private const string GirlTemplate = "GirlTemplate", ImportantDetailsTemplate = "ImportantDetailsTemplate";
        private const string MainImageCountTemplate = "MainImageCountTemplate", MaleTemplate = "MaleTemplate";
        private const string NegativePromptNoneTemplate = "NegativePromptNoneTemplate";
        private const string NegativePromptTemplate = "NegativePromptTemplate", NewTaskTemplate = "NewTaskTemplate";
        private const string NextApi = "NextApi", PackageApi = "PackageApi", PersonTemplate = "PersonTemplate";
        private const string PhysicalModelSkuTemplate = "PhysicalModelSkuTemplate", ProductTemplate = "ProductTemplate";
        private const string RequiredReferencesTemplate = "RequiredReferencesTemplate";
        private const string ShootingSceneTemplate = "ShootingSceneTemplate", SingleModelTemplate = "SingleModelTemplate";
        private const string SizeGroupTemplate = "SizeGroupTemplate", StartTemplate = "StartTemplate";
        private const string StyleNameTemplate = "StyleNameTemplate", TargetModelTypeTemplate = "TargetModelTypeTemplate";
        private const string TaskLibraryTemplate = "TaskLibraryTemplate", TwoModelTemplate = "TwoModelTemplate";
        private const string VariableTemplatesTemplate = "VariableTemplatesTemplate";
        private const string detailAiRecognition = "detailAiRecognition";

        /// <summary>
        /// Creates a 190-by-90 reference slot, keeps it in _mainImageSlots in creation order, and
        /// places it on the main-image canvas; a path change refreshes the main-image reference
        /// options before saving.
        /// </summary>
        private void AddMainImageSlot(string label, double x, double y)
        {
            ImageSlot slot = new ImageSlot(label, 190, 90);
            slot.PathChanged += delegate { RefreshMainImageReferenceOptions(); SaveOperationStateSafe(); };
            _mainImageSlots.Add(slot);
            AddSlot(_mainImageGeneratorCenter, slot, x, y);
        }
        // 新增一行图片类型。
        private void AddMainImageRow()
        {
            // Index is 1-based: with two rows already present, the new row gets 3. Defaults are no
            // reference tag, the square ratio and AI copy off.
            MainImageRowUi row = new MainImageRowUi();
            row.Index = _mainImageRows.Count + 1;
            row.ReferenceTag = NoneTemplate;
            row.RatioTag = Square;
            row.AiCopy = false;
            // Existing rows take their on-screen values before the list grows, because
            // RebuildMainImageRows redraws every row from the data.
            SyncMainImageRowTags();
            _mainImageRows.Add(row);
            RebuildMainImageRows();
            SaveOperationStateSafe();
        }
        // 删除指定行。至少保留一行，否则提示。
        private void RemoveMainImageRow(int index)
        {
            // 重建前把界面值落回数据，避免用户刚输入的提示词丢失。
            SyncMainImageRowTags();
            // Removal is refused while only one row exists; the sync above still runs in that
            // case.
            if (_mainImageRows.Count <= 1)
            {
                MessageBox.Show("删除图片类型至少保留一个", "提示");
                return;
            }
            // index here is the 0-based list position, unlike the 1-based row.Index; positions
            // outside the list are ignored without a message.
            if (index < 0 || index >= _mainImageRows.Count) return;
            _mainImageRows.RemoveAt(index);
            RebuildMainImageRows();
            SaveOperationStateSafe();
        }
    }
}
