/*
 * Builds the window's whole interface on a fixed design-size canvas that a Viewbox scales to the
 * window. It draws its own title-bar buttons and a row of generator tabs, then adds four page
 * canvases, of which only the operation page starts visible. After every page exists, it restores
 * saved operation state and starts a background startup check. That check keeps login blocked
 * until the config, local and output-folder checks all pass, and only then runs the update check
 * and a remembered login. Closing always saves operation state first, and it is refused while API
 * calls are still running.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using WinFormsClipboard = System.Windows.Forms.Clipboard;
using WinFormsClipboardDataObject = System.Windows.Forms.DataObject;
using WinFormsClipboardImageFormats = System.Windows.Forms.TextDataFormat;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Logical design width; every coordinate in Build is in this W×H space, and the Viewbox
        /// maps it onto the real window size.
        /// </summary>
        private const double W = 1448;
        /// <summary>
        /// Logical design height, paired with W both for the stage size and for the startup fit
        /// calculation.
        /// </summary>
        private const double H = 1320;
        private const int VideoReferenceShotCount = 6;
        internal const string AppVersion = "1.0.83";
        private readonly AppConfig _config;
        /// <summary>
        /// Generation state per string key, filled and read by the generation code rather than in
        /// Build.
        /// </summary>
        private readonly Dictionary<string, GenerationState> _tasks = new Dictionary<string, GenerationState>();
        private readonly Dictionary<string, ModelTaskStash> _modelTaskStashes = new Dictionary<string, ModelTaskStash>();
        private Canvas _stage;
        private Canvas _operationPage;
        private Canvas _settingsPage;
        private Canvas _usagePage;
        private Canvas _rechargePage;
        private Button _settingsButton;
        private Button _usageButton;
        private Button _rechargeButton;
        private Button _modelGeneratorButton;
        private Button _detailGeneratorButton;
        private Button _mainImageGeneratorButton;
        private Button _physicalImageGeneratorButton;
        private Button _videoGeneratorButton;
        private Canvas _detailGeneratorCenter;
        private Canvas _mainImageGeneratorCenter;
        private Canvas _physicalImageGeneratorCenter;
        private Canvas _videoGeneratorCenter;
        private string _activeGenerator = vg.abn.z();
        private readonly List<UIElement> _modelGeneratorCenterElements = new List<UIElement>();
        private bool _detailGeneratorActive;
        private Canvas _mainImageRowsCanvas;
        private Canvas _physicalImageRowsCanvas;
        private readonly List<ImageSlot> _detailModelSlots = new List<ImageSlot>();
        private readonly List<ImageSlot> _detailClothingDetailSlots = new List<ImageSlot>();
        private readonly List<TextBox> _detailColorBoxes = new List<TextBox>();
        private readonly List<CheckBox> _detailBoardChecks = new List<CheckBox>();
        private readonly List<ComboBox> _detailBoardImageBoxes = new List<ComboBox>();
        private readonly List<Button> _detailBoardReferenceButtons = new List<Button>();
        private readonly List<Border> _detailColorPills = new List<Border>();
        private ImageSlot _detailClothingFrontSlot;
        private ImageSlot _detailClothingBackSlot;
        private TextBox _detailStyleNameBox;
        private TextBox _detailSkuBox;
        private TextBox _detailFabricBox;
        private TextBox _detailHighlightsBox;
        private TextBox _detailSizeRangeBox;
        private bool _detailSizeRangeTyped;
        private Ellipse _detailSizeNumericDot;
        private Ellipse _detailSizeNumericInnerDot;
        private Ellipse _detailSizeLetterDot;
        private Ellipse _detailSizeLetterInnerDot;
        private Canvas _detailSizeTable;
        private readonly List<TextBox> _detailSizeCells = new List<TextBox>();
        private TextBox _detailRequirementText;
        private Button _detailStartButton;
        private Border _detailAiOverlay;
        private readonly List<ImageSlot> _mainImageSlots = new List<ImageSlot>();
        private readonly List<MainImageRowUi> _mainImageRows = new List<MainImageRowUi>();
        private readonly List<PhysicalImageRowUi> _physicalImageRows = new List<PhysicalImageRowUi>();
        private TextBox _mainImageSkuBox;
        private readonly List<ImageSlot> _videoSlots = new List<ImageSlot>();
        private TextBox _videoRequirementText;
        private TextBox _videoScriptText;
        private TextBox _videoScriptImproveText;
        private TextBox _videoGridImproveText;
        private ComboBox _videoRatioBox;
        private ComboBox _videoResolutionBox;
        private TextBox _videoSkuBox;
        private TextBox _videoTaskIdBox;
        private string _videoScriptState = vg.abn.aA();
        private TextBlock _videoStatusText;
        private Border _videoScriptProgressFill;
        private Button _videoScriptStatusButton;
        private Button _videoScriptButton;
        private Button _videoSubmitButton;
        private Button _videoQueryButton;
        private Button _videoQueryAllButton;
        private ImageSlot _videoGridSlot;
        private readonly List<ImageSlot> _videoPreviewSlots = new List<ImageSlot>();
        private readonly List<Button> _videoPreviewSelectButtons = new List<Button>();
        private readonly List<string> _videoShotPaths = new List<string>();
        private string _videoGridPrompt = vg.abn.a();
        private string _videoScriptJson = vg.abn.a();
        private string _videoGridPath = vg.abn.a();
        private string _videoScriptVersionId = vg.abn.a();
        private string _videoGridScriptVersionId = vg.abn.a();
        private string _videoPreviewTempDir = vg.abn.a();
        private int _videoShotEditRunning;
        private readonly List<ImageSlot> _modelDetailSlots = new List<ImageSlot>();
        private ImageSlot _modelFrontSlot;
        private ImageSlot _modelSideSlot;
        private ImageSlot _clothingFrontSlot;
        private ImageSlot _clothingBackSlot;
        private ImageSlot _detailSlot;
        private ImageSlot _sceneSlot;
        private ComboBox _genderBox;
        private ComboBox _gender2Box;
        private TextBox _ageBox;
        private TextBox _age2Box;
        private TextBox _modelSkuBox;
        private TextBox _countBox;
        private TextBox _backCountBox;
        private ComboBox _ratioBox;
        private ComboBox _apiBox;
        private ComboBox _styleBox;
        private TextBox _clothingText;
        private TextBox _extraText;
        private TextBlock _gender2Label;
        private TextBlock _age2Label;
        private CheckBox _whiteFrontBox;
        private CheckBox _whiteBackBox;
        private TextBlock _whiteLabel;
        private TextBlock _detailLabel;
        private TextBlock _clothingLabel;
        private TextBlock _extraLabel;
        private TextBlock _clothingCounter;
        private TextBlock _extraCounter;
        private readonly List<CheckBox> _detailBoxes = new List<CheckBox>();
        private readonly List<FrameworkElement> _dynamicControls = new List<FrameworkElement>();
        private Button _startButton;
        private Button _newTaskButton;
        private bool _startGenerationClickGuard;
        private StackPanel _draftList;
        private StackPanel _taskList;
        private StackPanel _modelDraftList;
        private StackPanel _mainImageDraftList;
        private StackPanel _physicalImageDraftList;
        private StackPanel _detailDraftList;
        private StackPanel _videoDraftList;
        private StackPanel _modelTaskList;
        private StackPanel _mainImageTaskList;
        private StackPanel _physicalImageTaskList;
        private StackPanel _detailTaskList;
        private StackPanel _videoTaskList;
        private ScrollViewer _draftScroller;
        private ScrollViewer _taskScroller;
        private TextBox _saveDirBox;
        private ComboBox _defaultApiBox;
        private ComboBox _defaultRatioBox;
        private TextBox _defaultCountBox;
        private ToggleBox _rememberToggle;
        private ToggleBox _soundToggle;
        private ComboBox _usageKeyTypeBox;
        private TextBlock _usageMaskedKey;
        private TextBlock _usageTokenName;
        private TextBlock _usageTotal;
        private TextBlock _usageBalance;
        private TextBlock _usageUsed;
        private TextBlock _usageStatus;
        private StackPanel _usageRows;
        private TextBlock _usagePageText;
        private Button _usagePrevButton;
        private Button _usageNextButton;
        private readonly List<UsageRecord> _usageRecords = new List<UsageRecord>();
        private bool _usageLoading;
        private int _usagePageIndex = 1;
        private int _usagePageCount = 1;
        private int _runningApiCalls;
        /// <summary>
        /// Set by OnClosing when a close is refused because API calls are still running.
        /// </summary>
        private bool _closeAfterRunningTasks;
        /// <summary>
        /// When true, OnClosing skips the running-call check and lets the window close at once.
        /// </summary>
        private bool _allowClose;
        private bool _restoringOperationState;
        private bool _operationStateReady;
        private int _draftSerial = 1;
        private UpdateManifest _pendingUpdateManifest;
        private UpdateManifest _manifest;
        /// <summary>
        /// Full-stage overlay built by BuildInputBlocker; it starts collapsed and swallows pointer
        /// and key input while shown.
        /// </summary>
        private Border _inputBlocker;
        private bool _operationInputBlocked;
        private int _operationStateSaveSerial;
        private readonly object _operationStateSaveLock = new object();
        private Border _accountOverlay;
        private TextBox _loginUserBox;
        private PasswordBox _loginPasswordBox;
        private TextBlock _loginStatusText;
        private CheckBox _rememberLoginToggle;
        private TextBlock _settingsAccountValue;
        private TextBlock _settingsFeatureValue;
        private Button _logoutButton;
        private bool _accountBusy;
        /// <summary>
        /// Set to true when startup validation begins, so login stays blocked until the background
        /// checks finish and recompute it.
        /// </summary>
        private bool _accountLoginBlocked;
        private bool _accountImageAvailable;
        private bool _accountVideoAvailable;
        private bool _accountTrial;
        /// <summary>
        /// Text shown in the account overlay while login is blocked; at the end of validation it
        /// holds the final reason, or an empty string.
        /// </summary>
        private string _accountLoginBlockedReason = vg.abn.a();
        private string _modelOutfitCacheKey = vg.abn.a();
        private string _modelOutfitCacheText = vg.abn.a();

        public MainWindow()
        {
            // Config is loaded before Build because startup validation, which Build starts, reads
            // _config.
            _config = ConfigStore.Load();
            // The design size is multiplied by a preset scale so the first window fits the work
            // area.
            var startupScale = ResolveStartupScale();
            Width = W * startupScale;
            Height = H * startupScale;
            // MinWidth and MinHeight never exceed the starting size; at scale 0.75 the width is
            // 1086, so MinWidth is 1086, while the height is 990 and MinHeight stays 820.
            MinWidth = Math.Min(1200, Width);
            MinHeight = Math.Min(820, Height);
            Title = vg.abn.aa();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // With no system title bar, the minimize, maximize and close buttons built in Build
            // and the drag handler on the stage stand in for the window chrome.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = false;
            Background = AppBackgroundBrush();
            FontFamily = AppleChineseFont;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
            SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType);
            Icon = LoadEmbeddedImage(vg.abn.aB());
            // Build runs last, after the window's size, font and text options are set.
            Build();
        }

        /// <summary>
        /// Picks the largest preset scale that fits the work area minus a 24 px margin on each
        /// axis. Example: a 1920×1040 work area gives 1896/1448 ≈ 1.31 and 1016/1320 ≈ 0.77, so
        /// fitScale is 0.77; 1.0, 0.90 and 0.80 are too large, and 0.75 is returned.
        /// </summary>
        private static double ResolveStartupScale()
        {
            var availableWidth = SystemParameters.WorkArea.Width - 24;
            var availableHeight = SystemParameters.WorkArea.Height - 24;
            // A work area with no usable size falls back to full scale.
            if (availableWidth <= 0 || availableHeight <= 0)
                return 1;
            var fitScale = Math.Min(availableWidth / W, availableHeight / H);
            var candidates = new[] { 1.0, 0.90, 0.80, 0.75, 0.67, 0.60, 0.55, 0.50, 0.45 };
            foreach (var candidate in candidates)
            {
                if (fitScale >= candidate)
                    return candidate;
            }
            // Below every preset the raw fit is used, but never less than 0.40. A fit of 0.42
            // returns 0.42, while a fit of 0.30 returns 0.40, which leaves a window larger than
            // the work area.
            return Math.Max(0.40, fitScale);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // State is saved before the decision, so it is persisted even when the close is
            // refused.
            SaveOperationStateImmediate();
            // While calls are running and closing is not yet allowed, the close is cancelled, the
            // close-after-tasks flag is set and a message is shown. base.OnClosing is not reached
            // in that case.
            if (!_allowClose && HasRunningApiCalls())
            {
                e.Cancel = true;
                _closeAfterRunningTasks = true;
                MessageBox.Show(vg.abn.ab(), vg.abn.aC());
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Builds a Grid, then a uniform Viewbox, then a W×H stage Canvas. Uniform stretch keeps
        /// the design's aspect ratio, so a window of a different shape gets empty bands in the root
        /// background.
        /// </summary>
        private void Build()
        {
            var root = new Grid();
            root.Background = AppBackgroundBrush();
            root.UseLayoutRounding = true;
            root.SnapsToDevicePixels = true;
            root.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
            root.SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType);
            Content = root;
            var viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            root.Children.Add(viewbox);
            _stage = new Canvas
            {
                Width = W,
                Height = H,
                Background = AppBackgroundBrush(),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            _stage.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
            _stage.SetValue(TextOptions.TextRenderingModeProperty, TextRenderingMode.ClearType);
            // A Preview handler on the stage tunnels before any child's handlers, so TryDragWindow
            // sees every left-button press anywhere on the stage, including presses over buttons.
            _stage.PreviewMouseLeftButtonDown += TryDragWindow;
            viewbox.Child = _stage;
            var main = Glass(24, 25, 1400, 1270, 28);
            // Clears whatever effect Glass put on the main panel.
            main.Effect = null;
            _stage.Children.Add(main);
            // Header label at design coordinates (54, 49), 96×40, in bold 18 pt.
            Text(_stage, vg.abn.ac(), 54, 49, 96, 40, 18, FontWeights.Bold, Colors.Text);
            // The five generator tabs sit at y=49 in one row, with x running 172, 308, 444, 572,
            // 700; only the model tab is passed true.
            _modelGeneratorButton = GlassButton(vg.abn.aD(), 172, 49, 126, 40, true);
            _modelGeneratorButton.FontSize = 14;
            _modelGeneratorButton.FontWeight = FontWeights.Bold;
            _modelGeneratorButton.Click += delegate { ShowModelGenerator(); };
            // Z-index 10 keeps the header buttons above the page canvases. Those canvases are
            // added later with the default z-index, so at equal z-index they would draw over the
            // buttons.
            Panel.SetZIndex(_modelGeneratorButton, 10);
            _stage.Children.Add(_modelGeneratorButton);
            _detailGeneratorButton = GlassButton(vg.abn.ad(), 308, 49, 126, 40, false);
            _detailGeneratorButton.FontSize = 14;
            _detailGeneratorButton.FontWeight = FontWeights.Bold;
            _detailGeneratorButton.Click += delegate { ShowDetailGenerator(); };
            Panel.SetZIndex(_detailGeneratorButton, 10);
            _stage.Children.Add(_detailGeneratorButton);
            _mainImageGeneratorButton = GlassButton(vg.abn.aE(), 444, 49, 118, 40, false);
            _mainImageGeneratorButton.FontSize = 14;
            _mainImageGeneratorButton.FontWeight = FontWeights.Bold;
            _mainImageGeneratorButton.Click += delegate { ShowMainImageGenerator(); };
            Panel.SetZIndex(_mainImageGeneratorButton, 10);
            _stage.Children.Add(_mainImageGeneratorButton);
            _physicalImageGeneratorButton = GlassButton(vg.abn.ae(), 572, 49, 118, 40, false);
            _physicalImageGeneratorButton.FontSize = 14;
            _physicalImageGeneratorButton.FontWeight = FontWeights.Bold;
            _physicalImageGeneratorButton.Click += delegate { ShowPhysicalImageGenerator(); };
            Panel.SetZIndex(_physicalImageGeneratorButton, 10);
            _stage.Children.Add(_physicalImageGeneratorButton);
            _videoGeneratorButton = GlassButton(vg.abn.aF(), 700, 49, 118, 40, false);
            _videoGeneratorButton.FontSize = 14;
            _videoGeneratorButton.FontWeight = FontWeights.Bold;
            _videoGeneratorButton.Click += delegate { ShowVideoGenerator(); };
            Panel.SetZIndex(_videoGeneratorButton, 10);
            _stage.Children.Add(_videoGeneratorButton);
            _rechargeButton = GlassButton(vg.abn.af(), 1040, 49, 142, 40, true);
            _rechargeButton.FontSize = 14;
            // Each page button passes the inverse of its page's current visibility, so one button
            // both opens and closes its page.
            _rechargeButton.Click += delegate { ShowRecharge(!_rechargePage.IsVisible); };
            Panel.SetZIndex(_rechargeButton, 10);
            _stage.Children.Add(_rechargeButton);
            _usageButton = GlassButton(vg.abn.aG(), 1190, 49, 40, 40, false);
            _usageButton.Click += delegate { ShowUsage(!_usagePage.IsVisible); };
            Panel.SetZIndex(_usageButton, 10);
            _stage.Children.Add(_usageButton);
            _settingsButton = GlassButton(vg.abn.ag(), 1238, 49, 40, 40, false);
            _settingsButton.Click += delegate { ShowSettings(!_settingsPage.IsVisible); };
            Panel.SetZIndex(_settingsButton, 10);
            _stage.Children.Add(_settingsButton);
            var minimizeButton = GlassButton(vg.abn.aH(), 1286, 49, 40, 40, false);
            minimizeButton.Click += delegate { WindowState = WindowState.Minimized; };
            Panel.SetZIndex(minimizeButton, 10);
            _stage.Children.Add(minimizeButton);
            var maximizeButton = GlassButton(vg.abn.ah(), 1329, 49, 40, 40, false);
            // Switches between Maximized and Normal; a minimized window is never the current state
            // while this button can be clicked.
            maximizeButton.Click += delegate { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; };
            Panel.SetZIndex(maximizeButton, 10);
            _stage.Children.Add(maximizeButton);
            var closeButton = GlassButton(vg.abn.aI(), 1372, 49, 40, 40, false);
            // Close goes through OnClosing, so the running-call guard also applies to this button.
            closeButton.Click += delegate { Close(); };
            Panel.SetZIndex(closeButton, 10);
            _stage.Children.Add(closeButton);
            // The operation page sits at the stage origin and stays visible, while the settings,
            // usage and recharge pages start collapsed.
            _operationPage = new Canvas();
            Canvas.SetLeft(_operationPage, 0);
            Canvas.SetTop(_operationPage, 0);
            _stage.Children.Add(_operationPage);
            _settingsPage = new Canvas();
            _settingsPage.Visibility = Visibility.Collapsed;
            _stage.Children.Add(_settingsPage);
            _usagePage = new Canvas();
            _usagePage.Visibility = Visibility.Collapsed;
            _stage.Children.Add(_usagePage);
            _rechargePage = new Canvas();
            _rechargePage.Visibility = Visibility.Collapsed;
            _stage.Children.Add(_rechargePage);
            // Each page's controls must exist before RestoreOperationState fills them, and
            // StartStartupValidation shows the account overlay, so both run after every Build
            // step.
            BuildOperation();
            BuildSettings();
            BuildUsagePage();
            BuildRechargePage();
            BuildInputBlocker();
            BuildAccountOverlay();
            RestoreOperationState();
            StartStartupValidation();
        }

        private void StartStartupValidation()
        {
            // Login is marked blocked and the overlay is shown at once, on the UI thread, before
            // any background check starts.
            _accountLoginBlocked = true;
            _accountLoginBlockedReason = vg.abn.ai();
            ShowAccountOverlay(_accountLoginBlockedReason);
            // The checks run on a pool thread; every UI change inside goes through
            // Dispatcher.Invoke.
            Task.Run(async delegate
            {
                // Waits 120 ms before the first check.
                await Task.Delay(120);
                var configBlockedReason = ConfigDiskValidator.ValidateApiKeysOnDisk();
                // When the on-disk key check reports a problem, a saved extra-API entry whose
                // model name matches the current Api (ignoring case and surrounding spaces) and
                // whose key is not blank supplies _config.Key. configBlockedReason stays set, so
                // login remains blocked on this run anyway.
                if (!String.IsNullOrWhiteSpace(configBlockedReason) && _config != null && _config.ExtraApis != null)
                {
                    var expected = (_config.Api ?? String.Empty).Trim();
                    var saved = _config.ExtraApis.FirstOrDefault(x => String.Equals(x.ModelName, expected, StringComparison.OrdinalIgnoreCase));
                    if (saved != null && !String.IsNullOrWhiteSpace(saved.Key))
                        _config.Key = saved.Key;
                }
                var loginBlockedReason = configBlockedReason;
                // Local validation runs only when the disk check found nothing, so the first
                // failing check sets the reason.
                if (String.IsNullOrWhiteSpace(loginBlockedReason) && _config != null)
                    loginBlockedReason = BackendClient.ValidateLocal(_config);
                // Default draft folders are ensured under SaveDir on every path, whether or not an
                // earlier check failed.
                DraftFolder.EnsureDefaults(_config.SaveDir);
                // A throwaway draft is used to test that the output directory can be created and
                // written. Its folder is removed straight after, and SaveDir is captured before
                // removal for the message. It runs only when both earlier checks passed, the only
                // case in which its result is used, so a save folder that no path can hold never
                // reaches it.
                if (String.IsNullOrWhiteSpace(configBlockedReason) && String.IsNullOrWhiteSpace(loginBlockedReason))
                {
                    var probeDraft = DraftFolder.New(_config.SaveDir, vg.abn.t());
                    var outputTest = await probeDraft.EnsureAsync();
                    var outputDir = probeDraft.SaveDir ?? String.Empty;
                    probeDraft.Remove();
                    // The output-directory result blocks login when the folder is not writable. The
                    // message then shows the directory path on its own line.
                    if (outputTest.Code == DraftFolder.NotWritable)
                        loginBlockedReason = outputDir + "\r\n" + outputTest.Message;
                }
                var imageUrlTest = await BackendClient.ValidateImageUrlAsync();
                // A null result becomes empty, so the reason stored below is never null.
                if (loginBlockedReason == null) loginBlockedReason = String.Empty;
                // Invoke blocks this task until the UI thread has applied the result, so the
                // update check below starts only after the state is set.
                Dispatcher.Invoke(delegate
                {
                    // Blocked exactly when the final reason is not blank.
                    _accountLoginBlocked = !String.IsNullOrWhiteSpace(loginBlockedReason);
                    _accountLoginBlockedReason = loginBlockedReason;
                    if (_accountLoginBlocked)
                    {
                        // The login button is reset and the overlay re-shown with the final reason
                        // only when blocked. In the other case the overlay is left as it is.
                        ResetLoginButton();
                        ShowAccountOverlay(_accountLoginBlockedReason);
                    }
                });
                // Once the checks pass, the update check runs, then a remembered login is restored.
                if (!String.IsNullOrWhiteSpace(loginBlockedReason)) return;
                await ConfirmStartupUpdateAsync();
                // A remembered login is loaded only when remembering is enabled and a non-blank
                // token is stored.
                if (_config.AuthRememberLogin && !String.IsNullOrWhiteSpace(_config.AuthToken)) await LoadAccountOnStartupAsync();
            });
        }

        /// <summary>
        /// Covers the full W×H stage so that, while visible, no pointer input reaches the controls
        /// beneath it.
        /// </summary>
        private void BuildInputBlocker()
        {
            _inputBlocker = new Border();
            _inputBlocker.Width = W;
            _inputBlocker.Height = H;
            // Alpha 1 keeps the border almost invisible. Its non-null brush still lets WPF
            // hit-test it over its whole area, so mouse events land on it.
            _inputBlocker.Background = new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
            _inputBlocker.Visibility = Visibility.Collapsed;
            // Focusable lets the blocker take keyboard focus. The Preview key handlers only run
            // when the blocker is on the key event's route, which ends at the focused element.
            _inputBlocker.Focusable = true;
            _inputBlocker.PreviewMouseDown += SwallowInputEvent;
            _inputBlocker.PreviewMouseUp += SwallowInputEvent;
            _inputBlocker.PreviewMouseMove += SwallowInputEvent;
            _inputBlocker.PreviewMouseWheel += SwallowInputEvent;
            _inputBlocker.PreviewKeyDown += SwallowInputEvent;
            _inputBlocker.PreviewKeyUp += SwallowInputEvent;
            // Z-index 10000 places the blocker above the header buttons at 10 and above everything
            // else on the stage.
            Panel.SetZIndex(_inputBlocker, 10000);
            _stage.Children.Add(_inputBlocker);
        }

        /// <summary>
        /// Shared handler for every mouse and key preview event on the blocker.
        /// </summary>
        private void SwallowInputEvent(object sender, RoutedEventArgs e)
        {
            // Marking the event handled stops the later handlers on its route, and the paired
            // bubbling event, from running for this input.
            e.Handled = true;
        }
    }
}
