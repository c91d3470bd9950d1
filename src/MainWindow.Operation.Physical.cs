using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// The row starts with empty text. Row fields are written only by the text handlers or by
        /// the rebuild after a removal.
        /// </summary>
        private void AddPhysicalImageRow()
        {
            var row = new PhysicalImageRowUi();
            AddPhysicalImageRowUi(row.Panel);
            // Captured as the row's position. Removing a row rebuilds all rows so these indices
            // stay correct.
            var index = _physicalImageRows.Count;
            var removeButton = new Button
            {
                Content = AppText.UjJb,
                Width = 120,
                Height = FixedControlHeightValue,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(8, 4, 8, 4),
                Focusable = false,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            removeButton.Click += delegate { ClearPhysicalImageRow(index); };
            AttachImageDropSupport(row.Panel, row.Drop);
            var chooseButton = new Button
            {
                Content = AppText.Xztp,
                Width = 120,
                Height = FixedControlHeightValue,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(8, 4, 8, 4),
                Focusable = false,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            chooseButton.Click += delegate { ChoosePhysicalImage(row, true); };
            var openButton = new Button
            {
                Content = AppText.Dktp,
                Width = 120,
                Height = FixedControlHeightValue,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(8, 4, 8, 4),
                Focusable = false,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            openButton.Click += delegate { ChoosePhysicalImage(row, false); };
            var skuBox = CreateTextArea(AppText.SkcWmxzk);
            SetInputText(skuBox, row.Sku ?? AppText.Empty);
            skuBox.TextChanged += delegate
            {
                row.Sku = GetInputText(row.SkuBox);
                SaveOperationStateSafe();
            };
            var specBox = CreateTextArea(AppText.Ggh);
            SetInputText(specBox, row.Spec ?? AppText.Empty);
            specBox.TextChanged += delegate
            {
                row.Spec = GetInputText(row.SpecBox);
                SaveOperationStateSafe();
            };
            var colorBox = CreateTextArea(AppText.Yswms);
            SetInputText(colorBox, row.Color ?? AppText.Empty);
            colorBox.TextChanged += delegate
            {
                row.Color = GetInputText(row.ColorBox);
                SaveOperationStateSafe();
            };
            row.SkuBox = skuBox;
            row.SpecBox = specBox;
            row.ColorBox = colorBox;
            row.RemoveButton = removeButton;
            row.ChooseButton = chooseButton;
            row.OpenButton = openButton;
            var rightStack = new StackPanel();
            rightStack.Children.Add(removeButton);
            rightStack.Children.Add(chooseButton);
            rightStack.Children.Add(openButton);
            var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(rightStack, Dock.Right);
            dock.Children.Add(rightStack);
            var controlsGrid = new Grid();
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            skuBox.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(skuBox, 0);
            controlsGrid.Children.Add(skuBox);
            specBox.Margin = new Thickness(6, 0, 6, 0);
            Grid.SetColumn(specBox, 1);
            controlsGrid.Children.Add(specBox);
            colorBox.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(colorBox, 2);
            controlsGrid.Children.Add(colorBox);
            row.ControlsGrid = controlsGrid;
            row.RefreshPreview();
            _physicalImageRows.Add(row);
            if (_physicalImagePanel != null)
            {
                _physicalImagePanel.Children.Add(row.Panel);
                AdjustPhysicalImageRowsSize();
                UpdatePhysicalImageRowControlLayout();
                SaveOperationStateSafe();
            }
        }

        /// <summary>
        /// Removes the row and recreates the rest, copying path, manual lock and the three texts
        /// into the new rows in order.
        /// </summary>
        private void ClearPhysicalImageRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _physicalImageRows.Count) return;
            _physicalImageRows.RemoveAt(rowIndex);
            if (_physicalImagePanel != null)
            {
                _physicalImagePanel.Children.Clear();
                var oldRows = _physicalImageRows.ToArray();
                _physicalImageRows.Clear();
                foreach (var row in oldRows)
                {
                    AddPhysicalImageRow();
                    var newRow = _physicalImageRows[_physicalImageRows.Count - 1];
                    newRow.Path = row.Path;
                    newRow.ImageManuallyLocked = row.ImageManuallyLocked;
                    newRow.Sku = row.Sku;
                    newRow.Spec = row.Spec;
                    newRow.Color = row.Color;
                    SetInputText(newRow.SkuBox, row.Sku ?? AppText.Empty);
                    SetInputText(newRow.SpecBox, row.Spec ?? AppText.Empty);
                    SetInputText(newRow.ColorBox, row.Color ?? AppText.Empty);
                    newRow.RefreshPreview();
                }
            }
            AdjustPhysicalImageRowsSize();
            SyncPhysicalImageRows();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Same sizing as the main image cards, but with a height range of 150 to 380. The preview
        /// keeps at least 1 unit of height, and the label at least 220 wide.
        /// </summary>
        private void AdjustPhysicalImageRowsSize()
        {
            if (_physicalImagePanel == null) return;
            var width = _ratioSettingsPanel == null ? 0 : _ratioSettingsPanel.ActualWidth;
            if (width <= 1) width = ActualWidth;
            var targetHeight = width <= 0 ? 110 : (width - 32 - 18 - MainImageAreaGap) / 2 / MainImageCardWidth * MainImageCardHeight;
            if (targetHeight < 150) targetHeight = 150;
            if (targetHeight > 380) targetHeight = 380;
            var targetWidth = (int)Math.Round(_physicalImageRows.Count <= 1 ? width - 26 : (width - 32 - 18 - MainImageAreaGap) / 2, MidpointRounding.AwayFromZero);
            if (targetWidth < 220) targetWidth = 220;
            var controlHeight = Math.Min(PhysicalImageControlHeight, PhysicalImagePreviewControlHeight);
            var cardHeight = (int)Math.Round(targetHeight, MidpointRounding.AwayFromZero);
            for (var i = 0; i < _physicalImageRows.Count; i++)
            {
                var row = _physicalImageRows[i];
                row.Panel.Width = targetWidth;
                row.Panel.Height = cardHeight;
                // The preview gets what is left after the control grid, a 12 margin and one
                // fixed-height button.
                if (row.PreviewGrid != null) row.PreviewGrid.MaxHeight = Math.Max(1, cardHeight - controlHeight - 12 - FixedControlHeightValue);
                if (row.ControlsGrid != null) row.ControlsGrid.Height = controlHeight;
                if (row.ImageLabel != null)
                {
                    row.ImageLabel.Width = Math.Max(220, targetWidth - 24);
                }
            }
        }

        private static double GetRowBottomMargin(FrameworkElement element)
        {
            // A null element falls back to 12, the bottom margin the physical row buttons use.
            return element == null ? 12 : element.Margin.Bottom;
        }

        /// <summary>
        /// When choose is true, a file is picked, and its closest ratio is applied when one is
        /// found. When false, it only checks that the row has a path before refreshing the preview.
        /// A cancelled dialog changes and saves nothing.
        /// </summary>
        private void ChoosePhysicalImage(PhysicalImageRowUi row, bool choose)
        {
            if (choose)
            {
                var dialog = new OpenFileDialog();
                dialog.Title = AppText.Xztp2;
                dialog.Filter = AppText.F6Ftpgpg;
                dialog.CheckFileExists = true;
                // A bad import directory only leaves the dialog at its default folder.
                try
                {
                    if (!string.IsNullOrWhiteSpace(_txtImportDir.Text) && Directory.Exists(_txtImportDir.Text)) dialog.InitialDirectory = _txtImportDir.Text;
                }
                catch
                {
                }
                if (dialog.ShowDialog() != true) return;
                row.Path = dialog.FileName;
                // The config keeps the most recently chosen file, whichever row it was chosen for.
                _service.Config.InputPhysicalImage = dialog.FileName;
                var size = ApiClient.GetImageSize(dialog.FileName);
                var ratio = FindClosestRatio(size);
                if (!string.IsNullOrWhiteSpace(ratio)) ApplyRowRatio(row, ratio);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(row.Path)) { MessageBox.Show(AppText.BdcdzZx); return; }
            }
            row.RefreshPreview();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Single choice, matched case-insensitively against the button's Tag.
        /// </summary>
        private void ShowPhysicalImageRatioMenu(Button button, string[] options)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = button,
                StaysOpen = false,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFD, 0xFC)),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x2E, 0x2A)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD8, 0xD5, 0xD1)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4)
            };
            var current = Convert.ToString(button.Tag) ?? string.Empty;
            foreach (var option in options)
            {
                var item = new MenuItem
                {
                    Header = option,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x2E, 0x2A)),
                    IsChecked = string.Equals(current, option, StringComparison.OrdinalIgnoreCase)
                };
                item.Click += delegate(object sender, RoutedEventArgs e)
                {
                    var clickedItem = sender as MenuItem;
                    if (clickedItem == null) return;
                    var value = Convert.ToString(clickedItem.Header);
                    button.Tag = NormalizePhysicalImageRatio(value);
                    SyncPhysicalImageRows();
                    UpdatePhysicalImageRatioButtonText(button);
                    SaveOperationStateSafe();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Anything that does not normalize to R169, including null or empty, becomes R916.
        /// </summary>
        private static string NormalizePhysicalImageRatio(string value)
        {
            var normalized = NormalizeGeneratedImageRatio((value ?? string.Empty).Trim());
            return string.Equals(normalized, AppText.R169, StringComparison.OrdinalIgnoreCase) ? AppText.R169 : AppText.R916;
        }

        /// <summary>
        /// Copies the three box texts into each row. A blank SKU shows a placeholder label.
        /// </summary>
        private void SyncPhysicalImageRows()
        {
            var parts = new string[_physicalImageRows.Count];
            for (var i = 0; i < _physicalImageRows.Count; i++)
            {
                var row = _physicalImageRows[i];
                var sku = GetInputText(row.SkuBox);
                var spec = GetInputText(row.SpecBox);
                var color = GetInputText(row.ColorBox);
                row.Sku = sku;
                row.Spec = spec;
                row.Color = color;
                parts[i] = i + AppText.Bra14xzz + (string.IsNullOrWhiteSpace(sku) ? AppText.WSku : sku) + AppText.BrGghBrColorYsms + color + AppText.Brzhxz + row.Ratio + "}";
                if (row.ImageLabel != null) row.ImageLabel.Text = string.IsNullOrWhiteSpace(sku) ? AppText.SkcWm : sku;
            }
        }
    }
}
