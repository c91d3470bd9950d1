/*
 * Blocks input to the main window in two ways: a flag plus an overlay element shown or collapsed
 * during operations, with a timer that can clear both after a delay, and disabling or re-enabling
 * the whole window around modal dialogs, collapsing the overlay either way.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPoint = System.Windows.Point;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        private void SetOperationInputBlocked(bool blocked, string message)
        {
            _operationInputBlocked = blocked;
            // The flag is set even when no overlay exists.
            if (_inputBlocker != null) _inputBlocker.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The signature fits an EventHandler, so it can be attached to an event to re-activate
        /// this window each time it fires.
        /// </summary>
        private void KeepOwnerActive(object sender, EventArgs e)
        {
            Activate();
        }

        private void RestoreInputBlockerLater(TimeSpan delay)
        {
            var blockTimer = new System.Windows.Threading.DispatcherTimer();
            blockTimer.Interval = delay;
            // Each call creates its own timer; stopping it first makes the unblock run once, on
            // the dispatcher thread.
            blockTimer.Tick += delegate
            {
                blockTimer.Stop();
                _operationInputBlocked = false;
                if (_inputBlocker != null) _inputBlocker.Visibility = Visibility.Collapsed;
            };
            blockTimer.Start();
        }

        private void LockMainWindowForModal()
        {
            // Disabling the window blocks input by itself, so the overlay is collapsed whatever
            // state it was left in.
            IsEnabled = false;
            if (_inputBlocker != null) _inputBlocker.Visibility = Visibility.Collapsed;
        }

        private void UnlockMainWindowAfterModal()
        {
            IsEnabled = true;
            if (_inputBlocker != null) _inputBlocker.Visibility = Visibility.Collapsed;
        }
    }
}
