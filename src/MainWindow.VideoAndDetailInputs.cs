/*
 * Builds the video generator's canvas and the detail generator's input rows, and keeps their
 * on-screen image slots, shot paths, size-mode choice and color list consistent with one another.
 * BuildVideoGeneratorCenter lays out the batch, requirement, script and grid panels, and wires
 * each button to its handler. The slot helpers register each ImageSlot in its own list and call
 * SaveOperationStateSafe whenever a slot's path changes. The video preview slots, _videoShotPaths
 * and _videoPreviewSelectButtons grow together, so one index refers to the same shot in all three.
 * The size-mode and color helpers read and write _detailSizeRangeBox and the color text boxes,
 * then rebuild or save dependent state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WinForms = System.Windows.Forms;
using vg;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the video page as a collapsed canvas on _operationPage and places every control
        /// at fixed coordinates. Stacked glass panels hold the step sections, one below the next.
        /// </summary>
        private void BuildVideoGeneratorCenter()
        {
            // The canvas starts hidden. ZIndex 4 orders it against the other children of
            // _operationPage.
            _videoGeneratorCenter = new Canvas { Visibility = Visibility.Collapsed };
            Panel.SetZIndex(_videoGeneratorCenter, 4);
            _operationPage.Children.Add(_videoGeneratorCenter);

            Border card = Glass(324, 136, 762, 1160, 24);
            _videoGeneratorCenter.Children.Add(card);
            Border batch = Glass(344, 164, 713, 168, 18);
            _videoGeneratorCenter.Children.Add(batch);
            VideoStepTitle(vg.abn.Ct(), vg.abn.CU(), 364, 178);
            // Clearing first means a second build does not append a new set of slots to stale
            // ones. The five batch slots then sit 136 apart, from x 364 to 908.
            _videoSlots.Clear();
            AddVideoSlot(vg.abn.CU(), 364, 208);
            AddVideoSlot(vg.abn.CU(), 500, 208);
            AddVideoSlot(vg.abn.CU(), 636, 208);
            AddVideoSlot(vg.abn.CU(), 772, 208);
            AddVideoSlot(vg.abn.CU(), 908, 208);

            Border requirementPanel = Glass(344, 342, 713, 154, 18);
            _videoGeneratorCenter.Children.Add(requirementPanel);
            VideoStepTitle(vg.abn.Cu(), vg.abn.CV(), 364, 358);
            _videoRequirementText = NoScrollTextArea(vg.abn.Cv());
            Place(_videoGeneratorCenter, _videoRequirementText, 360, 386, 672, 62);
            _videoRatioBox = Combo(new[] { vg.abn.bB(), vg.abn.CW() }, vg.abn.bB());
            _videoRatioBox.FontSize = 12;
            Text(_videoGeneratorCenter, vg.abn.Cw(), 360, 459, 70, 24, 12, FontWeights.SemiBold, Colors.Muted);
            Place(_videoGeneratorCenter, _videoRatioBox, 430, 455, 104, 36);
            Text(_videoGeneratorCenter, vg.abn.CX(), 550, 459, 42, 24, 12, FontWeights.SemiBold, Colors.Muted);
            _videoResolutionBox = Combo(new[] { vg.abn.Cx(), vg.abn.CY() }, vg.abn.CY());
            _videoResolutionBox.FontSize = 12;
            Place(_videoGeneratorCenter, _videoResolutionBox, 590, 455, 96, 36);
            Text(_videoGeneratorCenter, vg.abn.bd(), 704, 459, 42, 24, 12, FontWeights.SemiBold, Colors.Muted);
            _videoSkuBox = Input(vg.abn.a());
            _videoSkuBox.FontSize = 12;
            Place(_videoGeneratorCenter, _videoSkuBox, 744, 455, 118, 36);
            _videoScriptButton = GlassButton(vg.abn.Cy(), 878, 455, 154, 36, true);
            _videoScriptButton.FontSize = 12;
            _videoScriptButton.Click += delegate { GenerateVideoScriptFromUi(false); };
            _videoGeneratorCenter.Children.Add(_videoScriptButton);
            // The task id box and the query button are created and wired but stay collapsed. The
            // query button sits at 0,0 on the canvas.
            _videoTaskIdBox = Input(vg.abn.a());
            _videoTaskIdBox.Visibility = Visibility.Collapsed;
            _videoQueryButton = GlassButton(vg.abn.CZ(), 0, 0, 118, 40, false);
            _videoQueryButton.Visibility = Visibility.Collapsed;
            _videoQueryButton.Click += delegate { QueryVideoTaskFromUi(); };
            _videoGeneratorCenter.Children.Add(_videoQueryButton);
            Border improvePanel = Glass(344, 510, 713, 140, 18);
            _videoGeneratorCenter.Children.Add(improvePanel);
            VideoStepTitle(vg.abn.Cz(), vg.abn.cA(), 364, 526);
            // The editable script box starts collapsed at a 1×1 spot. Its status button, further
            // down, is the control that shows it.
            _videoScriptText = TextArea(vg.abn.a());
            _videoScriptText.IsReadOnly = false;
            _videoScriptText.AcceptsReturn = true;
            _videoScriptText.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            EnableTextBoxMouseWheelScroll(_videoScriptText);
            _videoScriptText.Visibility = Visibility.Collapsed;
            Place(_videoGeneratorCenter, _videoScriptText, 0, 0, 1, 1);
            // The fill shares the track's left and top and starts at width 0. Because it is added
            // to the canvas after the track at the same ZIndex, it draws over the track as its
            // width grows.
            Border progressTrack = new Border { Width = 478, Height = 14, CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Color.FromRgb(231, 225, 230)), Effect = null };
            Canvas.SetLeft(progressTrack, 360);
            Canvas.SetTop(progressTrack, 568);
            _videoGeneratorCenter.Children.Add(progressTrack);
            _videoScriptProgressFill = new Border { Width = 0, Height = 14, CornerRadius = new CornerRadius(7), Background = DiagonalBrush(Color.FromRgb(241, 211, 143), Colors.Primary, Color.FromRgb(184, 135, 57)), Effect = null };
            Canvas.SetLeft(_videoScriptProgressFill, 360);
            Canvas.SetTop(_videoScriptProgressFill, 568);
            _videoGeneratorCenter.Children.Add(_videoScriptProgressFill);
            _videoScriptStatusButton = GlassButton(vg.abn.aA(), 860, 556, 172, 38, false);
            _videoScriptStatusButton.FontSize = 12;
            // A click opens the editor only while _videoScriptState equals the value from
            // vg.abn.FT(). In any other state the button does nothing.
            _videoScriptStatusButton.Click += delegate { if (_videoScriptState == vg.abn.FT()) ShowVideoScriptEditor(); };
            _videoGeneratorCenter.Children.Add(_videoScriptStatusButton);
            _videoScriptImproveText = Input(vg.abn.a());
            ApplySingleLineHint(_videoScriptImproveText, vg.abn.ca());
            Place(_videoGeneratorCenter, _videoScriptImproveText, 486, 604, 352, 34);
            Button videoGridGenerateButton = GlassButton(vg.abn.cB(), 360, 604, 112, 34, true);
            videoGridGenerateButton.FontSize = 12;
            videoGridGenerateButton.Click += delegate { GenerateVideoGridFromUi(false); };
            _videoGeneratorCenter.Children.Add(videoGridGenerateButton);
            Button videoScriptImproveButton = GlassButton(vg.abn.cb(), 858, 604, 174, 34, false);
            videoScriptImproveButton.FontSize = 12;
            videoScriptImproveButton.Click += delegate { GenerateVideoScriptFromUi(true); };
            _videoGeneratorCenter.Children.Add(videoScriptImproveButton);

            Border gridPanel = Glass(344, 664, 713, 604, 18);
            _videoGeneratorCenter.Children.Add(gridPanel);
            VideoStepTitle(vg.abn.cC(), vg.abn.cc(), 364, 680);
            // These three lists are cleared together because AddVideoPreviewSlot appends to all of
            // them, and their indexes must line up.
            _videoPreviewSlots.Clear();
            _videoPreviewSelectButtons.Clear();
            _videoShotPaths.Clear();
            // Six preview slots form a 3×2 grid. Columns are 260 apart (360, 620, 880) and rows
            // are 216 apart (714, 930).
            AddVideoPreviewSlot(vg.abn.Ct(), 360, 714);
            AddVideoPreviewSlot(vg.abn.Cu(), 620, 714);
            AddVideoPreviewSlot(vg.abn.Cz(), 880, 714);
            AddVideoPreviewSlot(vg.abn.cC(), 360, 930);
            AddVideoPreviewSlot(vg.abn.cD(), 620, 930);
            AddVideoPreviewSlot(vg.abn.cd(), 880, 930);
            _videoGridSlot = new ImageSlot(vg.abn.cE(), 1, 1) { Visibility = Visibility.Collapsed };
            AddSlot(_videoGeneratorCenter, _videoGridSlot, 0, 0);
            _videoSubmitButton = GlassButton(vg.abn.ce(), 360, 1202, 112, 34, true);
            _videoSubmitButton.FontSize = 12;
            _videoSubmitButton.Click += delegate { SubmitConfirmedVideo(); };
            _videoGeneratorCenter.Children.Add(_videoSubmitButton);
            _videoGridImproveText = Input(vg.abn.a());
            ApplySingleLineHint(_videoGridImproveText, vg.abn.cF());
            Place(_videoGeneratorCenter, _videoGridImproveText, 486, 1202, 352, 34);
            _videoGridImproveText.Visibility = Visibility.Collapsed;
            Button videoGridNewButton = GlassButton(vg.abn.cf(), 858, 1202, 174, 34, false);
            videoGridNewButton.FontSize = 12;
            videoGridNewButton.Click += delegate { NewVideoDraftTask(); };
            _videoGeneratorCenter.Children.Add(videoGridNewButton);
            _videoStatusText = CreateText(vg.abn.cG(), 360, 1248, 672, 28, 12, FontWeights.Normal, Colors.Muted);
            _videoGeneratorCenter.Children.Add(_videoStatusText);
            // These two calls come after every control on the page has been created and assigned
            // to its field.
            SetVideoScriptState(vg.abn.aA());
            AttachVideoStateAutosave();
        }

        /// <summary>
        /// Each batch slot is 116×94. Any path change saves the operation state.
        /// </summary>
        private void AddVideoSlot(string label, double x, double y)
        {
            ImageSlot slot = new ImageSlot(label, 116, 94);
            slot.PathChanged += delegate { SaveOperationStateSafe(); };
            _videoSlots.Add(slot);
            AddSlot(_videoGeneratorCenter, slot, x, y);
        }

        /// <summary>
        /// Builds one 150×200 shot preview with its own select button, and extends the shot lists
        /// by one entry.
        /// </summary>
        private void AddVideoPreviewSlot(string label, double x, double y)
        {
            ImageSlot slot = new ImageSlot(label, 150, 200);
            // Clicking the slot sends its path to OpenImagePreview, and AllowChooseOnClick is
            // switched off for these slots.
            slot.AllowChooseOnClick = false;
            slot.ClickAction = delegate(string path) { OpenImagePreview(path); };
            // The index is read before the slot is added, so the first slot gets 0 and the sixth
            // gets 5. The PathChanged handler and the select button both capture it.
            int shotIndex = _videoPreviewSlots.Count;
            slot.PathChanged += delegate
            {
                // The guard keeps a slot from writing past the end of a shorter list.
                if (shotIndex < _videoShotPaths.Count) _videoShotPaths[shotIndex] = slot.Path;
                SaveOperationStateSafe();
            };
            _videoPreviewSlots.Add(slot);
            // This matching entry keeps _videoShotPaths the same length as _videoPreviewSlots.
            _videoShotPaths.Add(vg.abn.a());
            AddSlot(_videoGeneratorCenter, slot, x, y);
            // At x+92 the 48-wide button ends 140 in, which leaves a 10px margin inside the
            // 150-wide slot. ZIndex 12 keeps it above the slot image.
            Button select = GlassButton(vg.abn.cg(), x + 92, y + 10, 48, 26, false);
            select.FontSize = 11;
            select.Click += delegate { SelectVideoShotImage(shotIndex); };
            Panel.SetZIndex(select, 12);
            _videoPreviewSelectButtons.Add(select);
            _videoGeneratorCenter.Children.Add(select);
        }

        /// <summary>
        /// Model detail slots are 56×132 and are added to _operationPage rather than to the video
        /// canvas.
        /// </summary>
        private void AddModelDetailSlot(string label, double x, double y)
        {
            ImageSlot slot = new ImageSlot(label, 56, 132);
            slot.PathChanged += delegate { SaveOperationStateSafe(); };
            _modelDetailSlots.Add(slot);
            AddSlot(_operationPage, slot, x, y);
        }

        private List<string> ModelDetailPaths()
        {
            return DetailSlotPaths(_modelDetailSlots);
        }

        /// <summary>
        /// Returns the first path, in slot order, that is not blank and exists on disk. For
        /// example, with ["", "gone.jpg", "b.jpg"] where only b.jpg exists, it returns "b.jpg". If
        /// nothing qualifies, it returns the value from vg.abn.a().
        /// </summary>
        private string FirstModelDetailPath()
        {
            foreach (string path in ModelDetailPaths())
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) return path;
            }
            return vg.abn.a();
        }

        /// <summary>
        /// Collects the existing detail images and has ModelDetailReferenceProcessor.Build combine
        /// them into one output file. It returns Build's result, not jpgPath.
        /// </summary>
        private string PrepareModelDetailReference()
        {
            List<string> paths = new List<string>();
            foreach (string path in ModelDetailPaths())
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) paths.Add(path);
            }
            // With no usable images it returns before creating the output directory or logging
            // anything.
            if (paths.Count == 0) return vg.abn.a();
            string outputDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, vg.abn.cH());
            Directory.CreateDirectory(outputDir);
            // The file name joins a timestamp with the first 8 characters of a new GUID. Two calls
            // that land on the same timestamp therefore still get different names.
            string jpgPath = System.IO.Path.Combine(outputDir, vg.abn.ch() + DateTime.Now.ToString(vg.abn.cI()) + vg.abn.ci() + Guid.NewGuid().ToString(vg.abn.BB()).Substring(0, 8) + vg.abn.cJ());
            ApiDebugLogger.Log(vg.abn.cj(), vg.abn.cK() + paths.Count + vg.abn.ck() + string.Join(vg.abn.c(), paths.ToArray()) + vg.abn.cL() + jpgPath);
            try
            {
                string result = ModelDetailReferenceProcessor.Build(paths, jpgPath);
                ApiDebugLogger.Log(vg.abn.cl(), vg.abn.cM() + result);
                return result;
            }
            catch (Exception exception)
            {
                ApiDebugLogger.Log(vg.abn.cm(), vg.abn.cN() + string.Join(vg.abn.c(), paths.ToArray()) + vg.abn.ax() + exception);
                // The early return above guarantees that paths has at least one entry, so paths[0]
                // is always valid here. The original exception is kept as the inner exception.
                throw new InvalidOperationException(vg.abn.cn() + paths[0], exception);
            }
        }

        /// <summary>
        /// Draws a 24×24 dark rounded badge holding the step number, with the title placed 36 to
        /// its right and 2 higher.
        /// </summary>
        private void VideoStepTitle(string number, string title, double x, double y)
        {
            Border circle = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.FromRgb(74, 82, 96)), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 315, Opacity = 0.28, Color = Color.FromRgb(180, 180, 180) } };
            TextBlock numberText = new TextBlock { Text = number, FontFamily = AppleChineseFont, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            circle.Child = numberText;
            Canvas.SetLeft(circle, x);
            Canvas.SetTop(circle, y);
            _videoGeneratorCenter.Children.Add(circle);
            Text(_videoGeneratorCenter, title, x + 36, y - 2, 220, 30, 18, FontWeights.Bold, Colors.Text);
        }

        /// <summary>
        /// Model slots refresh the detail reference options after saving. Clothing slots do the
        /// same, so every path change in either list updates those options.
        /// </summary>
        private void AddDetailModelSlot(string label, double x, double y)
        {
            ImageSlot slot = new ImageSlot(label, 72, 94);
            slot.PathChanged += delegate { SaveOperationStateSafe(); RefreshDetailReferenceOptions(); };
            _detailModelSlots.Add(slot);
            AddSlot(_detailGeneratorCenter, slot, x, y);
        }

        private void AddDetailClothingSlot(string label, double x, double y)
        {
            ImageSlot slot = new ImageSlot(label, 82, 82);
            slot.PathChanged += delegate { SaveOperationStateSafe(); RefreshDetailReferenceOptions(); };
            _detailClothingDetailSlots.Add(slot);
            AddSlot(_detailGeneratorCenter, slot, x, y);
        }

        /// <summary>
        /// Draws a flat divider with a mostly transparent gray fill. The caller chooses its width
        /// and height, so it can be horizontal or vertical.
        /// </summary>
        private void AddDetailLine(double x, double y, double w, double h)
        {
            Border line = new Border { Width = w, Height = h, Background = new SolidColorBrush(Color.FromArgb(45, 120, 120, 120)) };
            Canvas.SetLeft(line, x);
            Canvas.SetTop(line, y);
            _detailGeneratorCenter.Children.Add(line);
        }

        /// <summary>
        /// The label sits at x 704, 6 below the row top, to line up with the 40-high input placed
        /// at x 806.
        /// </summary>
        private void DetailFieldRow(string label, TextBox input, double y, double inputWidth)
        {
            Text(_detailGeneratorCenter, label, 704, y + 6, 100, 26, 15, FontWeights.SemiBold, Colors.Text);
            Place(_detailGeneratorCenter, input, 806, y, inputWidth, 40);
        }

        /// <summary>
        /// Builds two radio-style choices: a numeric field at x 806, 152 wide, and a letter field
        /// at x 966, 104 wide. _detailSizeRangeBox must already exist, because it is used here
        /// without a null check.
        /// </summary>
        private void DetailSizeInfoRow(double y)
        {
            Text(_detailGeneratorCenter, vg.abn.cO(), 704, y + 7, 100, 26, 15, FontWeights.SemiBold, Colors.Text);
            Border field = new Border
            {
                Width = 152,
                Height = 40,
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Colors.Border),
                Background = new SolidColorBrush(Colors.SurfaceSubtle),
                Cursor = Cursors.Hand
            };
            // Handled is set in the preview handler, so the press does not go on to other
            // mouse-button handlers. Clicking the numeric field selects the mode given by
            // vg.abn.CB().
            field.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; SelectDetailSizeMode(vg.abn.CB()); };
            Canvas.SetLeft(field, 806);
            Canvas.SetTop(field, y);
            _detailGeneratorCenter.Children.Add(field);
            // Each outer 14px dot has a 6px inner dot offset by 4 on both axes, which centers it.
            // For example, 814+4 gives 818 and y+13+4 gives y+17.
            _detailSizeNumericDot = new Ellipse { Width = 14, Height = 14 };
            Canvas.SetLeft(_detailSizeNumericDot, 814);
            Canvas.SetTop(_detailSizeNumericDot, y + 13);
            _detailGeneratorCenter.Children.Add(_detailSizeNumericDot);
            _detailSizeNumericInnerDot = new Ellipse { Width = 6, Height = 6 };
            Canvas.SetLeft(_detailSizeNumericInnerDot, 818);
            Canvas.SetTop(_detailSizeNumericInnerDot, y + 17);
            _detailGeneratorCenter.Children.Add(_detailSizeNumericInnerDot);
            _detailSizeRangeBox.FontSize = 15.5;
            _detailSizeRangeBox.FontWeight = FontWeights.SemiBold;
            _detailSizeRangeBox.Padding = new Thickness(6, 0, 6, 0);
            // The range box sits inside the numeric field, from 832 to 950, within the field's 806
            // to 958.
            Place(_detailGeneratorCenter, _detailSizeRangeBox, 832, y + 3, 118, 34);
            Border letterField = new Border
            {
                Width = 104,
                Height = 40,
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Colors.Border),
                Background = new SolidColorBrush(Colors.SurfaceSubtle),
                Cursor = Cursors.Hand
            };
            letterField.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; SelectDetailSizeMode(vg.abn.co()); };
            Canvas.SetLeft(letterField, 966);
            Canvas.SetTop(letterField, y);
            _detailGeneratorCenter.Children.Add(letterField);
            _detailSizeLetterDot = new Ellipse { Width = 14, Height = 14 };
            Canvas.SetLeft(_detailSizeLetterDot, 976);
            Canvas.SetTop(_detailSizeLetterDot, y + 13);
            _detailGeneratorCenter.Children.Add(_detailSizeLetterDot);
            _detailSizeLetterInnerDot = new Ellipse { Width = 6, Height = 6 };
            Canvas.SetLeft(_detailSizeLetterInnerDot, 980);
            Canvas.SetTop(_detailSizeLetterInnerDot, y + 17);
            _detailGeneratorCenter.Children.Add(_detailSizeLetterInnerDot);
            TextBlock letterLabel = new TextBlock
            {
                Text = vg.abn.co(),
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                FontFamily = AppleChineseFont,
                Foreground = new SolidColorBrush(Colors.Text),
                Cursor = Cursors.Hand
            };
            letterLabel.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; SelectDetailSizeMode(vg.abn.co()); };
            Canvas.SetLeft(letterLabel, 998);
            Canvas.SetTop(letterLabel, y + 8);
            _detailGeneratorCenter.Children.Add(letterLabel);
            // This layer covers the whole letter field. Its alpha-1 background is invisible but
            // still receives hits, and ZIndex 25 lifts it above the dots and the label. Clicks
            // anywhere in that area therefore select the letter mode.
            Border sizeHitLayer = new Border
            {
                Width = 104,
                Height = 40,
                Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)),
                Cursor = Cursors.Hand
            };
            sizeHitLayer.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { e.Handled = true; SelectDetailSizeMode(vg.abn.co()); };
            Canvas.SetLeft(sizeHitLayer, 966);
            Canvas.SetTop(sizeHitLayer, y);
            Panel.SetZIndex(sizeHitLayer, 25);
            _detailGeneratorCenter.Children.Add(sizeHitLayer);
            // Sets the dot colors once the dots exist, from the range box's current text.
            UpdateDetailSizeModeVisual();
        }

        /// <summary>
        /// The vg.abn.CB() value clears the range box and marks it untyped. Any other value is
        /// written into the box and marks it typed.
        /// </summary>
        private void SelectDetailSizeMode(string value)
        {
            if (value == vg.abn.CB())
            {
                _detailSizeRangeTyped = false;
                SetInputText(_detailSizeRangeBox, vg.abn.a());
            }
            else
            {
                _detailSizeRangeTyped = true;
                SetInputText(_detailSizeRangeBox, value);
            }
            // This must follow the box update, because the visual reads the box's text, not this
            // argument. The size table is then rebuilt and the state saved.
            UpdateDetailSizeModeVisual();
            RebuildDetailSizeTable();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Letter mode comes from IsDetailLetterSize applied to the range box text. In letter mode
        /// the letter pair shows as selected, otherwise the numeric pair does. Each null check lets
        /// this run before the row is built.
        /// </summary>
        private void UpdateDetailSizeModeVisual()
        {
            string value = _detailSizeRangeBox == null ? vg.abn.a() : (_detailSizeRangeBox.Text ?? vg.abn.a());
            bool letterMode = IsDetailLetterSize(value);
            SolidColorBrush selectedOuter = new SolidColorBrush(Color.FromRgb(90, 94, 101));
            SolidColorBrush unselectedOuter = new SolidColorBrush(Color.FromRgb(203, 213, 225));
            SolidColorBrush selectedInner = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Brush hiddenInner = Brushes.Transparent;
            if (_detailSizeNumericDot != null) _detailSizeNumericDot.Fill = letterMode ? unselectedOuter : selectedOuter;
            if (_detailSizeNumericInnerDot != null) _detailSizeNumericInnerDot.Fill = letterMode ? hiddenInner : selectedInner;
            if (_detailSizeLetterDot != null) _detailSizeLetterDot.Fill = letterMode ? selectedOuter : unselectedOuter;
            if (_detailSizeLetterInnerDot != null) _detailSizeLetterInnerDot.Fill = letterMode ? selectedInner : hiddenInner;
        }

        /// <summary>
        /// Adds at most four color pills. The left edge comes from the pill count, not from the
        /// caller alone: left = x + (count−1)×66, which is the 62px width plus a 4px gap. For
        /// example, the fourth pill at x 806 sits at 1004.
        /// </summary>
        private void AddDetailColorInput(double x, double y, string value)
        {
            if (_detailColorBoxes.Count >= 4) return;
            Border pill = new Border { Width = 62, Height = 36, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), BorderBrush = EdgeBrush(), Background = SurfaceBrush(), Effect = null };
            Canvas pillCanvas = new Canvas();
            pill.Child = pillCanvas;
            TextBox color = new TextBox { Text = value ?? vg.abn.a(), FontSize = 13.5, FontFamily = AppleChineseFont, Foreground = new SolidColorBrush(Colors.Text), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Template = PlainTextBoxTemplate(), Effect = null };
            Place(pillCanvas, color, 7, 6, 48, 24);
            _detailColorBoxes.Add(color);
            _detailColorPills.Add(pill);
            double left = x + (_detailColorPills.Count - 1) * 66;
            Canvas.SetLeft(pill, left);
            Canvas.SetTop(pill, y);
            _detailGeneratorCenter.Children.Add(pill);
            AttachTextSave(color);
        }

        /// <summary>
        /// Keeps the trimmed, non-blank entries, removes near-duplicates through
        /// NormalizeDetailColorParts, and joins the rest with the separator from vg.abn.Cl().
        /// </summary>
        private string DetailColorsText()
        {
            List<string> values = new List<string>();
            foreach (TextBox input in _detailColorBoxes)
            {
                if (input != null && !string.IsNullOrWhiteSpace(input.Text)) values.Add(input.Text.Trim());
            }
            return string.Join(vg.abn.Cl(), NormalizeDetailColorParts(values).ToArray());
        }

        /// <summary>
        /// Removes the old pills from the canvas and clears both lists first. Otherwise the
        /// four-pill cap in AddDetailColorInput would block the new inputs and the old pills would
        /// remain.
        /// </summary>
        private void RestoreDetailColors(string text)
        {
            foreach (Border pill in _detailColorPills) _detailGeneratorCenter.Children.Remove(pill);
            _detailColorPills.Clear();
            _detailColorBoxes.Clear();
            // Text is split on slash, ASCII or full-width comma, and ASCII or full-width
            // semicolon, with empty pieces dropped.
            string[] loaded = string.IsNullOrWhiteSpace(text) ? new string[0] : text.Split(new[] { '/', '，', ',', ';', '；' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> normalized = NormalizeDetailColorParts(loaded);
            // Always builds four inputs. The normalized colors fill them first and the rest get
            // the vg.abn.a() value. For example, two parts not judged similar fill pills one and
            // two and leave three and four padded.
            for (int i = 0; i < 4; i++)
            {
                AddDetailColorInput(806, 306, i < normalized.Count ? normalized[i].Trim() : vg.abn.a());
            }
        }

        /// <summary>
        /// Null input gives an empty list. Each part is trimmed and blank parts are skipped. A part
        /// similar to one already kept is dropped, so the earliest wins and order is preserved, and
        /// it stops once four values are kept.
        /// </summary>
        private static List<string> NormalizeDetailColorParts(IEnumerable<string> parts)
        {
            List<string> values = new List<string>();
            if (parts == null) return values;
            foreach (string part in parts)
            {
                string value = (part ?? vg.abn.a()).Trim();
                if (string.IsNullOrWhiteSpace(value)) continue;
                bool duplicated = false;
                foreach (string old in values)
                {
                    if (IsSimilarDetailColor(old, value))
                    {
                        duplicated = true;
                        break;
                    }
                }
                if (!duplicated) values.Add(value);
                if (values.Count >= 4) break;
            }
            return values;
        }
    }
}
