using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Charges before calling the recognizer, and refunds if anything after the charge throws.
        /// The loading flag is cleared on both paths.
        /// </summary>
        private async Task RunDetailAiAsync(string sizeInfo, List<string> images)
        {
            // Stays null if the charge step itself throws, and that null is what the refund call
            // receives.
            AccountChargeResult charge = null;
            try
            {
                charge = await ChargeForFeatureAsync(AppText.Gemini, AppText.Tuijian, 0.2, AppText.Hxlt);
                var result = await ApiClient.RecognizeDetailProductAsync(charge.ApiKey, _config.AuthToken, AppText.Rrac, images, sizeInfo);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    ApplyDetailRecognition(result);
                    SetDetailAiLoading(false);
                    // Saved only after the recognized values are written into the inputs.
                    SaveOperationStateSafe();
                }));
            }
            catch (Exception ex)
            {
                RefundChargeQuiet(charge, AppText.Tuijian, ex.Message);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    SetDetailAiLoading(false);
                    MessageBox.Show(AppText.KoulShaoMoUa + ex.Message, AppText.Swhh);
                }));
            }
        }

        /// <summary>
        /// The button's Tag holds the chosen options as a ';'-split string. The menu stays open
        /// across clicks, so each click re-reads the Tag, not the snapshot taken when the menu
        /// opened.
        /// </summary>
        private void ShowDetailReferenceMenu(Button button)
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
            var selected = new HashSet<string>(current.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var option in DetailReferenceOptions())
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
                    // Rebuilt in option-list order, so the stored value does not depend on click
                    // order. For example, clicking C then A stores A before C. Values not in the
                    // option list are dropped.
                    var ordered = new List<string>();
                    foreach (var optionValue in DetailReferenceOptions())
                    {
                        if (values.Contains(optionValue)) ordered.Add(optionValue);
                    }
                    button.Tag = ordered.Count == 0 ? AppText.Empty : string.Join(AppText.Cj, ordered.ToArray());
                    UpdateDetailReferenceButtonText(button);
                    SaveOperationStateSafe();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Only non-blank recognized fields overwrite inputs, so blank results keep what the user
        /// typed. A null result changes nothing.
        /// </summary>
        private void ApplyDetailRecognition(DetailRecognitionResult result)
        {
            if (result == null) return;
            if (!string.IsNullOrWhiteSpace(result.title)) SetInputText(_detailTitleBox, result.title, AppText.TitleWm_1);
            if (!string.IsNullOrWhiteSpace(result.band)) SetInputText(_detailBandBox, result.band, AppText.BandWms);
            if (!string.IsNullOrWhiteSpace(result.vuse)) SetInputText(_detailUseBox, result.vuse, AppText.YongtuWm);
            if (!string.IsNullOrWhiteSpace(result.applySurface)) SetInputText(_detailSurfaceBox, result.applySurface, AppText.BiaomianFitWm);
            if (!string.IsNullOrWhiteSpace(result.applyStructure)) SetInputText(_detailStructureBox, result.applyStructure, AppText.ChengPinWmlg);
            // If either location is present, both boxes are written, so a blank side replaces the
            // user's text.
            if (!string.IsNullOrWhiteSpace(result.suitableIndoor) || !string.IsNullOrWhiteSpace(result.suitableOutdoor))
            {
                SetInputText(_detailIndoorBox, result.suitableIndoor, AppText.Kz1);
                SetInputText(_detailOutdoorBox, result.suitableOutdoor, AppText.Kz2);
                _detailLocationAutomatic = _detailScenarioUseLocationCheck != null && _detailScenarioUseLocationCheck.IsChecked == true;
            }
            if (!string.IsNullOrWhiteSpace(result.scenarioUse)) SetInputText(_detailScenarioBox, result.scenarioUse, AppText.ChangjingWms);
            if (!string.IsNullOrWhiteSpace(result.packageReferencePotential)) SetInputText(_detailPotentialBox, result.packageReferencePotential, AppText.NeirongAtqd);
            if (!string.IsNullOrWhiteSpace(result.length)) SetInputText(_detailLengthBox, result.length, AppText.F10);
            if (!string.IsNullOrWhiteSpace(result.width)) SetInputText(_detailWidthBox, result.width, AppText.F11);
            if (!string.IsNullOrWhiteSpace(result.height)) SetInputText(_detailHeightBox, result.height, AppText.F12);
            if (!string.IsNullOrWhiteSpace(result.weight)) SetInputText(_detailWeightBox, result.weight, AppText.F13);
            // The has and related flags only ever check a box and never uncheck it. The no flags
            // set the Tag last, so when related and no are both true, the Tag ends as HardwareNone
            // while the box stays checked.
            var hardware = result.metalHardware;
            if (hardware != null)
            {
                if (hardware.hasScrew) _detailScrewCheck.IsChecked = true;
                if (hardware.relatedScrew)
                {
                    _detailScrewCheck.IsChecked = true;
                    _detailScrewCheck.Tag = AppText.HardwareRelated;
                }
                if (hardware.noScrew) _detailScrewCheck.Tag = AppText.HardwareNone;
                if (hardware.hasHinge) _detailHingeCheck.IsChecked = true;
                if (hardware.relatedHinge)
                {
                    _detailHingeCheck.IsChecked = true;
                    _detailHingeCheck.Tag = AppText.HardwareRelated;
                }
                if (hardware.noHinge) _detailHingeCheck.Tag = AppText.HardwareNone;
                if (hardware.hasChain) _detailChainCheck.IsChecked = true;
                if (hardware.relatedChain)
                {
                    _detailChainCheck.IsChecked = true;
                    _detailChainCheck.Tag = AppText.HardwareRelated;
                }
                if (hardware.noChain) _detailChainCheck.Tag = AppText.HardwareNone;
                if (hardware.hasZipper) _detailZipperCheck.IsChecked = true;
                if (hardware.relatedZipper)
                {
                    _detailZipperCheck.IsChecked = true;
                    _detailZipperCheck.Tag = AppText.HardwareRelated;
                }
                if (hardware.noZipper) _detailZipperCheck.Tag = AppText.HardwareNone;
            }
            if (!string.IsNullOrWhiteSpace(result.notes)) SetInputText(_detailNotesBox, result.notes, AppText.BeizhuWybc);
        }
    }
}
