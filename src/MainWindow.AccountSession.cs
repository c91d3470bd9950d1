/*
 * Builds the login overlay of the main window and manages the account session around it. At
 * startup a saved token is checked with the account server on a background task. A successful
 * login, registration or check goes through ApplyAccountSession, which saves the config, hides the
 * overlay and starts a five-minute heartbeat loop. Logout and a forced clear blank the same token,
 * user name, API keys and feature flags, and the heartbeat loop ends once the token is blank. Task
 * charges are authorized and refunded on the server, and any balances returned are copied into the
 * saved config. A version-too-old answer blocks login, shows the overlay and checks for an update,
 * which is downloaded in the background and handed to updater.exe before the app shuts down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfLinear = System.Windows.Controls.Orientation;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the full-window overlay once and adds it to _stage collapsed. ShowAccountOverlay
        /// and HideAccountOverlay only change its Visibility, so this must run before the overlay
        /// can appear. Their null checks make earlier calls do nothing.
        /// </summary>
        private void BuildAccountOverlay()
        {
            _accountOverlay = new Border
            {
                Width = W,
                Height = H,
                Background = new SolidColorBrush(Color.FromArgb(168, 246, 245, 243)),
                Visibility = Visibility.Collapsed
            };
            // The high z-index keeps the overlay above the other children of the stage, and its
            // filled background takes clicks over the whole window area.
            Panel.SetZIndex(_accountOverlay, 12000);

            Canvas overlay = new Canvas();
            _accountOverlay.Child = overlay;

            // Positions here and below are absolute canvas coordinates inside the W by H overlay.
            // The card spans x 304 to 1144 and y 238 to 938, and the rows, buttons and QR card are
            // placed inside it.
            Border card = Glass(304, 238, 840, 700, 36);
            overlay.Children.Add(card);
            Text(overlay, "\u767b\u5f55", 354, 296, 410, 54, 34, FontWeights.SemiBold, Colors.Text, TextAlignment.Center);

            // The user name box starts with the saved user name, while the password box below
            // always starts empty.
            _loginUserBox = Input(_config.AuthUsername);
            SettingsFieldOn(overlay, "\u7528\u6237\u540d", _loginUserBox, 354, 424, 410);

            _loginPasswordBox = new PasswordBox();
            _loginPasswordBox.FontSize = 16;
            _loginPasswordBox.FontFamily = AppleChineseFont;
            _loginPasswordBox.BorderThickness = new Thickness(0);
            _loginPasswordBox.Background = SurfaceBrush();
            _loginPasswordBox.Foreground = new SolidColorBrush(Colors.Text);
            _loginPasswordBox.Padding = new Thickness(16, 8, 16, 8);
            // The template replaces the default chrome with a rounded border. PasswordBox draws
            // its text inside the ScrollViewer named PART_ContentHost, so the template has to keep
            // that name.
            _loginPasswordBox.Template = RoundedPasswordBoxTemplate();
            _loginPasswordBox.Effect = ButtonShadow(false);
            // A click anywhere on the box while it lacks focus moves focus in and is marked
            // handled. Once the box has focus, clicks pass through as usual for caret placement.
            _loginPasswordBox.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                PasswordBox box = sender as PasswordBox;
                if (box != null && !box.IsKeyboardFocusWithin)
                {
                    box.Focus();
                    e.Handled = true;
                }
            };
            // Gaining focus switches to a lighter tint, and losing focus restores the surface
            // brush. The shadow is the same ButtonShadow(false) in both states.
            _loginPasswordBox.GotKeyboardFocus += delegate
            {
                _loginPasswordBox.Background = new SolidColorBrush(Color.FromRgb(248, 245, 244));
                _loginPasswordBox.Effect = ButtonShadow(false);
            };
            _loginPasswordBox.LostKeyboardFocus += delegate
            {
                _loginPasswordBox.Background = SurfaceBrush();
                _loginPasswordBox.Effect = ButtonShadow(false);
            };
            SettingsFieldOn(overlay, "\u5bc6\u7801", _loginPasswordBox, 354, 516, 410);

            _rememberLoginToggle = OptionBox("\u8bb0\u4f4f\u5bc6\u7801");
            // IsChecked is set before the handlers are attached, so loading the saved value does
            // not trigger a save.
            _rememberLoginToggle.IsChecked = _config.AuthRememberLogin;
            // Each change is saved at once, whether or not a login follows. ApplyAccountSession
            // reads the toggle again when a session is applied.
            _rememberLoginToggle.Checked += delegate { SaveRememberLoginPreference(true); };
            _rememberLoginToggle.Unchecked += delegate { SaveRememberLoginPreference(false); };
            Place(overlay, _rememberLoginToggle, 484, 708, 150, 32);

            Button loginButton = GlassButton("\u767b\u5f55", 354, 626, 188, 56, true);
            // Both buttons call LoginOrRegisterAsync, the login button with false and the register
            // button with true.
            loginButton.Click += async delegate { await LoginOrRegisterAsync(false); };
            overlay.Children.Add(loginButton);

            Button registerButton = GlassButton("\u6ce8\u518c", 576, 626, 188, 56, false);
            registerButton.Click += async delegate { await LoginOrRegisterAsync(true); };
            overlay.Children.Add(registerButton);

            // A separate card on the right holds a 230 pixel QR visual with caption lines beneath
            // it. None of these elements gets a click handler here.
            Border qrCard = Glass(794, 318, 280, 430, 30);
            overlay.Children.Add(qrCard);
            Canvas wechatQr = BuildQrVisual(230);
            Canvas.SetLeft(wechatQr, 819);
            Canvas.SetTop(wechatQr, 354);
            overlay.Children.Add(wechatQr);
            Text(overlay, "\u5fae\u4fe1\u626b\u7801\u767b\u5f55", 824, 606, 220, 34, 21, FontWeights.SemiBold, Colors.Text, TextAlignment.Center);
            Text(overlay, "\u5f20\u6653\u660e", 824, 644, 220, 32, 20, FontWeights.SemiBold, Color.FromRgb(32, 62, 88), TextAlignment.Center);
            Text(overlay, "\u4f7f\u7528\u5fae\u4fe1\u626b\u4e00\u626b\u5373\u53ef\u767b\u9646", 830, 688, 208, 38, 14, FontWeights.Normal, Colors.Muted, TextAlignment.Center);

            // The status line wraps within its 710 by 92 area, so longer messages passed to
            // SetLoginStatus stay inside the card.
            _loginStatusText = CreateText("", 354, 770, 710, 92, 15, FontWeights.Normal, Colors.Muted);
            _loginStatusText.TextWrapping = TextWrapping.Wrap;
            _loginStatusText.TextAlignment = TextAlignment.Center;
            overlay.Children.Add(_loginStatusText);

            _stage.Children.Add(_accountOverlay);
            // Brings the logout button and the settings account texts in line with the saved
            // config as soon as the overlay exists.
            UpdateAccountBadge();
        }

        /// <summary>
        /// Builds the template in code with FrameworkElementFactory: a border named Bd with a 14
        /// pixel corner radius and the surface brush, holding the content host.
        /// </summary>
        private static ControlTemplate RoundedPasswordBoxTemplate()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "Bd";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(14));
            border.SetValue(Border.BackgroundProperty, SurfaceBrush());
            FrameworkElementFactory scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.Name = "PART_ContentHost";
            border.AppendChild(scroll);
            return new ControlTemplate(typeof(PasswordBox)) { VisualTree = border };
        }

        /// <summary>
        /// Draws one labelled row: a 76 pixel high glass strip at (x, y), the label 22 pixels in,
        /// and the input 16 pixels down and 44 high, running from x + 132 to 26 pixels short of the
        /// right edge. For rowWidth 410 the input is 252 wide.
        /// </summary>
        private static void SettingsFieldOn(Canvas canvas, string label, Control input, double x, double y, double rowWidth)
        {
            Border row = Glass(x, y, rowWidth, 76, 18);
            canvas.Children.Add(row);
            Text(canvas, label, x + 22, y + 22, 110, 32, 19, FontWeights.Normal, Colors.Text);
            Place(canvas, input, x + 132, y + 16, rowWidth - 158, 44);
        }

        /// <summary>
        /// Picks the startup state in one of three ways. With no configured server it only logs and
        /// returns, leaving the overlay hidden. With no saved token the overlay asks for login.
        /// Otherwise the overlay shows a waiting message while MeAsync checks the token on a
        /// thread-pool task.
        /// </summary>
        private void StartAccountBootstrap()
        {
            if (!AccountClient.IsConfigured())
            {
                ApiDebugLogger.Log("account", "\u5f55\u767b\u670d\u52a1\u5668\u672a\u914d\u7f6e\uff0c\u8df3\u8fc7\u5f55\u767b\u548c\u6b21\u6570\u6821\u9a8c\u3002");
                return;
            }
            if (String.IsNullOrWhiteSpace(_config.AuthToken))
            {
                ShowAccountOverlay("\u8bf7\u5148\u767b\u5f55\u6216\u6ce8\u518c\u3002");
                return;
            }

            ShowAccountOverlay("\u6b63\u5728\u9a8c\u8bc1\u767b\u5f55\u72b6\u6001...");
            Task.Run(async delegate
            {
                try
                {
                    // MeAsync runs off the UI thread, so ApplyAccountSession, which touches
                    // controls and the config, is invoked through the dispatcher.
                    AccountSessionResult result = await AccountClient.MeAsync(_config.AuthToken, GetOrCreateDeviceId(), vg.abn.Rw());
                    await Dispatcher.InvokeAsync(delegate { ApplyAccountSession(result, true); });
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(delegate
                    {
                        // A version error is handled by HandleAccountVersionException. Any other
                        // failure is logged and its cleaned message is shown on the overlay, and
                        // the saved token is left in place.
                        if (HandleAccountVersionException(ex, "\u5f53\u524d\u7248\u672c\u8fc7\u53e4\uff0c\u8bf7\u4e0b\u8f7d\u6700\u65b0\u7248\u540e\u518d\u4f7f\u7528\u3002")) return;
                        ApiDebugLogger.Log("account", "\u767b\u5f55\u72b6\u6001\u5df2\u8fc7\u671f\uff1a" + ex.Message);
                        ShowAccountOverlay(AccountClient.CleanErrorMessage(ex));
                    });
                }
            });
        }


        /// <summary>
        /// Clears the local session before contacting the server. The token is copied first, then
        /// the config is blanked and saved and the overlay shown, so the UI is logged out even if
        /// the server call fails. Errors from LogoutAsync are swallowed, and the blank token ends
        /// the heartbeat loop at its next check.
        /// </summary>
        private async Task LogoutAccountAsync()
        {
            string token = _config.AuthToken;
            _config.AuthToken = "";
            _config.AuthUsername = "";
            _config.ApiKey = "";
            _config.VideoApiKey = "";
            _config.HasAccountBalances = false;
            _accountImageAvailable = false;
            _accountVideoAvailable = false;
            _accountTrial = false;
            ConfigStore.Save(_config);
            UpdateAccountBadge();
            ShowAccountOverlay("已退出登录。");

            // No server call is made when there was no token to revoke.
            if (!String.IsNullOrWhiteSpace(token))
            {
                try { await AccountClient.LogoutAsync(token); } catch { }
            }
        }

        /// <summary>
        /// Saves only the flag and leaves the token as it is; the log line records both.
        /// </summary>
        private void SaveRememberLoginPreference(bool remember)
        {
            _config.AuthRememberLogin = remember;
            ConfigStore.Save(_config);
            ApiDebugLogger.Log("account", "记住密码设置已保存：" + remember + "，当前是否已有Token：" + (!String.IsNullOrWhiteSpace(_config.AuthToken)));
        }

        /// <summary>
        /// Stores a session result from login, registration or the startup check. A null result
        /// throws. An empty result token keeps the existing one, while the user name is always
        /// replaced, with null becoming empty. The API keys are cleared each time. Balances are
        /// overwritten only when the server sends them; otherwise the saved balances and
        /// HasAccountBalances stay as they were. The config is saved before the badge update, then
        /// the overlay is hidden and a new heartbeat round starts.
        /// </summary>
        private void ApplyAccountSession(AccountSessionResult result, bool fromBootstrap)
        {
            if (result == null) throw new Exception("\u767b\u5f55\u72b6\u6001\u89e3\u6790\u5931\u8d25\u3002");
            if (!String.IsNullOrWhiteSpace(result.Token)) _config.AuthToken = result.Token;
            _config.AuthUsername = result.Username ?? "";
            // The remember choice comes from the toggle when the overlay exists; without it the
            // saved value is kept.
            if (_rememberLoginToggle != null) _config.AuthRememberLogin = _rememberLoginToggle.IsChecked == true;
            _config.ApiKey = "";
            _config.VideoApiKey = "";
            _accountImageAvailable = result.ImageAvailable;
            _accountVideoAvailable = result.VideoAvailable;
            _accountTrial = result.Trial;
            if (result.HasBalances)
            {
                _config.ImageBalance = result.ImageBalance;
                _config.VideoBalance = result.VideoBalance;
                _config.HasAccountBalances = true;
            }
            ConfigStore.Save(_config);
            UpdateAccountBadge();
            HideAccountOverlay();
            StartAccountHeartbeat();
        }

        /// <summary>
        /// Only writes a log entry and changes no state.
        /// </summary>
        private void RefreshRestoredTaskApiKeys()
        {
            ApiDebugLogger.Log("account", "恢复任务改为使用服务器档案中的通用 Key，KieAiService 会按任务图片/视频类型使用对应余额。");
        }

        /// <summary>
        /// Counter of heartbeat loops. Only the loop whose captured round still equals it keeps
        /// sending heartbeats.
        /// </summary>
        private int _heartbeatRound;

        /// <summary>
        /// Sends a heartbeat every five minutes (5 * 60 * 1000 = 300,000 ms) while a token exists.
        /// The delay comes before the first heartbeat, and the round and token are checked after
        /// each delay, so a stale loop exits without sending.
        /// </summary>
        private void StartAccountHeartbeat()
        {
            string token = _config.AuthToken;
            if (String.IsNullOrWhiteSpace(token)) return;
            // Each applied session starts a new round; an older loop sees the round change and ends.
            int round = ++_heartbeatRound;
            Task.Run(async delegate
            {
                // The loop re-reads the token every round and ends once logout or
                // ForceClearAccountSession blanks it, or a later session starts its own loop.
                while (!String.IsNullOrWhiteSpace(_config.AuthToken))
                {
                    try
                    {
                        await Task.Delay(5 * 60 * 1000);
                        if (round != _heartbeatRound || String.IsNullOrWhiteSpace(_config.AuthToken)) break;
                        await AccountClient.HeartbeatAsync(_config.AuthToken, GetOrCreateDeviceId(), vg.abn.Rw());
                    }
                    catch (Exception ex)
                    {
                        // A version-too-old answer clears the session on the UI thread and ends
                        // the loop. Any other error is only logged, and the loop waits for the
                        // next round.
                        if (AccountClient.IsVersionTooOldException(ex))
                        {
                            await Dispatcher.InvokeAsync(delegate
                            {
                                ForceClearAccountSession("版本过旧");
                            });
                            break;
                        }
                        ApiDebugLogger.Log("account", "心跳失败：" + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Only makes the overlay visible and sets the message; the fields keep whatever they hold.
        /// </summary>
        private void ShowAccountOverlay(string message)
        {
            if (_accountOverlay != null) _accountOverlay.Visibility = Visibility.Visible;
            SetLoginStatus(message);
        }

        /// <summary>
        /// Clears the same fields as LogoutAccountAsync without any server call, and also sets the
        /// login-blocked flag and reason. An empty or blank message falls back to a default reason.
        /// The heartbeat loop passes its own short text, which then becomes the shown reason.
        /// </summary>
        private void ForceClearAccountSession(string message)
        {
            _accountLoginBlocked = true;
            _accountLoginBlockedReason = String.IsNullOrWhiteSpace(message) ? "当前版本过旧，请更新客户端。" : message;
            _config.AuthToken = "";
            _config.AuthUsername = "";
            _config.ApiKey = "";
            _config.VideoApiKey = "";
            _config.HasAccountBalances = false;
            _accountImageAvailable = false;
            _accountVideoAvailable = false;
            _accountTrial = false;
            ConfigStore.Save(_config);
            UpdateAccountBadge();
            ShowAccountOverlay(_accountLoginBlockedReason);
        }

        private void HideAccountOverlay()
        {
            if (_accountOverlay != null) _accountOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Lets the login button act again: a click while login is blocked shows the reason.
        /// </summary>
        private void ResetLoginButton()
        {
            _accountBusy = false;
        }

        private void SetLoginStatus(string message)
        {
            // Null becomes an empty string, and calls made before the overlay exists are ignored.
            if (_loginStatusText != null) _loginStatusText.Text = message ?? "";
        }

        /// <summary>
        /// Logged in needs both a non-blank user name and a non-blank token. Each target control is
        /// checked for null, so this can run before the settings view or logout button exist.
        /// </summary>
        private void UpdateAccountBadge()
        {
            bool loggedIn = !String.IsNullOrWhiteSpace(_config.AuthUsername) && !String.IsNullOrWhiteSpace(_config.AuthToken);
            if (_logoutButton != null) _logoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            if (_settingsAccountValue != null) _settingsAccountValue.Text = loggedIn ? _config.AuthUsername : "\u672a\u767b\u5f55";
            if (_settingsFeatureValue != null) _settingsFeatureValue.Text = AccountFeatureText();
        }

        /// <summary>
        /// Joins the enabled feature labels with the Chinese enumeration comma. With both flags set
        /// the result is the image label, the comma, then the video label. With neither set it
        /// returns a fixed message.
        /// </summary>
        private string AccountFeatureText()
        {
            List<string> parts = new List<string>();
            if (_accountImageAvailable) parts.Add("图片生成");
            if (_accountVideoAvailable) parts.Add("视频生成");
            return parts.Count == 0 ? "当前账号没有可用功能" : String.Join("、", parts.ToArray());
        }

        private void ApplyAccountBalances(AccountChargeResult result)
        {
            // Results without balances leave the saved values unchanged. The in-memory feature
            // flags and the badge are not touched here.
            if (result == null || !result.HasBalances) return;
            _config.ImageBalance = result.ImageBalance;
            _config.VideoBalance = result.VideoBalance;
            _config.HasAccountBalances = true;
            ConfigStore.Save(_config);
        }

        private double CurrentBalance(string balanceType)
        {
            // Only a case-insensitive "video" selects the video balance. Any other value,
            // including null, gets the image balance.
            return String.Equals(balanceType, "video", StringComparison.OrdinalIgnoreCase) ? _config.VideoBalance : _config.ImageBalance;
        }

        /// <summary>
        /// Needs a saved token; without one it shows the overlay and throws so the caller stops. It
        /// authorizes with credentialType passed twice, the numbers 0 and 1, a fresh GUID in
        /// 32-hex-digit form and the local task id. A pending result is logged with its
        /// SharedPaymentId. Balances from the result are saved either way.
        /// </summary>
        private async Task<AccountChargeResult> AuthorizeForQueryAsync(string credentialType, string featureName, string localTaskId)
        {
            if (String.IsNullOrWhiteSpace(_config.AuthToken))
            {
                ShowAccountOverlay("\u8bf7\u5148\u767b\u5f55\u6216\u6ce8\u518c\u3002");
                throw new Exception("\u672a\u767b\u5f55");
            }
            AccountChargeResult result = await AccountClient.AuthorizeTaskAsync(_config.AuthToken, credentialType, credentialType, featureName, 0, Guid.NewGuid().ToString("N"), localTaskId, 1, vg.abn.Rw());
            if (result.Pending) ApiDebugLogger.Log("account", "\u4efb\u52a1\u67e5\u8be2\u5171\u4eab\u7533\u8bf7\u5df2\u63d0\u4ea4\uff0c\u7b49\u5f85\u53e6\u4e00\u53f0\u673a\u5668\u9009\u62e9\uff1a" + featureName + "\uff0c\u7533\u8bf7ID=" + result.SharedPaymentId);
            ApplyAccountBalances(result);
            return result;
        }

        private async Task RefundChargeAsync(AccountChargeResult charge, string featureName, string reason)
        {
            // A null or pending charge, a missing ChargeId or a missing token means there is
            // nothing to refund, so it returns at once. Server errors are logged, not thrown, so a
            // failed refund does not break the caller's own failure path.
            if (charge == null || charge.Pending || String.IsNullOrWhiteSpace(charge.ChargeId) || String.IsNullOrWhiteSpace(_config.AuthToken)) return;
            try
            {
                AccountChargeResult result = await AccountClient.RefundAsync(_config.AuthToken, charge.ChargeId, reason, vg.abn.Rw());
                ApplyAccountBalances(result);
                ApiDebugLogger.Log("account", "已返还失败任务次数：" + featureName);
            }
            catch (Exception ex)
            {
                ApiDebugLogger.Log("account", "返还次数失败：" + featureName + "，原因：" + ex.Message);
            }
        }

        private void RefundChargeQuiet(AccountChargeResult charge, string featureName, string reason)
        {
            // Waits synchronously for the refund. Any exception that reaches Wait is logged and
            // not rethrown.
            try { RefundChargeAsync(charge, featureName, reason).Wait(); }
            catch (Exception ex) { ApiDebugLogger.Log("account", "提交返还请求失败：" + featureName + "，原因：" + ex.Message); }
        }

        /// <summary>
        /// Cost per call by API name, compared case-insensitively: 1.2 for nanoBananaPro, 0.5 for
        /// gptImage2ImageToImage, and 0.3 for nanoBanana2 and for any other name, including null.
        /// </summary>
        private static double ImageGenerationCost(string apiName)
        {
            if (String.Equals(apiName, "nanoBananaPro", StringComparison.OrdinalIgnoreCase)) return 1.2;
            if (String.Equals(apiName, "nanoBanana2", StringComparison.OrdinalIgnoreCase)) return 0.3;
            if (String.Equals(apiName, "gptImage2ImageToImage", StringComparison.OrdinalIgnoreCase)) return 0.5;
            return 0.3;
        }

        /// <summary>
        /// Matches the same names as ImageGenerationCost, so a new API needs an entry in both.
        /// Unknown names fall back to a generic image label.
        /// </summary>
        private static string ImageGenerationFeatureName(string apiName)
        {
            if (String.Equals(apiName, "nanoBananaPro", StringComparison.OrdinalIgnoreCase)) return "图片生成-NanoBanana Pro";
            if (String.Equals(apiName, "nanoBanana2", StringComparison.OrdinalIgnoreCase)) return "图片生成-NanoBanana2";
            if (String.Equals(apiName, "gptImage2ImageToImage", StringComparison.OrdinalIgnoreCase)) return "图片生成-GPT Image2 图生图";
            return "\u56fe\u7247\u751f\u6210";
        }

        /// <summary>
        /// Creates the device id on first use and saves it, so later calls and later runs reuse it.
        /// The id is a GUID written as 32 hex digits without hyphens.
        /// </summary>
        private string GetOrCreateDeviceId()
        {
            if (!String.IsNullOrWhiteSpace(_config.AuthDeviceId)) return _config.AuthDeviceId;
            _config.AuthDeviceId = Guid.NewGuid().ToString("N");
            ConfigStore.Save(_config);
            return _config.AuthDeviceId;
        }

        private void BlockOperationInput()
        {
            // The flag is set even when the blocker control does not exist. When the blocker does
            // exist it is shown and given focus.
            _operationInputBlocked = true;
            if (_inputBlocker == null) return;
            _inputBlocker.Visibility = Visibility.Visible;
            _inputBlocker.Focus();
        }

        private void UnblockOperationInputSoon()
        {
            // Unblocks after 1.2 seconds rather than at once. The timer stops on its first tick,
            // so it fires only once, and each call creates its own timer.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1200);
            timer.Tick += delegate
            {
                timer.Stop();
                _operationInputBlocked = false;
                if (_inputBlocker != null) _inputBlocker.Visibility = Visibility.Collapsed;
            };
            timer.Start();
        }

        private void PromptForUpdate(UpdateManifest manifest)
        {
            // A forced update shows an OK box and then always continues. An optional one continues
            // only on Yes. The notes section is added only when the manifest has notes.
            if (manifest == null) return;

            string notes = String.IsNullOrWhiteSpace(manifest.notes) ? "" : "\n\n\u66f4\u65b0\u5185\u5bb9\uff1a\n" + manifest.notes;
            string message = "\u68c0\u6d4b\u5230\u65b0\u7248\u672c " + manifest.version + "\u3002" + notes +
                (manifest.force ? "\n\n\u8fd9\u662f\u5f3a\u5236\u66f4\u65b0\uff0c\u66f4\u65b0\u5b8c\u6210\u540e\u7a0b\u5e8f\u4f1a\u81ea\u52a8\u91cd\u542f\u3002"
                                : "\n\n\u662f\u5426\u73b0\u5728\u66f4\u65b0\uff1f\u66f4\u65b0\u5b8c\u6210\u540e\u9700\u8981\u91cd\u542f\u7a0b\u5e8f\u3002");

            if (manifest.force)
            {
                MessageBox.Show(message, "\u5f3a\u5236\u66f4\u65b0", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBoxResult result = MessageBox.Show(message, "\u53d1\u73b0\u65b0\u7248\u672c", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result != MessageBoxResult.Yes) return;
            }

            StartUpdateWhenReady(manifest);
        }

        private bool HandleAccountVersionException(Exception ex, string statusText)
        {
            // Any other exception returns false, so the caller falls back to its normal handling.
            // For a version error it blocks login, shows the text and checks for an update in the
            // background. A found update is stored as pending and offered on the UI thread, and
            // check failures are only logged.
            if (!AccountClient.IsVersionTooOldException(ex)) return false;
            _accountLoginBlocked = true;
            _accountLoginBlockedReason = statusText;
            ShowAccountOverlay(statusText);
            SetLoginStatus(statusText);
            Task.Run(async delegate
            {
                try
                {
                    UpdateManifest manifest = await UpdateClient.CheckAsync(vg.abn.Rw());
                    await Dispatcher.InvokeAsync(delegate
                    {
                        if (manifest != null && manifest.hasUpdate)
                        {
                            _pendingUpdateManifest = manifest;
                            PromptForUpdate(manifest);
                        }
                    });
                }
                catch (Exception updateEx)
                {
                    ApiDebugLogger.Log("update", "版本过旧后检查更新失败：" + updateEx.Message);
                }
            });
            return true;
        }

        private void StartUpdateWhenReady(UpdateManifest manifest)
        {
            // While any API call is running, the manifest is kept as pending and the user is told
            // to wait instead of starting the download.
            if (HasRunningApiCalls())
            {
                _pendingUpdateManifest = manifest;
                MessageBox.Show("\u6b63\u5728\u8c03\u7528 API\uff0c\u8bf7\u7b49API\u8c03\u7528\u7ed3\u675f\u540e\u518d\u66f4\u65b0\u8f6f\u4ef6\u3002", "\u7001\u626d\u8d39");
                return;
            }
            BeginUpdateDownload(manifest);
        }

        private void BeginUpdateDownload(UpdateManifest manifest)
        {
            // Downloads on a thread-pool task, then returns to the UI thread to launch the updater
            // or show the error.
            Task.Run(async delegate
            {
                try
                {
                    string packagePath = await UpdateClient.DownloadPackageAsync(manifest);
                    await Dispatcher.InvokeAsync(delegate { LaunchUpdater(packagePath, manifest.version); });
                }
                catch (Exception ex)
                {
                    await Dispatcher.InvokeAsync(delegate { MessageBox.Show("\u66f4\u65b0\u5931\u8d25\uff1a" + ex.Message, "\u66f4\u65b0\u5931\u8d25"); });
                }
            });
        }

        /// <summary>
        /// Starts updater.exe from the application folder with this process id, the package path,
        /// the target folder, the version (empty when null) and the exe name as quoted arguments,
        /// then shuts the application down. A missing updater shows a message and the app keeps
        /// running.
        /// </summary>
        private void LaunchUpdater(string packagePath, string manifestVersion)
        {
            try
            {
                // The trailing backslash is trimmed so the quoted --target value does not end in a
                // backslash before its closing quote, which standard Windows argument parsing
                // would treat as an escaped quote.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                string updaterPath = Path.Combine(appDir, "updater.exe");
                if (!File.Exists(updaterPath))
                {
                    MessageBox.Show("\u66f4\u65b0\u5668\u6587\u4ef6\u4e0d\u5b58\u5728\uff0c\u65e0\u6cd5\u5b8c\u6210\u81ea\u52a8\u66f4\u65b0\uff0c\u8bf7\u91cd\u65b0\u4e0b\u8f7d\u5b8c\u6574\u5b89\u88c5\u5305\u3002", "\u66f4\u65b0\u5931\u8d25");
                    return;
                }

                Process current = Process.GetCurrentProcess();
                string args = "--parent-pid " + current.Id +
                              " --package \"" + packagePath + "\"" +
                              " --target \"" + appDir + "\"" +
                              " --version \"" + (manifestVersion ?? "") + "\"" +
                              " --exe \"" + UpdateManifest.TargetExeName + "\"";
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                Process.Start(psi);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("\u542f\u52a8\u66f4\u65b0\u5668\u5931\u8d25\uff1a" + ex.Message, "\u66f4\u65b0\u5931\u8d25");
            }
        }

        private void TryDragWindow(object sender, MouseButtonEventArgs e)
        {
            // Drags only on a left press that did not start on an interactive control. DragMove
            // throws when the left button is no longer down, so its errors are ignored.
            if (e.ChangedButton != MouseButton.Left) return;
            if (IsInteractiveSource(e.OriginalSource as DependencyObject)) return;
            try { DragMove(); } catch { }
        }

        /// <summary>
        /// Walks up from the clicked element, using the visual parent and falling back to the
        /// logical parent for elements outside the visual tree. It returns true at the first
        /// button, text box, password box, combo box, scroll bar, ImageSlot or ToggleBox, and false
        /// once the walk runs out of parents.
        /// </summary>
        private static bool IsInteractiveSource(DependencyObject source)
        {
            while (source != null)
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase ||
                    source is System.Windows.Controls.Primitives.TextBoxBase ||
                    source is PasswordBox ||
                    source is ComboBox ||
                    source is System.Windows.Controls.Primitives.ScrollBar ||
                    source is ImageSlot ||
                    source is ToggleBox)
                {
                    return true;
                }
                DependencyObject visualParent = VisualTreeHelper.GetParent(source);
                source = visualParent ?? LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

    }
}
