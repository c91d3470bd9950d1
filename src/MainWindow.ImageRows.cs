/*
 * Builds and maintains two editable row grids on the main window: one for main images and one for
 * background-removed images. In the main image grid, each row picks up to three loaded reference
 * slots and up to three ratios, with optional copy text and an AI-copy flag. In the background
 * grid, each row holds two processed photos, one ratio, and SKU, spec and color text. Each grid
 * keeps its data in row objects, and every rebuild clears the canvas and recreates all controls
 * from those objects. So the Sync methods must copy control values back into the rows before the
 * row list changes or a rebuild runs, and most changes end in SaveOperationStateSafe.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : System.Windows.Window
    {

        // ===================== MAIN IMAGE ROWS =====================

        private void RebuildMainImageRows()
        {
            // Rows are always rebuilt from scratch: all old controls are dropped and new ones are
            // created from the row objects, so nothing typed survives unless it was already copied
            // into the row.
            if (_mainImageRowsCanvas == null) return;
            _mainImageRowsCanvas.Children.Clear();

            const double rowHeight = 38;
            const double cardX = 0;
            const double titleX = cardX + 76;
            const double referenceX = cardX + 170;
            const double ratioX = cardX + 278;
            const double copyX = cardX + 392;
            const double aiCopyX = cardX + 558;

            // Rows are stacked 38 units apart from the top of the canvas, so the third row (i = 2)
            // sits at y = 76.
            for (int i = 0; i < _mainImageRows.Count; i++)
            {
                // The loop variable is copied because a C# for-loop variable is shared by all
                // iterations; without the copy, every button's lambda would see the final value of
                // i.
                int rowIndex = i;
                var row = _mainImageRows[i];
                // The shown number is 1-based and is reassigned on each rebuild, so titles
                // renumber after a row is removed.
                row.Index = rowIndex + 1;

                double cardY = rowIndex * rowHeight;

                var reset = GlassButton("−", 0, cardY + 2, 30, 30, false);
                reset.FontSize = 16;
                reset.FontWeight = System.Windows.FontWeights.Bold;
                reset.Click += (_, __) =>
                {
                    // Syncing first copies every row's live control values into its row object
                    // before the list changes.
                    SyncMainImageRowTags();
                    RemoveMainImageRow(rowIndex);
                };
                _mainImageRowsCanvas.Children.Add(reset);

                var add = GlassButton("+", 34, cardY + 2, 30, 30, false);
                add.FontSize = 16;
                // Only the first row shows "+". Hidden rather than Collapsed keeps the same layout
                // space on the other rows.
                add.Visibility = rowIndex == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                add.Click += (_, __) => AddMainImageRow();
                _mainImageRowsCanvas.Children.Add(add);

                row.TitleBox = Input("Image principale " + row.Index.ToString());
                row.TitleBox.IsReadOnly = true;
                row.TitleBox.Text = "Image principale " + row.Index.ToString();
                row.TitleBox.FontSize = 12.5;
                Place(_mainImageRowsCanvas, row.TitleBox, titleX, cardY, 82, 34);

                // The button Tag holds the ';'-joined list of chosen "Image N" labels, and the
                // Content only shows a summary of it.
                row.ReferenceButton = GlassButton("Choisissez", referenceX, cardY, 96, 34, false);
                row.ReferenceButton.FontSize = 12;
                row.ReferenceButton.Tag = row.ReferenceTag ?? "";
                row.ReferenceButton.Click += (sender, _) =>
                {
                    var btn = sender as Button;
                    if (btn != null) OpenMainImageReferenceMenu(btn);
                };
                _mainImageRowsCanvas.Children.Add(row.ReferenceButton);
                // Setting the text also normalizes the Tag, so a saved choice that points to a
                // slot that is now empty is dropped here.
                UpdateMainImageReferenceButtonText(row.ReferenceButton);

                row.RatioButton = GlassButton("3:4", ratioX, cardY, 102, 34, false);
                row.RatioButton.FontSize = 12;
                // A row with no saved ratio starts at 3:4.
                row.RatioButton.Tag = row.RatioTag ?? "3:4";
                row.RatioButton.Click += (sender, _) =>
                {
                    var btn = sender as Button;
                    if (btn != null) OpenMainImageRatioMenu(btn);
                };
                _mainImageRowsCanvas.Children.Add(row.RatioButton);
                UpdateMainImageRatioButtonText(row.RatioButton);

                // The saved text is filled in before the TextChanged handler is attached, so
                // restoring the row does not trigger a summary update and save.
                row.CopyBox = Input("");
                ApplySingleLineHint(row.CopyBox, "Copywriting sur l'image");
                SetInputText(row.CopyBox, row.CopyText ?? "");
                row.CopyBox.TextChanged += (_, __) =>
                {
                    row.CopyText = GetInputText(row.CopyBox);
                    UpdateOptionsSummaryText();
                };
                row.CopyBox.FontSize = 12.5;
                Place(_mainImageRowsCanvas, row.CopyBox, copyX, cardY, 154, 34);

                row.AiCopyBox = OptionBox("Copywriting IA");
                row.AiCopyBox.FontSize = 12;
                // The check state is set before the Checked and Unchecked handlers are attached,
                // so restoring it raises no save.
                row.AiCopyBox.IsChecked = row.AiCopy;
                row.AiCopyBox.Checked += (_, __) =>
                {
                    row.AiCopy = true;
                    UpdateOptionsSummaryText();
                };
                row.AiCopyBox.Unchecked += (_, __) =>
                {
                    row.AiCopy = false;
                    UpdateOptionsSummaryText();
                };
                Place(_mainImageRowsCanvas, row.AiCopyBox, aiCopyX, cardY + 4, 116, 24);
            }
        }

        /// <summary>
        /// Labels follow slot position, not how many slots are filled: if only slots 0 and 2 hold a
        /// path, the options are "Image 1" and "Image 3". Null slots and slots with a blank path
        /// are skipped.
        /// </summary>
        private string[] MainImageReferenceOptions()
        {
            var list = new List<string>();
            for (int i = 0; i < _mainImageSlots.Count; i++)
            {
                if (_mainImageSlots[i] == null) continue;
                if (!string.IsNullOrWhiteSpace(_mainImageSlots[i].PathValue))
                    list.Add("Image " + (i + 1).ToString());
            }
            return list.ToArray();
        }

        /// <summary>
        /// Re-checks every row's reference choice against the slots now loaded, and writes the
        /// cleaned value back into both the button Tag and the row's ReferenceTag.
        /// </summary>
        private void RefreshMainImageReferenceOptions()
        {
            foreach (var row in _mainImageRows)
            {
                if (row == null || row.ReferenceButton == null) continue;
                row.ReferenceButton.Tag = NormalizeMainImageReferenceTag(Convert.ToString(row.ReferenceButton.Tag));
                row.ReferenceTag = Convert.ToString(row.ReferenceButton.Tag);
                UpdateMainImageReferenceButtonText(row.ReferenceButton);
            }
        }

        private void OpenMainImageReferenceMenu(Button button)
        {
            if (button == null) return;
            // Normalizing before the menu is built makes the checkmarks match only slots that
            // still hold an image.
            button.Tag = NormalizeMainImageReferenceTag(Convert.ToString(button.Tag));
            var menu = new ContextMenu();
            string[] options = MainImageReferenceOptions();

            // Images de référence du bloc 2.
            if (options.Length == 0)
            {
                var empty0 = new MenuItem();
                empty0.Header = "Aucune image de référence chargée";
                empty0.IsEnabled = false;
                menu.Items.Add(empty0);
            }
            // Checked state is read once when the menu opens. Later clicks change the Tag, and
            // WPF's checkable items flip their own checkmark.
            var selectedImages = new HashSet<string>((Convert.ToString(button.Tag) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < options.Length; i++)
            {
                string option = options[i];
                var item = new MenuItem();
                item.Header = option;
                item.IsCheckable = true;
                // The menu stays open so several images can be picked in one visit. A new menu
                // replaces the button's previous one on every open.
                item.StaysOpenOnClick = true;
                item.IsChecked = selectedImages.Contains(option);
                item.Click += (_, __) =>
                {
                    // Toggle adds choices in click order, and the text update then re-normalizes
                    // them into slot order. For example, picking "Image 3" and then "Image 1"
                    // gives the Tag "Image 1;Image 3".
                    button.Tag = ToggleMainImageMenuChoice(Convert.ToString(button.Tag), option, 3);
                    UpdateMainImageReferenceButtonText(button);
                };
                menu.Items.Add(item);
            }

            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Keeps at most 3 entries. They follow slot order, not the order they were picked, and are
        /// joined with ";", so the tag reads back the same. Empty or whitespace input gives "".
        /// </summary>
        private string NormalizeMainImageReferenceTag(string text)
        {
            // Two sets are built from the same option list: valid limits output to loaded slots,
            // and selected holds what the tag asked for. Walking the option list is what puts the
            // result in slot order.
            if (string.IsNullOrWhiteSpace(text)) return "";
            var valid = new HashSet<string>(MainImageReferenceOptions());
            var selected = new HashSet<string>((text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            var kept = new List<string>();
            foreach (string option in MainImageReferenceOptions())
            {
                if (!valid.Contains(option)) continue;
                if (!selected.Contains(option)) continue;
                kept.Add(option);
                if (kept.Count >= 3) break;
            }
            return kept.Count == 0 ? "" : string.Join(";", kept.ToArray());
        }

        private void UpdateMainImageReferenceButtonText(Button button)
        {
            if (button == null) return;
            // The normalized value is written back into the Tag, so the Tag and the shown count
            // cannot disagree.
            string value = NormalizeMainImageReferenceTag(Convert.ToString(button.Tag));
            button.Tag = value;
            if (string.IsNullOrWhiteSpace(value)) button.Content = "Choisissez";
            else button.Content = "Images(" + value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length + ")";
        }

        private void OpenMainImageRatioMenu(Button button)
        {
            if (button == null) return;
            // Unlike the reference menu, the ratio Tag is not normalized here. Values outside the
            // three options stay in the Tag but get no menu item.
            var selected = new HashSet<string>((Convert.ToString(button.Tag) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            // The ratios MainImagePromptBuilder, the image route and the archive folders know.
            string[] options = new string[] { "2:3", "3:4", "1:1" };

            var menu = new ContextMenu();
            for (int i = 0; i < options.Length; i++)
            {
                string option = options[i];
                var item = new MenuItem();
                item.Header = option;
                item.IsCheckable = true;
                item.StaysOpenOnClick = true;
                item.IsChecked = selected.Contains(option);
                item.Click += (_, __) =>
                {
                    // Each ratio checked in a row adds one image to that row. The limit of 3
                    // matches the three options offered.
                    button.Tag = ToggleMainImageMenuChoice(Convert.ToString(button.Tag), option, 3);
                    UpdateMainImageRatioButtonText(button);
                };
                menu.Items.Add(item);
            }

            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        private void UpdateMainImageRatioButtonText(Button button)
        {
            if (button == null) return;
            string value = Convert.ToString(button.Tag) ?? "";
            string[] values = value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // The button shows the ratios joined with "; " for reading, while the Tag itself keeps
            // the bare ';' form.
            button.Content = values.Length == 0 ? "Choisissez" : string.Join("; ", values);
        }

        /// <summary>
        /// Adds the option to a ';'-separated choice, or takes it out when it is there already. An
        /// option past the limit is not added. The result is joined with ';' alone, the form
        /// MainImagePromptBuilder reads.
        /// </summary>
        private static string ToggleMainImageMenuChoice(string tag, string option, int limit)
        {
            List<string> values = new List<string>();
            // Entries are trimmed and duplicates dropped before toggling, so " 1:1;1:1" counts as
            // one entry.
            foreach (string value in (tag ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                if (value.Trim().Length > 0 && !values.Contains(value.Trim())) values.Add(value.Trim());
            // Example: with tag "1:1;2:3", option "3:4" gives "1:1;2:3;3:4", and option "1:1"
            // gives "2:3". With three entries already present, a fourth new option leaves the tag
            // unchanged.
            if (values.Contains(option)) values.Remove(option);
            else if (values.Count < limit) values.Add(option);
            return string.Join(";", values.ToArray());
        }

        /// <summary>
        /// Sums up what the rows will make in the rows area's tooltip (rows, images, rows with
        /// copy), and keeps the change in the session.
        /// </summary>
        private void UpdateOptionsSummaryText()
        {
            int images = 0, copies = 0;
            foreach (var row in _mainImageRows)
            {
                if (row == null) continue;
                // The image count is the number of ratio entries summed over all rows. It reads
                // the live button Tag when one exists and falls back to the saved tag otherwise.
                // Rows "2:3;1:1" and "3:4" give 3 images.
                images += Convert.ToString(row.RatioButton == null ? row.RatioTag : row.RatioButton.Tag).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Length;
                // A row counts as having copy if AI copy is on or its own text is not blank, and
                // it is counted once even when both are true.
                if (row.AiCopy || !string.IsNullOrWhiteSpace(row.CopyText)) copies++;
            }
            if (_mainImageRowsCanvas != null) _mainImageRowsCanvas.ToolTip = _mainImageRows.Count + " 行，" + images + " 张图，" + copies + " 行带文案";
            // This runs on every keystroke in a copy box and on every AI-copy toggle, so the
            // session is saved that often.
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Copies the four live control values back into each row object. Controls that do not
        /// exist yet leave the stored values untouched.
        /// </summary>
        private void SyncMainImageRowTags()
        {
            foreach (var row in _mainImageRows)
            {
                if (row == null) continue;
                if (row.ReferenceButton != null) row.ReferenceTag = Convert.ToString(row.ReferenceButton.Tag);
                if (row.RatioButton != null) row.RatioTag = Convert.ToString(row.RatioButton.Tag);
                if (row.CopyBox != null) row.CopyText = GetInputText(row.CopyBox);
                if (row.AiCopyBox != null) row.AiCopy = row.AiCopyBox.IsChecked == true;
            }
        }

        // ===================== PHYSICAL IMAGE RENDERING =====================

        private void BuildPhysicalImageGeneratorCenter()
        {
            // The panel starts collapsed and is layered above the operation page at z-index 4. Its
            // visibility is switched elsewhere.
            _physicalImageGeneratorCenter = new Canvas();
            _physicalImageGeneratorCenter.Visibility = System.Windows.Visibility.Collapsed;
            Panel.SetZIndex(_physicalImageGeneratorCenter, 4);
            _operationPage.Children.Add(_physicalImageGeneratorCenter);

            var card = Glass(324, 136, 762, 1132, 22);
            _physicalImageGeneratorCenter.Children.Add(card);

            Text(_physicalImageGeneratorCenter, "Image avec suppression de fond", 354, 164, 160, 30, 18, System.Windows.FontWeights.Bold, Colors.Text);
            Text(_physicalImageGeneratorCenter, "Ajoutez un fond aux images déjà traitées.", 486, 168, 520, 24, 13, System.Windows.FontWeights.Normal, Colors.Muted);

            Text(_physicalImageGeneratorCenter, "Photo sans fond", 430, 206, 58, 22, 12.5, System.Windows.FontWeights.SemiBold, Colors.Muted);
            Text(_physicalImageGeneratorCenter, "Photo produit", 522, 206, 58, 22, 12.5, System.Windows.FontWeights.SemiBold, Colors.Muted);
            Text(_physicalImageGeneratorCenter, "Ratio", 616, 206, 58, 22, 12.5, System.Windows.FontWeights.SemiBold, Colors.Muted);
            Text(_physicalImageGeneratorCenter, "SKU", 712, 206, 58, 22, 12.5, System.Windows.FontWeights.SemiBold, Colors.Muted);
            Text(_physicalImageGeneratorCenter, "Spec", 830, 206, 58, 22, 12.5, System.Windows.FontWeights.SemiBold, Colors.Muted);
            Text(_physicalImageGeneratorCenter, "Color", 946, 206, 58, 22, 12.5, System.Windows.FontWeights.SemiBold, Colors.Muted);

            // Row controls use coordinates relative to this canvas, which sits at (354, 232)
            // inside the panel. This lines the columns up under the headers drawn above.
            _physicalImageRowsCanvas = new Canvas();
            _physicalImageRowsCanvas.Width = 706;
            _physicalImageRowsCanvas.Height = 878;
            Canvas.SetLeft(_physicalImageRowsCanvas, 354);
            Canvas.SetTop(_physicalImageRowsCanvas, 232);
            _physicalImageGeneratorCenter.Children.Add(_physicalImageRowsCanvas);
            // The row list is emptied and one blank row is added, so the grid always starts with
            // exactly one row.
            _physicalImageRows.Clear();
            AddPhysicalImageRow();

            var newDraft = GlassButton("Brouillon de ligne", 394, 1198, 220, 48, false);
            newDraft.Click += (_, __) => NewPhysicalImageDraftTask();
            _physicalImageGeneratorCenter.Children.Add(newDraft);

            var generate = GlassButton("Générer des images avec fonds", 646, 1198, 300, 48, true);
            // Empêche le bouton de prendre le focus ou de déclencher plusieurs fois l'action par clavier/tab.
            generate.Focusable = false;
            generate.IsTabStop = false;

            generate.PreviewKeyDown += (sender, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter ||
                    e.Key == System.Windows.Input.Key.Return ||
                    e.Key == System.Windows.Input.Key.Space)
                {
                    // On bloque les événements clavier : l'action se lance uniquement via MouseLeftButtonDown.
                    e.Handled = true;
                }
            };

            // Marking the press as handled stops the Button from ever raising Click. The
            // generation starts on mouse press, and releasing capture keeps the button from
            // holding the mouse afterwards.
            generate.PreviewMouseLeftButtonDown += (sender, e) =>
            {
                e.Handled = true;
                System.Windows.Input.Mouse.Capture(null);
                StartPhysicalImageGenerationFromMouse();
            };
            _physicalImageGeneratorCenter.Children.Add(generate);
        }

        private void AddPhysicalImageRow()
        {
            var row = new PhysicalImageRowUi();
            // The index is computed before the add, so a new row after two existing rows gets 3.
            row.Index = _physicalImageRows.Count + 1;
            row.RatioTag = "3:4";
            // Syncing before the add keeps what was typed in existing rows, because the rebuild
            // recreates their boxes from the row objects.
            SyncPhysicalImageRows();
            _physicalImageRows.Add(row);
            RebuildPhysicalImageRows();
            SaveOperationStateSafe();
        }

        private void ClearPhysicalImageRow(int index)
        {
            SyncPhysicalImageRows();
            // An index outside the list is ignored, but only after the sync has already run.
            if (index < 0 || index >= _physicalImageRows.Count) return;
            // With more than one row, the row is removed. The last remaining row is blanked
            // instead, so the grid never becomes empty.
            if (_physicalImageRows.Count > 1)
            {
                _physicalImageRows.RemoveAt(index);
                RebuildPhysicalImageRows();
                SaveOperationStateSafe();
                return;
            }
            var row = _physicalImageRows[index];
            if (row == null) return;
            // Blanking restores the same defaults that a new row gets, including ratio "3:4".
            row.ModelImage = "";
            row.ClothingImage = "";
            row.RatioTag = "3:4";
            row.Sku = "";
            row.Spec = "";
            row.Color = "";
            RebuildPhysicalImageRows();
            SaveOperationStateSafe();
        }

        private void RebuildPhysicalImageRows()
        {
            if (_physicalImageRowsCanvas == null) return;
            _physicalImageRowsCanvas.Children.Clear();

            const double rowHeight = 42;
            // Column positions worked out: clothing at 74+82+8 = 164, ratio at 164+82+8 = 254, SKU
            // fixed at 356, spec at 356+110+8 = 474, color at 474+106+8 = 588. The color column
            // ends at 698, inside the 706-wide canvas.
            const double modelW = 82, clothingW = 82, ratioW = 92, skuW = 110, specW = 106, colorW = 110;
            const double gap = 8;
            const double modelX = 74;
            const double clothingX = modelX + modelW + gap;
            const double ratioX = clothingX + clothingW + gap;
            const double skuX = 356;
            const double specX = skuX + skuW + gap;
            const double colorX = specX + specW + gap;

            for (int i = 0; i < _physicalImageRows.Count; i++)
            {
                int rowIndex = i;
                var row = _physicalImageRows[i];
                row.Index = rowIndex + 1;
                double y = rowIndex * rowHeight;

                var reset = GlassButton("−", 0, y + 3, 30, 32, false);
                reset.FontSize = 12;
                reset.FontWeight = System.Windows.FontWeights.Bold;
                reset.Click += (_, __) =>
                {
                    SyncPhysicalImageRows();
                    ClearPhysicalImageRow(rowIndex);
                };
                _physicalImageRowsCanvas.Children.Add(reset);

                var add = GlassButton("+", 34, y + 3, 30, 32, false);
                add.FontSize = 16;
                add.Visibility = rowIndex == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                add.Click += (_, __) => AddPhysicalImageRow();
                _physicalImageRowsCanvas.Children.Add(add);

                row.ModelButton = GlassButton("", modelX, y, modelW, 36, false);
                row.ModelButton.FontSize = 11.5;
                // The row object is captured directly, so the dialog writes into the right row
                // even after others are removed, until the next rebuild replaces this button.
                row.ModelButton.Click += (_, __) => ChoosePhysicalImage(row, true);
                _physicalImageRowsCanvas.Children.Add(row.ModelButton);
                UpdatePhysicalImageButtonText(row.ModelButton, row.ModelImage, "Photo sans fond");

                row.ClothingButton = GlassButton("", clothingX, y, clothingW, 36, false);
                row.ClothingButton.FontSize = 11.5;
                row.ClothingButton.Click += (_, __) => ChoosePhysicalImage(row, false);
                _physicalImageRowsCanvas.Children.Add(row.ClothingButton);
                UpdatePhysicalImageButtonText(row.ClothingButton, row.ClothingImage, "Photo produit");

                row.RatioButton = GlassButton("3:4", ratioX, y, ratioW, 36, false);
                row.RatioButton.FontSize = 11.5;
                // Saved tags are reduced to one known ratio; a blank tag becomes "3:4".
                row.RatioButton.Tag = string.IsNullOrWhiteSpace(row.RatioTag) ? "3:4" : NormalizePhysicalImageRatio(row.RatioTag);
                row.RatioButton.Click += (sender, _) =>
                {
                    var btn = sender as Button;
                    if (btn != null) OpenPhysicalImageRatioMenu(btn);
                };
                _physicalImageRowsCanvas.Children.Add(row.RatioButton);
                UpdatePhysicalImageRatioButtonText(row.RatioButton);

                row.SkuBox = Input("");
                ApplySingleLineHint(row.SkuBox, "SKU");
                SetInputText(row.SkuBox, row.Sku ?? "");
                row.SkuBox.FontSize = 12;
                // Typing updates the row object at once but does not save. The text is persisted
                // on the next SaveOperationStateSafe call from a row or image change.
                row.SkuBox.TextChanged += (_, __) => row.Sku = GetInputText(row.SkuBox);
                Place(_physicalImageRowsCanvas, row.SkuBox, skuX, y, skuW, 36);

                row.SpecBox = Input("");
                ApplySingleLineHint(row.SpecBox, "Spec");
                SetInputText(row.SpecBox, row.Spec ?? "");
                row.SpecBox.FontSize = 12;
                row.SpecBox.TextChanged += (_, __) => row.Spec = GetInputText(row.SpecBox);
                Place(_physicalImageRowsCanvas, row.SpecBox, specX, y, specW, 36);

                row.ColorBox = Input("");
                ApplySingleLineHint(row.ColorBox, "Color");
                SetInputText(row.ColorBox, row.Color ?? "");
                row.ColorBox.FontSize = 12;
                row.ColorBox.TextChanged += (_, __) => row.Color = GetInputText(row.ColorBox);
                Place(_physicalImageRowsCanvas, row.ColorBox, colorX, y, colorW, 36);
            }
        }

        private void ChoosePhysicalImage(PhysicalImageRowUi row, bool modelImage)
        {
            if (row == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp|Tous les fichiers|*.*";
            // Cancelling the dialog leaves the row unchanged.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Requirement produit : toutes les photos choisies doivent passer par la suppression
                // automatique de fond avant d'être envoyées au moteur de génération finale.
                string processedPath = ReferenceImageProcessor.Prepare(dialog.FileName);
                // The stored path is the processed output, not the file the user picked. A blank
                // result or a result file that does not exist is treated as a failure.
                if (string.IsNullOrWhiteSpace(processedPath) || !System.IO.File.Exists(processedPath))
                    throw new System.IO.FileNotFoundException("Le fond n'a pas pu être supprimé automatiquement.", processedPath);

                // On any failure the exception goes to the message box below before this
                // assignment, so the row keeps its previous image.
                if (modelImage) row.ModelImage = processedPath; else row.ClothingImage = processedPath;
                // The image paths are set directly on the row above, while the sync keeps the
                // typed text fields for the rebuild that follows.
                SyncPhysicalImageRows();
                RebuildPhysicalImageRows();
                SaveOperationStateSafe();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Suppression de fond impossible pour cette image : " + ex.Message, "Image");
            }
        }

        private static void UpdatePhysicalImageButtonText(Button button, string path, string emptyText)
        {
            if (button == null) return;
            // A chosen photo shows only "Choisi", and its full processed path appears in the
            // tooltip.
            button.Content = string.IsNullOrWhiteSpace(path) ? emptyText : "Choisi";
            button.ToolTip = string.IsNullOrWhiteSpace(path) ? emptyText : path;
        }

        private void OpenPhysicalImageRatioMenu(Button button)
        {
            if (button == null) return;
            // The tag is normalized first, so exactly one item is checked even when the stored tag
            // held several or unknown values.
            string selected = NormalizePhysicalImageRatio(Convert.ToString(button.Tag));
            // The ratios PhysicalImagePromptBuilder and the image route know.
            string[] options = new string[] { "2:3", "3:4", "1:1" };
            var menu = new ContextMenu();
            for (int i = 0; i < options.Length; i++)
            {
                string option = options[i];
                var item = new MenuItem();
                item.Header = option;
                item.IsCheckable = true;
                // This is a single choice, so the menu closes on click and the Tag is replaced
                // rather than toggled.
                item.StaysOpenOnClick = false;
                item.IsChecked = string.Equals(selected, option, StringComparison.OrdinalIgnoreCase);
                item.Click += (_, __) =>
                {
                    button.Tag = option;
                    UpdatePhysicalImageRatioButtonText(button);
                };
                menu.Items.Add(item);
            }
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        private void UpdatePhysicalImageRatioButtonText(Button button)
        {
            if (button == null) return;
            // Normalizing here keeps the Tag a single known ratio and makes the Content match it
            // exactly.
            button.Tag = NormalizePhysicalImageRatio(Convert.ToString(button.Tag));
            button.Content = Convert.ToString(button.Tag);
        }

        /// <summary>
        /// Only the first ';' entry is kept, so a multi-ratio tag such as "1:1; 2:3" becomes
        /// "1:1". Empty, whitespace or unknown values become "3:4".
        /// </summary>
        private static string NormalizePhysicalImageRatio(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "3:4";
            string[] parts = text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first entry counts: "1:1;2:3" gives "1:1". Matching is exact after
            // trimming, so " 2:3 " is accepted and "3:2" falls back to "3:4". Input such as ";;"
            // has no entries and also falls back.
            string value = parts.Length > 0 ? parts[0].Trim() : text.Trim();
            if (value == "2:3" || value == "3:4" || value == "1:1") return value;
            return "3:4";
        }

        /// <summary>
        /// Image paths are not copied here because they exist only on the row object, where
        /// ChoosePhysicalImage writes them. Only the ratio Tag and the three text boxes are read
        /// back.
        /// </summary>
        private void SyncPhysicalImageRows()
        {
            foreach (var row in _physicalImageRows)
            {
                if (row == null) continue;
                if (row.RatioButton != null) row.RatioTag = Convert.ToString(row.RatioButton.Tag);
                if (row.SkuBox != null) row.Sku = GetInputText(row.SkuBox);
                if (row.SpecBox != null) row.Spec = GetInputText(row.SpecBox);
                if (row.ColorBox != null) row.Color = GetInputText(row.ColorBox);
            }
        }

    }
}
