/*
 * Handles the startup update check, account login and registration, restoring a saved session at
 * startup, and paying for API features before they run. Async network calls go through
 * UpdateClient and AccountClient, and UI changes are posted back through Dispatcher. The methods
 * share window state: _manifest for a found update, _accountBusy to stop overlapping account
 * requests, and _config, which holds the auth token and API keys that charging needs.
 * ChargeForFeatureAsync must succeed before a paid operation goes ahead, and it records each
 * charge in BillingUsageRecordStore.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;

namespace AIModelStudioWpf
{
    /// <summary>
    /// WPF main window for AI Model Studio.
    /// </summary>
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Checks that the updater executable exists beside the app before asking UpdateClient for
        /// a manifest. A non-null manifest means an update is available. Every outcome, exceptions
        /// included, ends in a UI change posted through Dispatcher.
        /// </summary>
        private async Task ConfirmStartupUpdateAsync()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string updaterExe = Path.Combine(baseDir, vg.abn.Bf());
                // With no updater present, an update could not be applied, so the manifest request
                // is skipped.
                if (!File.Exists(updaterExe))
                {
                    Dispatcher.BeginInvoke(new Action(OnUpdaterExecutableMissing));
                    return;
                }

                UpdateManifest manifest = await UpdateClient.CheckAsync(vg.abn.Rw());
                if (manifest != null)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // _manifest is set on the dispatcher thread right before
                        // ShowNewVersionReadyNotice reads it, so the prompt always sees this
                        // check's manifest.
                        _manifest = manifest;
                        ShowNewVersionReadyNotice();
                    }));
                    return;
                }

                // Unlike the other branches, this one waits for the dispatcher to run the status
                // update.
                await Dispatcher.InvokeAsync(new Action(ShowNoUpdateStatus));
            }
            catch (Exception ex)
            {
                // Failures are logged with their full stack trace and shown as a status message,
                // not rethrown.
                ApiDebugLogger.Log(vg.abn.RX(), ex.ToString());
                Dispatcher.BeginInvoke(new Action(ShowUpdateCheckFailedStatus));
            }
        }

        private void OnUpdaterExecutableMissing()
        {
            MessageBox.Show("更新器文件不存在，无法完成自动更新，请重新下载完整安装包。", "更新失败");
        }

        /// <summary>
        /// The stored manifest goes through the same prompt as any other update.
        /// </summary>
        private void ShowNewVersionReadyNotice()
        {
            PromptForUpdate(_manifest);
        }

        private void ShowNoUpdateStatus()
        {
            SetLoginStatus("");
        }

        private void ShowUpdateCheckFailedStatus()
        {
            SetLoginStatus("检查更新失败");
        }

        /// <summary>
        /// Checks run in this order: client configured, login not blocked, fields non-empty, then
        /// length rules that apply only to registration (user name at least 3 characters, password
        /// at least 6). _accountBusy is set only once the checks pass and is cleared in finally, so
        /// a failed request does not lock out later clicks.
        /// </summary>
        private async Task LoginOrRegisterAsync(bool register)
        {
            if (_accountBusy) return;
            if (!AccountClient.IsConfigured())
            {
                SetLoginStatus("\u767b\u5f55\u529f\u80fd\u7591\u4f3c\u51fa\u73b0\u95ee\u9898\uff0c\u8bf7\u5c1d\u8bd5\u66f4\u65b0\u8f6f\u4ef6\uff0c\u5982\u8fd8\u6709\u95ee\u9898\u8054\u7cfb\u548c\u738b\u8001\u5e08\u6c9f\u901a");
            }
            else if (_accountLoginBlocked)
            {
                SetLoginStatus(string.IsNullOrWhiteSpace(_accountLoginBlockedReason) ? vg.abn.RZ() : _accountLoginBlockedReason);
            }
            else
            {
                string user = _loginUserBox == null ? vg.abn.a() : _loginUserBox.Text.Trim();
                string pass = _loginPasswordBox == null ? vg.abn.a() : _loginPasswordBox.Password;
                if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
                {
                    SetLoginStatus(vg.abn.Rz());
                }
                else if (register && user.Length < 3)
                {
                    SetLoginStatus(vg.abn.rA());
                }
                else if (register && pass.Length < 6)
                {
                    SetLoginStatus(vg.abn.ra());
                }
                else
                {
                    _accountBusy = true;
                    SetLoginStatus(register ? vg.abn.rb() : vg.abn.rB());
                    // This "1"/"0" flag only feeds the log line below.
                    string remember = _rememberLoginToggle != null && _rememberLoginToggle.IsChecked == true ? "1" : "0";
                    ApiDebugLogger.Log("account", (register ? "\u5f00\u59cb\u6ce8\u518c" : "\u5f00\u59cb\u767b\u5f55") + "\uff1a\u8bb0\u4f4f\u5bc6\u7801=" + remember + "\uff0c\u8d26\u53f7=" + (user.Length == 0 ? "\u7a7a" : user) + "\uff0c\u5bc6\u7801=" + (String.IsNullOrEmpty(pass) ? "\u7a7a" : "\u5df2\u586b\u5199"));
                    try
                    {
                        AccountSessionResult session;
                        if (register)
                        {
                            // A successful registration is followed at once by a login with the
                            // same credentials, so the user ends up signed in. If registration
                            // throws, no login is tried.
                            await AccountClient.RegisterAsync(user, pass, user, GetOrCreateDeviceId(), vg.abn.Rw());
                            session = await AccountClient.LoginAsync(user, pass, GetOrCreateDeviceId(), vg.abn.Rw());
                        }
                        else
                        {
                            session = await AccountClient.LoginAsync(user, pass, GetOrCreateDeviceId(), vg.abn.Rw());
                        }
                        // Interactive login passes false here, while the startup restore passes
                        // true.
                        ApplyAccountSession(session, false);
                    }
                    catch (Exception ex)
                    {
                        ApiDebugLogger.Log(vg.abn.rC(), ex.ToString());
                        // HandleAccountVersionException gets the first chance at the error. Only
                        // if it declines is the exception message appended to a prefix specific to
                        // login or registration.
                        if (!HandleAccountVersionException(ex, vg.abn.rc()))
                            SetLoginStatus((register ? vg.abn.rd() : vg.abn.rD()) + ex.Message);
                    }
                    finally
                    {
                        _accountBusy = false;
                    }
                }
            }
        }
        /// <summary>
        /// Event handlers must be async void, so these only forward the flag to the shared method.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e) { await LoginOrRegisterAsync(false); }
        private async void RegisterButton_Click(object sender, RoutedEventArgs e) { await LoginOrRegisterAsync(true); }

        /// <summary>
        /// Restores the session from the saved AuthToken. On failure, unless the version handler
        /// takes it, the token, both API keys, the availability flags and the trial flag are
        /// cleared and saved. The account overlay then asks the user to sign in again.
        /// </summary>
        private async Task LoadAccountOnStartupAsync()
        {
            try
            {
                AccountSessionResult session = await AccountClient.MeAsync(_config.AuthToken, GetOrCreateDeviceId(), vg.abn.Rw());
                Dispatcher.BeginInvoke(new Action(() => ApplyAccountSession(session, true)));
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log(vg.abn.Ry(), ex.ToString());
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (HandleAccountVersionException(ex, vg.abn.Rx())) return;
                    _config.AuthToken = vg.abn.a();
                    _config.ApiKey = vg.abn.a();
                    _config.VideoApiKey = vg.abn.a();
                    _accountImageAvailable = false;
                    _accountVideoAvailable = false;
                    _accountTrial = false;
                    ConfigStore.Save(_config);
                    ShowAccountOverlay(vg.abn.RY());
                }));
            }
        }

        private async Task<AccountChargeResult> ChargeForFeatureAsync(string balanceType, string featureName, double amount, string localTaskId)
        {
            // Uses the balance type as the credential type and an image count of 1.
            return await ChargeForFeatureAsync(balanceType, balanceType, featureName, amount, localTaskId, 1);
        }

        private async Task<AccountChargeResult> ChargeForFeatureAsync(string balanceType, string credentialType, string featureName, double amount, string localTaskId, int imageCount)
        {
            string token = _config.AuthToken;
            // With no token, the login overlay is shown and an exception is thrown, so the caller
            // stops before starting the paid operation.
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowAccountOverlay("\u8bf7\u5148\u767b\u5f55\u6216\u6ce8\u518c\uff0c\u53d1\u8d77API\u64cd\u4f5c\u524d\u9700\u8981\u5148\u6263\u6b21\u3002");
                throw new Exception(vg.abn.df());
            }
            // The request ID joins the balance type, the feature name and a fresh GUID, so each
            // charge attempt gets a distinct ID even for the same feature.
            string requestId = (balanceType ?? vg.abn.EZ()) + vg.abn.ci() + (featureName ?? vg.abn.re()) + vg.abn.ci() + Guid.NewGuid().ToString(vg.abn.BB());
            AccountChargeResult result = await AccountClient.AuthorizeTaskAsync(token, balanceType, credentialType, featureName, amount, requestId, localTaskId, imageCount, vg.abn.Rw());
            // A pending shared payment is only logged; it must still carry an ApiKey to pass the
            // next check.
            if (result != null && result.Pending) ApiDebugLogger.Log("account", "\u626d\u8d39\u5171\u4eab\u7533\u8bf7\u5df2\u63d0\u4ea4\uff0c\u7b49\u5f85\u53e6\u4e00\u53f0\u673a\u5668\u9009\u62e9\uff1a" + featureName + "\uff0c\u7533\u8bf7ID=" + result.SharedPaymentId);
            // A missing result or empty ApiKey counts as a failed charge.
            if (result == null || string.IsNullOrWhiteSpace(result.ApiKey)) throw new Exception(vg.abn.rF());
            ApplyAccountBalances(result);
            // The recorded amount is the server's amount when non-zero, otherwise 0 for a trial,
            // otherwise the requested amount. For example, Amount 0, Trial false and amount 2.5
            // record 2.5. The balance comes from CurrentBalance after ApplyAccountBalances has
            // updated it, and is used only when the result carries balances.
            BillingUsageRecordStore.Add(
                balanceType,
                featureName,
                Math.Abs(result.Amount) > 0d ? result.Amount : result.Trial ? 0d : amount,
                result.HasBalances ? CurrentBalance(balanceType) : 0d,
                result.HasBalances,
                vg.abn.hV(),
                result.ChargeId);
            return result;
        }
    }
}
