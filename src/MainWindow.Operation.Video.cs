using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinMessageBox = System.Windows.MessageBox;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Slot numbers start at 1 and shot indexes at 0. The first two slots go into the fixed
        /// first and last row, and later ones are appended.
        /// </summary>
        private void AddVideoShotSlot()
        {
            var slot = new ImageSlot();
            int slotNumber = _videoShotSlots.Count + 1;
            Panel panel = CreateImageSlotUi(slot, AppText.FjH + slotNumber, AppText.LxjgF, slotNumber >= 1 && slotNumber <= 2);
            AttachImageDropSupport(panel, slot.Drop);
            int shotIndex = _videoShotSlots.Count;
            slot.Drop.Tag = AppText.Vs + shotIndex;
            slot.Drop.ContextMenu = BuildVideoShotContextMenu(slot, shotIndex);
            RefreshImageDrop(slot);
            _videoShotSlots.Add(slot);
            if (_videoShotsPanel != null)
            {
                if (slotNumber >= 1 && slotNumber <= 2) PlaceMainControl(_videoShotsPanel, panel, 0, _videoFirstTailRow, 1, 5); else _videoShotsPanel.Children.Add(panel);
                ApplyStandardRowButtonHeights(panel);
                AdjustVideoShotRowsSize();
                SaveOperationStateSafe();
            }
        }

        private void AdjustVideoShotRowsSize()
        {
        }

        /// <summary>
        /// Pads with empty paths or trims from the end, so paths line up index for index with
        /// slots.
        /// </summary>
        private void EnsureVideoShotPathCount()
        {
            while (_videoShotPaths.Count < _videoShotSlots.Count) _videoShotPaths.Add(string.Empty);
            while (_videoShotPaths.Count > _videoShotSlots.Count) _videoShotPaths.RemoveAt(_videoShotPaths.Count - 1);
        }

        private void SyncVideoShotSlotTags()
        {
            EnsureVideoShotPathCount();
            for (int i = 0; i < _videoShotSlots.Count; i++)
            {
                _videoShotPaths[i] = _videoShotSlots[i].PathValue ?? string.Empty;
                _videoShotSlots[i].Drop.Tag = AppText.Vs + i;
            }
        }

        private void ShowVideoShotEditor(int shotIndex)
        {
            if (shotIndex < 0 || shotIndex >= _videoShotSlots.Count) return;
            EnsureVideoShotPathCount();
            ImageSlot slot = _videoShotSlots[shotIndex];
            slot.PathValue = _videoShotPaths[shotIndex] ?? string.Empty;
            slot.Path = _videoShotPaths[shotIndex] ?? string.Empty;
            // The slot list may change while the editor is open, so the index is checked again
            // before writing back.
            ShowImageSlotEditor(slot, delegate
            {
                EnsureVideoShotPathCount();
                if (shotIndex >= 0 && shotIndex < _videoShotPaths.Count)
                {
                    _videoShotPaths[shotIndex] = slot.PathValue ?? string.Empty;
                }
                SaveOperationStateSafe();
            });
        }
    }
}
