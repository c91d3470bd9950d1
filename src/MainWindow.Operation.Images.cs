using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// A null from MainTextByHeader keeps the current text, which is then normalized anyway.
        /// </summary>
        private void SyncFromOperationSelections()
        {
            SetFixed2ItemRatio(NormalizeRatio(MainTextByHeader(AppText.BitiCbgh, AppText.YunFuWu11) ?? _txtRatio.Text));
            _txtShotCount.Text = NormalizeShotCount(MainTextByHeader(AppText.LxjgSsxj) ?? _txtShotCount.Text);
        }
        private void AddMainImageRow()
        {
            AddMainImageRow(AppText.Empty, AppText.Empty, false);
        }

        /// <summary>
        /// The initial text and check state are set before their handlers are attached, so CopyText
        /// and AiCopy are assigned explicitly further down. referenceTag must not be null, because
        /// its Length is read.
        /// </summary>
        private void AddMainImageRow(string copyText, string referenceTag, bool aiCopy)
        {
            var row = new MainImageRowUi();
            AddMainImageRowUi(row.Panel);
            // Captured once as the row's position. The remove button relies on it, so rows must be
            // rebuilt whenever an earlier row is removed.
            var index = _mainImageRows.Count;
            var copyBox = CreateTextArea(AppText.WebUjzk);
            SetInputText(copyBox, copyText);
            copyBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xF8, 0xF7, 0xF6));
            copyBox.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0xD8, 0xD5, 0xD1));
            copyBox.BorderThickness = new Thickness(1);
            copyBox.MinHeight = 0;
            copyBox.SetValue(Control.PaddingProperty, new Thickness(10));
            copyBox.TextAlignment = TextAlignment.Left;
            copyBox.VerticalContentAlignment = VerticalAlignment.Top;
            ApplyInputHint(copyBox, AppText.WebUjzk);
            copyBox.TextChanged += delegate
            {
                row.CopyText = GetInputText(row.CopyBox);
                SaveOperationStateSafe();
            };
            var removeButton = new Button
            {
                Content = AppText.UjJb,
                Height = 24,
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10, 0, 10, 0)
            };
            removeButton.Click += delegate { RemoveMainImageRow(index); };
            var aiCopyCheck = new CheckBox
            {
                Content = AppText.Kxt3s,
                Height = 24,
                Margin = new Thickness(0, 0, 0, 6),
                IsChecked = aiCopy
            };
            aiCopyCheck.Checked += delegate
            {
                row.AiCopy = true;
                SaveOperationStateSafe();
            };
            aiCopyCheck.Unchecked += delegate
            {
                row.AiCopy = false;
                SaveOperationStateSafe();
            };
            row.CopyBox = copyBox;
            row.RemoveButton = removeButton;
            row.AiCopyCheck = aiCopyCheck;
            row.AiCopy = aiCopy;
            row.CopyText = copyText;
            var label = new TextBlock
            {
                Text = AppText.Cgfsb + ": " + (_mainImageRows.Count + 1),
                FontWeight = FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x2E, 0x2A)),
                Margin = new Thickness(0, 0, 0, 8)
            };
            row.ImageTypeLabel = label;
            var referenceButton = new Button
            {
                Content = referenceTag.Length == 0 ? AppText.XzckSc : referenceTag,
                Tag = referenceTag,
                Width = 180,
                Height = FixedControlHeightValue,
                Margin = new Thickness(0),
                Padding = new Thickness(12, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            referenceButton.Click += delegate { ShowImageReferenceMenu(referenceButton); };
            UpdateMainImageReferenceButtonText(referenceButton);
            var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            label.Width = 104;
            DockPanel.SetDock(label, Dock.Left);
            referenceButton.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(referenceButton, Dock.Left);
            DockPanel.SetDock(removeButton, Dock.Right);
            dock.Children.Add(label);
            dock.Children.Add(removeButton);
            dock.Children.Add(referenceButton);
            var controlsGrid = new Grid();
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var rightPanel = new StackPanel();
            Grid.SetColumn(rightPanel, 1);
            row.AiCopyPanel = rightPanel;
            controlsGrid.Children.Add(rightPanel);
            row.AiCopyText = AiCopyChoiceCache;
            _mainImageRows.Add(row);
            // Without the panel the row is only listed. It is neither shown nor saved.
            if (_mainImagePanel != null)
            {
                _mainImagePanel.Children.Add(row.Panel);
                AdjustMainImageRowsSize();
                UpdateMainImageRowControlLayout();
                SaveOperationStateSafe();
            }
        }

        private void ClearMainImageRows()
        {
            _mainImageRows.Clear();
            if (_mainImagePanel != null) _mainImagePanel.Children.Clear();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Every remaining row is recreated from a snapshot, so each remove button's captured index
        /// and the numbered label match the new positions again.
        /// </summary>
        private void RemoveMainImageRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _mainImageRows.Count) return;
            _mainImageRows.RemoveAt(rowIndex);
            if (_mainImagePanel != null)
            {
                _mainImagePanel.Children.Clear();
                var oldRows = _mainImageRows.ToArray();
                _mainImageRows.Clear();
                if (oldRows.Length > 0) oldRows[oldRows.Length - 1].SuppressSelectionEvents = false;
                foreach (var row in oldRows)
                {
                    var copyText = row.CopyText ?? string.Empty;
                    var referenceTag = row.ReferenceTag ?? string.Empty;
                    var aiCopy = row.AiCopyCheck != null && row.AiCopyCheck.IsChecked == true;
                    AddMainImageRow(copyText, referenceTag, aiCopy);
                }
            }
            AdjustMainImageRowsSize();
            SyncMainImageRowTags();
            SaveOperationStateSafe();
        }

        /// <summary>
        /// Two cards per line share the width left after fixed margins. For example, width 1000
        /// with a gap of 20 gives (1000-32-18-20)/2 = 465 per card. A single row takes width minus
        /// 26. Height scales by the card aspect, within 72 to 360, and width is at least 220.
        /// </summary>
        private void AdjustMainImageRowsSize()
        {
            if (_mainImagePanel == null) return;
            var width = _ratioSettingsPanel == null ? 0 : _ratioSettingsPanel.ActualWidth;
            // The settings panel reports 0 or 1 before layout, so the window width is used
            // instead.
            if (width <= 1) width = ActualWidth;
            var targetHeight = width <= 0 ? 110 : (width - 32 - 18 - MainImageAreaGap) / 2 / MainImageCardWidth * MainImageCardHeight;
            if (targetHeight < 72) targetHeight = 72;
            if (targetHeight > 360) targetHeight = 360;
            var targetWidth = (int)Math.Round(_mainImageRows.Count <= 1 ? width - 26 : (width - 32 - 18 - MainImageAreaGap) / 2, MidpointRounding.AwayFromZero);
            if (targetWidth < 220) targetWidth = 220;
            var controlHeight = Math.Min(MainImageControlHeight, MainImageButtonHeight);
            var cardHeight = (int)Math.Round(targetHeight, MidpointRounding.AwayFromZero);
            for (var i = 0; i < _mainImageRows.Count; i++)
            {
                var row = _mainImageRows[i];
                row.Panel.Width = targetWidth;
                row.Panel.Height = cardHeight;
                if (row.CopyBox != null)
                {
                    row.CopyBox.MinHeight = 0;
                    // The copy box fills the card minus the smaller of the control and button
                    // heights.
                    row.CopyBox.Height = cardHeight - controlHeight;
                }
                if (row.CopyBox != null && row.AiCopyPanel != null)
                {
                    row.CopyBox.MaxWidth = Math.Max(120, targetWidth - row.AiCopyPanel.Width - 2);
                }
                ApplyRowButtonHeight(row, MainImageButtonHeight);
            }
        }

        /// <summary>
        /// Tags and labels are index-based and must be refreshed after any add, remove or menu
        /// change.
        /// </summary>
        private void SyncMainImageRowTags()
        {
            for (var i = 0; i < _mainImageRows.Count; i++)
            {
                var row = _mainImageRows[i];
                row.Tag = i + AppText.EmptyIndexOf + row.ReferenceTag + AppText.Bzhzm + (row.AiCopy ? AppText.XzmZ : AppText.XzmF);
                row.CopyText = GetInputText(row.CopyBox);
                row.AiCopy = row.AiCopyCheck != null && row.AiCopyCheck.IsChecked == true;
                if (row.ImageTypeLabel != null) row.ImageTypeLabel.Text = AppText.Uy22 + (i + AppText.j1);
            }
        }

        /// <summary>
        /// Same pattern as the detail menu, but with at most 3 distinct selections per row.
        /// </summary>
        private void ShowImageReferenceMenu(Button button)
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
            var selected = new HashSet<string>(current.Split(new[] { AppText.Bc }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var option in MainImageReferenceOptions())
            {
                var item = new MenuItem
                {
                    Header = option,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x2E, 0x2A)),
                    IsChecked = selected.Contains(option),
                    StaysOpenOnClick = true
                };
                item.Click += delegate(object sender, RoutedEventArgs e)
                {
                    var clickedItem = sender as MenuItem;
                    if (clickedItem == null) return;
                    var value = Convert.ToString(clickedItem.Header);
                    var values = new HashSet<string>((Convert.ToString(button.Tag) ?? AppText.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    if (clickedItem.IsChecked)
                    {
                        // An already-selected value does not count against the limit. A fourth new
                        // one is refused, unchecked and reported.
                        if (!values.Contains(value) && values.Count >= 3)
                        {
                            clickedItem.IsChecked = false;
                            MessageBox.Show(AppText.Ztzm3g, AppText.Xzts);
                            return;
                        }
                        values.Add(value);
                    }
                    else
                    {
                        values.Remove(value);
                    }
                    var ordered = new List<string>();
                    foreach (var optionValue in MainImageReferenceOptions())
                    {
                        if (values.Contains(optionValue)) ordered.Add(optionValue);
                    }
                    button.Tag = ordered.Count == 0 ? AppText.Empty : string.Join(AppText.Cj, ordered.ToArray());
                    SyncMainImageRowTags();
                    UpdateMainImageReferenceButtonText(button);
                    SaveOperationStateSafe();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Multi-select ratio menu without a limit, stored in option order like the other menus.
        /// </summary>
        private void ShowImageRatioMenu(Button button, string[] options)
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
            var selected = new HashSet<string>(current.Split(new[] { AppText.Bc }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var option in options)
            {
                var item = new MenuItem
                {
                    Header = option,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x31, 0x2E, 0x2A)),
                    IsChecked = selected.Contains(option),
                    StaysOpenOnClick = true
                };
                item.Click += delegate(object sender, RoutedEventArgs e)
                {
                    var clickedItem = sender as MenuItem;
                    if (clickedItem == null) return;
                    var value = Convert.ToString(clickedItem.Header);
                    var values = new HashSet<string>((Convert.ToString(button.Tag) ?? AppText.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    if (clickedItem.IsChecked) values.Add(value); else values.Remove(value);
                    var ordered = new List<string>();
                    foreach (var optionValue in options)
                    {
                        if (values.Contains(optionValue)) ordered.Add(optionValue);
                    }
                    button.Tag = ordered.Count == 0 ? AppText.Empty : string.Join(AppText.Cj, ordered.ToArray());
                    SyncMainImageRowTags();
                    UpdateMainImageRatioButtonText(button);
                    SaveOperationStateSafe();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }
    }
}
