using System;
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
        /// A manifest without a package URL is treated as a failure. Failures are logged, and the
        /// middle page is shown instead of an update.
        /// </summary>
        private async Task PromptAndInstallUpdateAsync()
        {
            try
            {
                var manifest = await UpdateClient.GetLatestManifestAsync();
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.packageUrl))
                {
                    throw new Exception(AppText.YunFuWuWeiFa);
                }

                // Handed to the UI thread, where the update may still be skipped if a modal or AI
                // task is active.
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    StartUpdateWhenReady(manifest);
                }));
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log(AppText.ShangBaoJc, ex.ToString());
                Dispatcher.BeginInvoke(new Action(ShowMiddlePage));
            }
        }

        /// <summary>
        /// Downloads the package, then starts the updater on the UI thread. Download errors are
        /// logged and shown in a message box.
        /// </summary>
        private async Task DownloadAndInstallUpdateAsync(UpdateManifest manifest)
        {
            try
            {
                string packagePath = await UpdateClient.DownloadPackageAsync(manifest);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    LaunchUpdater(packagePath, manifest.version);
                }));
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log(AppText.XiazaiiA, ex.ToString());
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    MessageBox.Show(AppText.JixuBaoCun + ex.Message, AppText.JiaoYan);
                }));
            }
        }
    }
}
