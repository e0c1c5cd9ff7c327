/*
 * Drives a ten-step wizard that sets up OpenFOAM inside a WSL2 Ubuntu distribution. It loads a
 * version catalog, probes the machine into an EnvironmentSnapshot and derives each step's
 * completion, sidebar text and action buttons from that snapshot plus the chosen release and
 * Ubuntu package. All three action buttons dispatch through ExecuteActionAsync. Long operations
 * hold the _isBusy flag and finish with a RefreshAsync re-probe, so the step list follows the
 * machine's new state. The two optional steps, shared case folder and quick launch, are inspected
 * when needed and count as done once configured or skipped.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// One log line kept in both languages, so RefreshLogText can re-render the whole history after
    /// a language switch without translating old entries again.
    /// </summary>
    private sealed record LogEntry(
        DateTime Timestamp,
        string ChineseText,
        string EnglishText);

    /// <summary>
    /// Bound to the step list. A step's position in this collection equals its WizardStep.Index and
    /// the fixed indices used throughout the class: 2 version, 3 Ubuntu, 4 resources, 5 OpenFOAM, 6
    /// shared folder, 7 quick launch, 8 ParaView, 9 finish.
    /// </summary>
    private readonly ObservableCollection<WizardStep> _steps = [];
    /// <summary>
    /// Service objects are created once with the window and shared by every step. Calls go through
    /// these instances for probing, installing, inspecting and logging.
    /// </summary>
    private readonly EnvironmentProbe _probe = new();
    private readonly WslConfigService _wslConfig = new();
    private readonly InstallerService _installer = new();
    private readonly MirrorService _mirrors = new();
    private readonly UbuntuImageService _ubuntuImages = new();
    private readonly SharedCaseFolderService _sharedCaseFolder = new();
    private readonly OpenFoamQuickLaunchService _quickLaunch = new();
    private readonly OpenFoamCatalogService _catalogService = new();
    private readonly VersionCompatibilityAnalyzer _compatibilityAnalyzer = new();
    private readonly LogService _log = new();
    /// <summary>
    /// In-memory log history. It is appended by AppendLog and cut down from the front by
    /// TrimLogHistory once the text box holds too much text.
    /// </summary>
    private readonly List<LogEntry> _logEntries = [];
    /// <summary>
    /// Three-part assembly version, for example "1.4.0", or "unknown" when the assembly carries no
    /// version.
    /// </summary>
    private readonly string _appVersion;
    /// <summary>
    /// Editable command per installed OpenFOAM version, bound to QuickLaunchAliasItems.
    /// BindQuickLaunchAliases rebuilds it but keeps the user's non-blank edits.
    /// </summary>
    private readonly ObservableCollection<QuickLaunchAliasEntry>
        _quickLaunchAliasEntries = [];

    /// <summary>
    /// Null until the first probe succeeds. The Show*Step renderers dereference it with ! because
    /// ShowStep only reaches them after checking that it is set.
    /// </summary>
    private EnvironmentSnapshot? _snapshot;
    private VersionCatalog? _catalog;
    /// <summary>
    /// The selected release and package stay null until BindCatalog picks them. RefreshAsync does
    /// nothing while either one is null.
    /// </summary>
    private OpenFoamReleaseInfo? _selectedRelease;
    private OpenFoamPackageInfo? _selectedPackage;
    /// <summary>
    /// Recomputed whenever release, package or snapshot change. When it is null, GetCompletion
    /// treats the version step as selectable.
    /// </summary>
    private VersionConflictAnalysis? _conflictAnalysis;
    /// <summary>
    /// Null means the optional step has not been inspected. ShowSharedCaseStep and
    /// ShowQuickLaunchStep treat null as the signal to start an inspection.
    /// </summary>
    private SharedCaseFolderInfo? _sharedCaseFolderStatus;
    private OpenFoamQuickLaunchInfo? _quickLaunchInfo;
    /// <summary>
    /// Set by NextButton_Click when the user leaves an optional step without configuring it.
    /// GetCompletion counts a skipped step as complete.
    /// </summary>
    private bool _sharedFolderSkipped;
    private bool _quickLaunchSkipped;
    /// <summary>
    /// Holds "distro|version" after a successful blockMesh verification. Verification only counts
    /// while this equals CurrentOpenFoamValidationKey, so switching release or package invalidates
    /// it.
    /// </summary>
    private string? _openFoamValidationKey;
    private string? _openFoamValidationDetail;
    private string? _catalogError;
    private string? _wslInstallLocation;
    /// <summary>
    /// Index of the shown step, kept within 0 to 9 by ShowStep.
    /// </summary>
    private int _currentStepIndex;
    /// <summary>
    /// Changed only through SetBusy. While it is true, event handlers return early and the input
    /// controls are disabled.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Token source of the running first-run poll. It is replaced by StartUbuntuSetupMonitor,
    /// cancelled on close and cleared by the poll itself when it ends.
    /// </summary>
    private CancellationTokenSource? _ubuntuSetupMonitor;
    /// <summary>
    /// Raised while ShowCpuStep sets slider ranges and values in code, so the ValueChanged handlers
    /// do not treat those as user edits and drop the confirmation.
    /// </summary>
    private bool _updatingCpuSlider;
    /// <summary>
    /// Whether the WSL2 resource step counts as done. It is set by a successful apply or by the
    /// first snapshot that shows all three limits, and cleared by slider edits or a failed WSL
    /// restart.
    /// </summary>
    private bool _cpuConfirmed;
    /// <summary>
    /// Remembers that the last apply wrote .wslconfig but the WSL shutdown failed, which stops
    /// RefreshAsync from confirming the step on its own.
    /// </summary>
    private bool _wslRestartFailed;
    /// <summary>
    /// Raised while combo boxes are repopulated in code, so their SelectionChanged handlers do not
    /// start another refresh.
    /// </summary>
    private bool _updatingVersionSelection;
    /// <summary>
    /// Guards against a second inspection of the same optional step starting while the first is
    /// still awaited.
    /// </summary>
    private bool _sharedCaseInspectionInProgress;
    private bool _quickLaunchInspectionInProgress;

    /// <summary>
    /// Per-button permission flags. SetActionButtons resets them to true, step renderers narrow
    /// them, and ApplyBusyState combines them with _isBusy and the assigned action.
    /// </summary>
    private bool _primaryAllowed = true;
    private bool _secondaryAllowed = true;
    private bool _tertiaryAllowed = true;
    private LauncherAction _primaryAction = LauncherAction.None;
    private LauncherAction _secondaryAction = LauncherAction.None;
    private LauncherAction _tertiaryAction = LauncherAction.None;

    /// <summary>
    /// Named controls exist only after InitializeComponent, so it runs first. The language is
    /// applied without rendering a step because neither catalog nor snapshot exists yet;
    /// Window_Loaded starts the catalog load.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _appVersion = typeof(MainWindow).Assembly
            .GetName().Version?.ToString(3) ?? "unknown";
        // The shared-folder path starts at the service's default Windows path, and the option
        // starts checked.
        SharedFolderPathTextBox.Text = _sharedCaseFolder.DefaultWindowsPath;
        EnableSharedFolderCheckBox.IsChecked = true;
        BuildSteps();
        ApplyLanguage(refreshCurrentStep: false);
        AppendLog(L("OFLauncher {0} 已启动。版本目录和系统环境只会在启动时读取，不会自动安装组件。", _appVersion));
    }

    /// <summary>
    /// Titles are stored as Chinese source text. RebuildStepTitles later replaces them with
    /// L-translated text in the same order.
    /// </summary>
    private void BuildSteps()
    {
        _steps.Add(new WizardStep { Index = 0, Title = "检测系统环境" });
        _steps.Add(new WizardStep { Index = 1, Title = "启用 WSL2" });
        _steps.Add(new WizardStep { Index = 2, Title = "选择 OpenFOAM 版本" });
        _steps.Add(new WizardStep { Index = 3, Title = "安装 Ubuntu" });
        _steps.Add(new WizardStep { Index = 4, Title = "分配 WSL2 资源" });
        _steps.Add(new WizardStep { Index = 5, Title = "安装 OpenFOAM" });
        _steps.Add(new WizardStep { Index = 6, Title = "共享算例目录（可选）" });
        _steps.Add(new WizardStep { Index = 7, Title = "快速启动与用户目录（可选）" });
        _steps.Add(new WizardStep { Index = 8, Title = "安装 ParaView" });
        _steps.Add(new WizardStep { Index = 9, Title = "完成与验证" });

        StepItems.ItemsSource = _steps;
    }

    /// <summary>
    /// The list must keep the same order as BuildSteps. The loop stops at the shorter of the two
    /// lengths, so an extra step or title is left as it is.
    /// </summary>
    private void RebuildStepTitles()
    {
        string[] chineseTitles =
        [
            "检测系统环境",
            "启用 WSL2",
            "选择 OpenFOAM 版本",
            "安装 Ubuntu",
            "分配 WSL2 资源",
            "安装 OpenFOAM",
            "共享算例目录（可选）",
            "快速启动与用户目录（可选）",
            "安装 ParaView",
            "完成与验证"
        ];

        for (var index = 0; index < _steps.Count &&
             index < chineseTitles.Length; index++)
            _steps[index].UpdateTitle(L(chineseTitles[index]));
    }

    /// <summary>
    /// Re-labels every fixed control and re-renders the log in the active language. It then re-runs
    /// the conflict analysis when a release, package and snapshot are all present and refreshes
    /// header and step states. The current step is drawn again only when refreshCurrentStep is
    /// true.
    /// </summary>
    private void ApplyLanguage(bool refreshCurrentStep)
    {
        Title = L("OFLauncher · ESI OpenFOAM 安装器");
        AppVersionText.Text = L("测试版 {0}", _appVersion);
        ProgressLabelText.Text = L("安装进度");
        OpenFoamVersionLabel.Text = L("OpenFOAM 版本");
        UbuntuTargetLabel.Text = L("Ubuntu 兼容环境");
        ReloadCatalogButton.Content = L("刷新目录");
        CpuLimitLabel.Text = L("WSL2 CPU 上限");
        MemoryLimitLabel.Text = L("WSL2 内存上限");
        SwapLimitLabel.Text = L("WSL2 Swap 上限");
        WslLocationLabel.Text = L("WSL 发行版安装位置（必选）");
        BrowseWslLocationButton.Content = L("选择目录");
        EnableSharedFolderCheckBox.Content = L("将当前版本的 $FOAM_RUN 指向 Windows 目录（可选）");
        BrowseSharedFolderButton.Content = L("选择目录");
        QuickLaunchSectionLabel.Text = L("算例目录与快速启动指令（可选）");
        QuickLaunchAliasLabel.Text = L("快速启动指令（可编辑）");
        LogExpander.Header = L("安装与检测日志");
        OpenLogDirectoryButton.Content = L("打开日志目录");
        UpdateLogPathText();
        RefreshLogText();

        // The toggle always names the other language: "English" while Chinese is shown and "中文"
        // while English is shown.
        LanguageToggleButton.Content = LocalizationService.IsEnglish
            ? "中文"
            : "English";
        LanguageToggleButton.ToolTip = L(LocalizationService.IsEnglish
            ? "切换到中文界面"
            : "切换至英文界面");

        RebuildStepTitles();

        if (_selectedRelease is not null &&
            _selectedPackage is not null &&
            _snapshot is not null)
        {
            _conflictAnalysis = _compatibilityAnalyzer.Analyze(
                _selectedRelease,
                _selectedPackage,
                _snapshot);
        }

        UpdateSidebarTarget();
        UpdateHeader();
        UpdateStepStates();
        if (refreshCurrentStep)
            ShowStep(_currentStepIndex);
    }

    /// <summary>
    /// Ignored while busy, because a re-render would overwrite the status text of a running
    /// operation.
    /// </summary>
    private void LanguageToggleButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_isBusy)
            return;

        LocalizationService.ToggleLanguage();
        ApplyLanguage(refreshCurrentStep: true);
    }

    /// <summary>
    /// Every piece of UI text is written as the Chinese source string and translated here, with
    /// String.Format-style arguments filled into the placeholders.
    /// </summary>
    private static string L(string sourceText, params object[] arguments)
    {
        return LocalizationService.T(sourceText, arguments);
    }

    /// <summary>
    /// Starts the catalog load once the window has loaded. The wizard shows no real step until that
    /// load and the first probe finish.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadCatalogAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops a pending first-run poll so it does not refresh a closed window.
        _ubuntuSetupMonitor?.Cancel();
        base.OnClosed(e);
    }

    /// <summary>
    /// Cancels any earlier poll before starting a new one, so at most one monitor is current. The
    /// task is not awaited; MonitorUbuntuSetupAsync handles and logs its own failures.
    /// </summary>
    private void StartUbuntuSetupMonitor(string targetDistro)
    {
        _ubuntuSetupMonitor?.Cancel();
        var monitor = new CancellationTokenSource();
        _ubuntuSetupMonitor = monitor;
        _ = MonitorUbuntuSetupAsync(targetDistro, monitor);
    }

    /// <summary>
    /// Polls every 1.5 seconds for up to 20 minutes, about 800 checks, until the distribution
    /// reports that its first-run user setup is done. It then waits for any busy operation to end,
    /// because RefreshAsync returns early while busy, and refreshes with selectFirstIncomplete so
    /// the wizard moves past the Ubuntu step.
    /// </summary>
    private async Task MonitorUbuntuSetupAsync(
        string targetDistro,
        CancellationTokenSource monitor)
    {
        try
        {
            var deadline = DateTimeOffset.UtcNow.AddMinutes(20);
            while (DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(
                    TimeSpan.FromSeconds(1.5), monitor.Token);

                // The probe runs on a pool thread so the UI thread stays responsive between polls.
                var initialized = await Task.Run(
                    () => _probe.IsDistroInitialized(targetDistro),
                    monitor.Token);
                if (!initialized)
                    continue;

                AppendLog(L("检测到 {0} 首次设置已完成，正在刷新环境…", targetDistro));
                // Re-checks every 300 ms. Cancellation during this wait ends the loop through the
                // cancellation handler below.
                while (_isBusy && !monitor.IsCancellationRequested)
                    await Task.Delay(TimeSpan.FromMilliseconds(300), monitor.Token);
                if (monitor.IsCancellationRequested)
                    return;

                await RefreshAsync(selectFirstIncomplete: true);
                return;
            }

            // Reached only when the deadline passes without the distribution ever reporting itself
            // as initialized.
            AppendLog(L("等待 Ubuntu 首次设置自动检测超时。请点击“重新检测”。"));
        }
        catch (OperationCanceledException) when (monitor.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is only logged. Cancellation is swallowed silently by the handler
            // above, because it only comes from close or replacement.
            AppendLog(L("自动检测 Ubuntu 首次设置失败：{0}", exception.Message));
        }
        finally
        {
            // Clears the field only if it still points at this monitor, so a newer monitor started
            // in the meantime is not lost. The token source is disposed either way.
            if (ReferenceEquals(_ubuntuSetupMonitor, monitor))
                _ubuntuSetupMonitor = null;

            monitor.Dispose();
        }
    }

    private async Task LoadCatalogAsync()
    {
        await ReloadCatalogFromNetworkAsync();
    }

    /// <summary>
    /// Shows a busy message, loads the catalog and applies it. A fallback result that did not come
    /// from the network is ignored when a catalog is already loaded. After the busy state ends, a
    /// missing catalog sends the user to the version step's failure screen. Otherwise a full probe
    /// with optional inspection runs, and the wizard opens the version step when WSL is ready, or
    /// else the first incomplete step.
    /// </summary>
    private async Task ReloadCatalogFromNetworkAsync()
    {
        if (_isBusy)
            return;

        SetBusy(true, L("正在联网加载 ESI 版本目录…"));
        try
        {
            // The catalog service reports its progress into the log through AppendLog.
            var catalog = await _catalogService.LoadAsync(AppendLog);
            // A non-network result replaces the current catalog only when none exists yet; on a
            // reload the existing catalog and selection stay untouched.
            if (!catalog.FromNetwork && _catalog is not null)
            {
                AppendLog(L("在线目录暂不可用，继续使用当前本地目录。"));
                foreach (var warning in catalog.Warnings)
                    AppendLog(L(warning));
            }
            else
            {
                // On a reload, preserveSelection keeps the user's version and Ubuntu codename when
                // the new catalog still offers them.
                ApplyCatalog(catalog, preserveSelection: _catalog is not null);
            }
        }
        catch (Exception exception)
        {
            // Only a failed first load clears the selection and records the error for
            // ShowCatalogFailureStep. A failed reload keeps the working catalog.
            if (_catalog is null)
            {
                _catalogError = exception.Message;
                _selectedRelease = null;
                _selectedPackage = null;
                _conflictAnalysis = null;
            }

            AppendLog(L("版本目录加载失败：{0}", exception.Message));
        }
        finally
        {
            SetBusy(false);
        }

        // Runs after the finally block because RefreshAsync returns at once while _isBusy is set.
        if (_catalog is null)
        {
            _currentStepIndex = 2;
            UpdateStepStates();
            ShowStep(_currentStepIndex);
            return;
        }

        await RefreshAsync(
            selectFirstIncomplete: false,
            inspectOptionalSteps: true);
        // With WSL ready, the user lands on the version choice rather than being moved further
        // ahead.
        _currentStepIndex = _snapshot?.WslReady == true
            ? 2
            : FindFirstIncompleteStep();
        UpdateStepStates();
        ShowStep(_currentStepIndex);
    }

    /// <summary>
    /// The old version and codename are read before _catalog is replaced, so BindCatalog can look
    /// for the same choice in the new catalog.
    /// </summary>
    private void ApplyCatalog(
        VersionCatalog catalog,
        bool preserveSelection)
    {
        var previousVersion = preserveSelection
            ? _selectedRelease?.Version
            : null;
        var previousUbuntu = preserveSelection
            ? _selectedPackage?.UbuntuCodename
            : null;
        _catalog = catalog;
        _catalogError = null;
        BindCatalog(previousVersion, previousUbuntu);
        foreach (var warning in catalog.Warnings)
            AppendLog(L(warning));
    }

    /// <summary>
    /// Does nothing for a missing or empty catalog. It prefers an exact ordinal version match, and
    /// otherwise takes the highest version by ordinal string order; for example, among "2312",
    /// "2406" and "2412" it picks "2412". SelectRelease then chooses the Ubuntu target.
    /// </summary>
    private void BindCatalog(
        string? preferredVersion = null,
        string? preferredCodename = null)
    {
        if (_catalog is null || _catalog.Releases.Count == 0)
            return;

        // Stops the version combo's SelectionChanged handler from starting a refresh while
        // ItemsSource and SelectedItem are set here.
        _updatingVersionSelection = true;
        OpenFoamVersionComboBox.ItemsSource = _catalog.Releases;
        var release = _catalog.Releases.FirstOrDefault(item =>
                          string.Equals(item.Version, preferredVersion,
                              StringComparison.Ordinal)) ??
                      _catalog.Releases
                          .OrderByDescending(item => item.Version,
                              StringComparer.Ordinal)
                          .First();
        OpenFoamVersionComboBox.SelectedItem = release;
        SelectRelease(release, preferredCodename);
        _updatingVersionSelection = false;

        AppendLog(L("当前选择 ESI OpenFOAM v{0}；当前 Ubuntu 目标：{1}；可用环境：{2}。",
            release.Version,
            _selectedPackage?.WslDistroName ?? L("无"),
            release.CompatibleUbuntuSummary));
        UpdateSidebarTarget();
    }

    /// <summary>
    /// Clears any earlier verification, because the validation key includes the version. The
    /// package matching the preferred codename is chosen case-insensitively; otherwise the highest
    /// UbuntuVersion by ordinal order wins, so "24.04" beats "22.04". The package is null when the
    /// release has no compatible targets.
    /// </summary>
    private void SelectRelease(
        OpenFoamReleaseInfo release,
        string? preferredCodename)
    {
        _selectedRelease = release;
        ClearOpenFoamValidation();
        UbuntuTargetComboBox.ItemsSource = release.CompatibleTargets;
        var package = preferredCodename is null
            ? null
            : release.CompatibleTargets.FirstOrDefault(item =>
                item.UbuntuCodename.Equals(preferredCodename,
                    StringComparison.OrdinalIgnoreCase));
        package ??= release.CompatibleTargets
            .OrderByDescending(item => item.UbuntuVersion,
                StringComparer.Ordinal)
            .FirstOrDefault();
        _selectedPackage = package;
        UbuntuTargetComboBox.SelectedItem = package;
        UpdateSidebarTarget();
    }

    /// <summary>
    /// Shows a waiting message until both release and package are chosen, then shows the version,
    /// the Ubuntu version and the WSL distribution name on two lines.
    /// </summary>
    private void UpdateSidebarTarget()
    {
        if (_selectedRelease is null || _selectedPackage is null)
        {
            SidebarTargetText.Text = L("目标环境：等待选择 OpenFOAM 版本");
            return;
        }

        SidebarTargetText.Text = L(
            "目标环境：OpenFOAM v{0} + Ubuntu {1}\nWSL 发行版：{2}",
            _selectedRelease.Version,
            _selectedPackage.UbuntuVersion,
            _selectedPackage.WslDistroName);
    }

    /// <summary>
    /// Re-probes the selected distribution and version, recomputes compatibility and redraws.
    /// selectFirstIncomplete moves to the first unfinished step. inspectOptionalSteps re-reads both
    /// optional configurations. Otherwise the optional results are cleared, so steps 6 and 7
    /// inspect again on entry, unless preserveOptionalStatus keeps them. It returns without doing
    /// anything while busy or without a selection, so callers must end their own busy state first.
    /// </summary>
    private async Task RefreshAsync(
        bool selectFirstIncomplete,
        bool preserveOptionalStatus = false,
        bool inspectOptionalSteps = false)
    {
        if (_isBusy || _selectedRelease is null || _selectedPackage is null)
            return;

        SetBusy(true, L("正在检测 {0} 与 OpenFOAM v{1}…",
            _selectedPackage.WslDistroName,
            _selectedRelease.Version));
        try
        {
            // The probe is told the target distribution and version. Its progress lines go to the
            // log.
            var snapshot = await _probe.ProbeAsync(
                _selectedPackage.WslDistroName,
                _selectedRelease.Version,
                AppendLog);
            _snapshot = snapshot;

            // Resources count as confirmed the first time the snapshot shows all three .wslconfig
            // limits, unless the last apply wrote them but could not restart WSL. Refreshes never
            // reset this. Only slider changes and that failed restart do.
            if (HasConfiguredWslResources(_snapshot) && !_cpuConfirmed && !_wslRestartFailed)
            {
                _cpuConfirmed = true;
                AppendLog(L("已检测到 WSL2 资源配置：CPU {0} 核、内存 {1} GB、Swap {2} GB。",
                    _snapshot.ConfiguredProcessors!.Value,
                    _snapshot.ConfiguredMemoryGb!.Value,
                    _snapshot.ConfiguredSwapGb!.Value));
            }

            // Runs inside this method's busy period. The optional results are either re-inspected
            // now, kept as they are, or cleared for lazy inspection.
            if (inspectOptionalSteps)
            {
                await InspectOptionalConfigurationsAsync();
            }
            else if (!preserveOptionalStatus)
            {
                _sharedCaseFolderStatus = null;
                _quickLaunchInfo = null;
            }
            // Runs after the new snapshot is stored, because compatibility depends on what is
            // actually installed in the distribution.
            _conflictAnalysis = _compatibilityAnalyzer.Analyze(
                _selectedRelease,
                _selectedPackage,
                _snapshot);
            UpdateHeader();
            UpdateStepStates();
            // Moves to the first step that GetCompletion still reports as unfinished.
            if (selectFirstIncomplete)
                _currentStepIndex = FindFirstIncompleteStep();
            UpdateStepStates();
            ShowStep(_currentStepIndex);
        }
        catch (Exception exception)
        {
            AppendLog(L("环境检测失败：{0}", exception.Message));
            // A failed probe keeps the previous snapshot and selection; the user sees the error
            // and can retry.
            ShowError(L("环境检测失败"), exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Resets both optional results, then inspects them only when the distribution is initialized,
    /// OpenFOAM is installed and the Ubuntu codename matches. Each inspection fails on its own: a
    /// failure is logged and leaves that result null. The services are called directly; the
    /// InspectSharedCaseFolderAsync and InspectQuickLaunchAsync helpers call SetBusy(false) when
    /// they finish, which would end the busy state held by RefreshAsync.
    /// </summary>
    private async Task InspectOptionalConfigurationsAsync()
    {
        _sharedCaseFolderStatus = null;
        _quickLaunchInfo = null;

        var snapshot = _snapshot;
        if (snapshot is null ||
            _selectedRelease is null ||
            _selectedPackage is null ||
            !snapshot.TargetDistroInitialized ||
            !snapshot.EsiOpenFoamInstalled ||
            !TargetMatchesPackage())
        {
            return;
        }

        AppendLog(L("正在全面检测共享目录和快速启动状态…"));
        try
        {
            _sharedCaseFolderStatus = await _sharedCaseFolder.InspectAsync(
                _selectedPackage.WslDistroName,
                _selectedRelease.Version);
        }
        catch (Exception exception)
        {
            AppendLog(L("共享目录检查失败：{0}", exception.Message));
        }

        try
        {
            _quickLaunchInfo = await _quickLaunch.InspectAsync(
                _selectedPackage.WslDistroName);
        }
        catch (Exception exception)
        {
            AppendLog(L("快速启动检查失败：{0}", exception.Message));
        }
    }

    /// <summary>
    /// Skipped until the first snapshot exists. Completed steps out of ten set the bar; for
    /// example, 7 of 10 gives a value of 70 and text formatted with P0, such as "70%".
    /// </summary>
    private void UpdateHeader()
    {
        if (_snapshot is null)
            return;

        var completed = CountCompletedSteps();
        MainProgressBar.Value = completed / (double)_steps.Count * 100;
        ProgressText.Text = $"{completed / (double)_steps.Count:P0}";
    }

    /// <summary>
    /// Pushes completion, current-step marker and detail text into every WizardStep. Before a
    /// snapshot and selection exist, placeholder texts are used. Both arrays are read by step
    /// index, so their order must match BuildSteps.
    /// </summary>
    private void UpdateStepStates()
    {
        var completion = GetCompletion();
        string[] resultText = _snapshot is null ||
                              _selectedRelease is null ||
                              _selectedPackage is null
            ? [
                L("等待检测"), L("等待启用"),
                _catalog is null
                    ? L("版本目录加载失败")
                    : L("等待检测"),
                L("等待选择"), L("等待检测"),
                _catalog is null ? L("等待版本目录") : L("等待检测"),
                L("等待检测"), L("等待检测"), L("等待检测"), L("等待验证")
            ]
            : [
                L("Windows 与硬件状态"),
                _snapshot.WslReady ? L("WSL2 已就绪") : L("等待启用"),
                $"v{_selectedRelease.Version} · Ubuntu {_selectedPackage.UbuntuVersion}",
                TargetMatchesPackage()
                    ? L("Ubuntu 环境匹配")
                    : _snapshot.TargetDistroExists
                        ? L("环境不匹配")
                        : L("等待安装"),
                !_snapshot.WslReady
                    ? L("等待启用")
                    : _cpuConfirmed
                        ? HasConfiguredWslResources(_snapshot)
                            ? L("CPU {0} 核 · 内存 {1} GB · Swap {2} GB",
                                _snapshot.ConfiguredProcessors!.Value,
                                _snapshot.ConfiguredMemoryGb!.Value,
                                _snapshot.ConfiguredSwapGb!.Value)
                            : L("自动分配")
                        : L("等待确认"),
                _snapshot.EsiOpenFoamInstalled
                    ? L("v{0} 已安装", _selectedRelease.Version)
                    : L("等待安装"),
                _sharedCaseFolderStatus?.IsConfigured == true
                    ? L("共享目录已配置")
                    : _sharedFolderSkipped
                        ? L("已跳过（可选）")
                        : L("可选，可直接跳过"),
                _quickLaunchInfo?.IsConfigured == true
                    ? L("已配置 {0}", _quickLaunchInfo.AliasSummary)
                    : _quickLaunchSkipped
                        ? L("已跳过（可选）")
                        : L("可选，可直接跳过"),
                _snapshot.ParaViewInstalled
                    ? L("ParaView 已安装")
                    : L("等待安装"),
                IsEverythingReady() && IsOpenFoamValidationPassed()
                    ? L("全部完成")
                    : IsEverythingReady()
                        ? L("等待 blockMesh 验证")
                        : L("等待验证")
            ];

        for (var index = 0; index < _steps.Count; index++)
        {
            // A completed step shows its result text. An unfinished step shows either "current
            // step" or "pending".
            var detail = completion[index]
                ? resultText[index]
                : index == _currentStepIndex
                    ? L("当前步骤")
                    : L("待处理");
            _steps[index].Update(completion[index], index == _currentStepIndex,
                detail);
        }
    }

    /// <summary>
    /// Returns ten flags in step order. Step 0 is done once any snapshot exists. Step 2 needs a
    /// catalog, a selection and an analysis that allows selection; a null analysis counts as
    /// allowed. Step 3 needs a matching, initialized distribution. Step 4 needs WSL ready and
    /// confirmed resources. Steps 6 and 7 are done when configured or skipped. Step 9 needs
    /// everything ready and a current verification.
    /// </summary>
    private bool[] GetCompletion()
    {
        var catalogReady = _catalog is not null &&
                           _selectedRelease is not null &&
                           _selectedPackage is not null &&
                           (_conflictAnalysis?.CanSelect ?? true);
        var ubuntuReady = _snapshot is not null &&
                          TargetMatchesPackage() &&
                          _snapshot.TargetDistroInitialized;
        var optionalFolderReady = (_sharedCaseFolderStatus?.IsConfigured == true) ||
                                  _sharedFolderSkipped;
        var optionalLaunchReady = (_quickLaunchInfo?.IsConfigured == true) ||
                                  _quickLaunchSkipped;

        return
        [
            _snapshot is not null,
            _snapshot?.WslReady == true,
            catalogReady,
            ubuntuReady,
            _snapshot?.WslReady == true && _cpuConfirmed,
            _snapshot?.EsiOpenFoamInstalled == true,
            optionalFolderReady,
            optionalLaunchReady,
            _snapshot?.ParaViewInstalled == true,
            IsEverythingReady() && IsOpenFoamValidationPassed()
        ];
    }

    /// <summary>
    /// False when there is no snapshot, no package or no target distribution. Otherwise the
    /// codenames are compared case-insensitively, and an unknown installed codename also gives
    /// false.
    /// </summary>
    private bool TargetMatchesPackage()
    {
        if (_snapshot is null || _selectedPackage is null ||
            !_snapshot.TargetDistroExists)
        {
            return false;
        }

        return _snapshot.TargetUbuntuCodename?.Equals(
            _selectedPackage.UbuntuCodename,
            StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Combines the probe's own AllReady verdict with the codename match, so a distribution running
    /// the wrong Ubuntu release never counts as ready.
    /// </summary>
    private bool IsEverythingReady()
    {
        return _snapshot?.AllReady == true && TargetMatchesPackage();
    }

    /// <summary>
    /// For distribution D and version V the key is "D|V". It is null while release or package is
    /// missing, so the validation check cannot succeed then.
    /// </summary>
    private string? CurrentOpenFoamValidationKey =>
        _selectedRelease is null || _selectedPackage is null
            ? null
            : $"{_selectedPackage.WslDistroName}|{_selectedRelease.Version}";

    /// <summary>
    /// A blank stored key never passes. Otherwise the stored key must equal the key of the current
    /// selection.
    /// </summary>
    private bool IsOpenFoamValidationPassed()
    {
        return !string.IsNullOrWhiteSpace(_openFoamValidationKey) &&
               _openFoamValidationKey == CurrentOpenFoamValidationKey;
    }

    /// <summary>
    /// Called before anything that changes the installed setup or the selection, so an old
    /// blockMesh result is never shown for a new state.
    /// </summary>
    private void ClearOpenFoamValidation()
    {
        _openFoamValidationKey = null;
        _openFoamValidationDetail = null;
    }

    private int CountCompletedSteps()
    {
        return GetCompletion().Count(value => value);
    }

    /// <summary>
    /// Scans steps 1 to 8. Step 0 is skipped because it is done whenever a snapshot exists, and the
    /// finish step is left out because it is the fallback. For example, with WSL ready and a
    /// version selected but Ubuntu missing, it returns 3; when steps 1 to 8 are all done it returns
    /// 9.
    /// </summary>
    private int FindFirstIncompleteStep()
    {
        var completion = GetCompletion();
        for (var index = 1; index < completion.Length - 1; index++)
        {
            if (!completion[index])
                return index;
        }

        return _steps.Count - 1;
    }

    /// <summary>
    /// Clamps the index, hides every optional panel and sets Refresh as the default action before
    /// the step renderer runs. A missing catalog shows the failure screen whatever the index, and a
    /// missing snapshot shows a waiting screen. Probe warnings are shown on every step except the
    /// last. ApplyBusyState runs at the end so the permission flags set by the renderer take
    /// effect.
    /// </summary>
    private void ShowStep(int index)
    {
        _currentStepIndex = Math.Clamp(index, 0, _steps.Count - 1);
        UpdateStepStates();

        CpuPanel.Visibility = Visibility.Collapsed;
        VersionPanel.Visibility = Visibility.Collapsed;
        WslLocationPanel.Visibility = Visibility.Collapsed;
        SharedFolderPanel.Visibility = Visibility.Collapsed;
        QuickLaunchPanel.Visibility = Visibility.Collapsed;
        WarningText.Visibility = Visibility.Collapsed;
        StepKickerText.Text = L("步骤 {0} / {1}", _currentStepIndex + 1, _steps.Count);
        // A default action for the case where no branch below sets buttons. Each renderer replaces
        // it through SetActionButtons, which also resets the permission flags.
        SetActionButtons(LauncherAction.Refresh, L("重新检测"));

        if (_catalog is null)
        {
            ShowCatalogFailureStep();
        }
        else if (_snapshot is null)
        {
            StepTitleText.Text = L("检测系统环境");
            StepDescriptionText.Text =
                L("读取 Windows、WSL2、Ubuntu 与所选 OpenFOAM 版本状态。");
            SetStatus(L("正在读取本机状态"), L("请稍候。"), StatusKind.Warning);
        }
        else if (_currentStepIndex == 0)
        {
            ShowSystemStep();
        }
        else if (_currentStepIndex == 1)
        {
            ShowWslStep();
        }
        else if (_currentStepIndex == 2)
        {
            ShowVersionStep();
        }
        else if (_currentStepIndex == 3)
        {
            ShowUbuntuStep();
        }
        else if (_currentStepIndex == 4)
        {
            ShowCpuStep();
        }
        else if (_currentStepIndex == 5)
        {
            ShowOpenFoamStep();
        }
        else if (_currentStepIndex == 6)
        {
            ShowSharedCaseStep();
        }
        else if (_currentStepIndex == 7)
        {
            ShowQuickLaunchStep();
        }
        else if (_currentStepIndex == 8)
        {
            ShowParaViewStep();
        }
        else if (_currentStepIndex == 9)
        {
            ShowFinishStep();
        }

        // Warnings are translated one by one and joined on a single line with bullet markers.
        if (_catalog is not null &&
            _snapshot is not null &&
            _snapshot.Warnings.Count > 0 &&
            _currentStepIndex != _steps.Count - 1)
        {
            WarningText.Text = string.Join(
                "  ",
                _snapshot.Warnings.Select(value => "• " + L(value)));
            WarningText.Visibility = Visibility.Visible;
        }

        // Navigation buttons follow the new index; Next is disabled on the last step, where its
        // label becomes "finish".
        BackButton.IsEnabled = !_isBusy && _currentStepIndex > 0;
        NextButton.IsEnabled = !_isBusy && _currentStepIndex < _steps.Count - 1;
        NextButton.Content = _currentStepIndex == _steps.Count - 1
            ? L("完成")
            : L("下一步");
        ApplyBusyState();
    }

    /// <summary>
    /// Shown both when the catalog never loaded and when the version step lacks a selection or
    /// analysis. Its actions offer a new online load and the OpenFOAM site.
    /// </summary>
    private void ShowCatalogFailureStep()
    {
        StepTitleText.Text = L("版本目录加载失败");
        StepDescriptionText.Text = L("无法加载 OpenFOAM 版本列表，请检查网络后重试。");
        VersionPanel.Visibility = Visibility.Visible;
        CompatibilityHeadlineText.Text = L("无法判断");
        CompatibilityHeadlineText.Foreground = (Brush)FindResource("ErrorBrush");
        SetStatus(L("需要联网加载版本目录"), _catalogError ??
            L("请检查网络连接。"), StatusKind.Error);
        SetActionButtons(LauncherAction.ReloadCatalog, L("重试联网加载"),
            LauncherAction.OpenEsiDocs, L("OpenFOAM 官网"));
    }

    /// <summary>
    /// A null firmware virtualization value is shown as "cannot confirm" rather than as off. The
    /// status dot is green only when WSL is ready.
    /// </summary>
    private void ShowSystemStep()
    {
        var snapshot = _snapshot!;
        StepTitleText.Text = L("系统环境检测");
        StepDescriptionText.Text =
            L("先确认 Windows 版本、虚拟化、磁盘和组件状态，再分析所选 OpenFOAM 版本与 Ubuntu 的兼容性。");

        // Maps the three-state firmware flag: true as enabled, false as possibly not enabled, null
        // as cannot confirm.
        var virtualization = snapshot.VirtualizationFirmwareEnabled switch
        {
            true => L("已开启"),
            false => L("可能未开启"),
            _ => L("无法确认")
        };

        SetStatus(
            L("检测完成"),
            $"{snapshot.WindowsSummary}\n" +
            L("管理员权限：{0}  ·  虚拟化：{1}",
                snapshot.IsAdministrator ? L("是") : L("否，需要时会请求提权"),
                virtualization) + "\n" +
            L("内存：{0}  ·  系统盘：{1}", snapshot.MemorySummary, snapshot.DiskSummary) + "\n" +
            L("WSL：{0}", snapshot.WslInstalled
                ? L("已启用，版本 {0}", snapshot.WslVersion)
                : L("未启用")) + "\n" +
            L("目标：{0} · OpenFOAM v{1} · {2}",
                snapshot.TargetDistro,
                snapshot.TargetOpenFoamVersion,
                L(snapshot.EsiPackageStatus)),
            snapshot.WslReady ? StatusKind.Success : StatusKind.Warning);

        SetActionButtons(LauncherAction.Refresh, L("重新检测"));
    }

    /// <summary>
    /// When WSL is ready it lists WSLg availability and the installed distributions. Otherwise the
    /// text depends on whether the wsl command exists: then only the default version is switched;
    /// without it, the Windows features are enabled, which needs admin rights and may need a
    /// reboot.
    /// </summary>
    private void ShowWslStep()
    {
        var snapshot = _snapshot!;
        if (snapshot.WslReady)
        {
            StepTitleText.Text = L("WSL2 已准备就绪");
            StepDescriptionText.Text = L("WSL2 已启用并作为默认版本。下一步选择 OpenFOAM 版本以及对应的 Ubuntu 环境。");
            SetStatus(
                L("WSL {0} 可用", snapshot.WslVersion),
                L("默认 WSL 版本：2\nWSLg：{0}\n已安装发行版：{1}",
                    snapshot.WslgAvailable ? L("可用") : L("未检测到"),
                    snapshot.Distros.Count == 0
                        ? L("无")
                        : string.Join(LocalizationService.IsEnglish ? ", " : "、",
                            snapshot.Distros.Select(d => d.Name))),
                StatusKind.Success);
            SetActionButtons(LauncherAction.Refresh, L("重新检测"), LauncherAction.OpenWslDocs, L("WSL 文档"));
            return;
        }

        StepTitleText.Text = snapshot.WslInstalled
            ? L("将 WSL 切换为 WSL2")
            : L("启用 WSL2");
        StepDescriptionText.Text = snapshot.WslInstalled
            ? L("检测到 WSL 命令，但默认版本不是 WSL2。将只切换默认版本，不会重复下载 WSL 更新。")
            : L("Windows 需要启用 Linux 子系统和虚拟机平台。此操作需要管理员权限，部分系统需要重启。");
        SetStatus(
            L("需要 Windows 授权"),
            snapshot.WslInstalled
                ? L("当前 WSL 版本：{0}\n默认版本：{1}",
                    snapshot.WslVersion,
                    snapshot.DefaultWslVersion?.ToString() ?? L("未知"))
                : L("将调用 Windows 官方 wsl.exe 完成启用。\n如果系统要求重启，请重启后重新打开 OFLauncher。"),
            StatusKind.Warning);
        SetActionButtons(
            LauncherAction.EnableWsl,
            snapshot.WslInstalled ? L("切换为 WSL2") : L("启用 WSL2"),
            LauncherAction.OpenWslDocs,
            L("WSL 文档"));
    }

    /// <summary>
    /// The headline only tells blocking apart from everything else, while the status colour
    /// separates compatible, warning and blocking. Each detail line of the analysis is translated
    /// separately.
    /// </summary>
    private void ShowVersionStep()
    {
        VersionPanel.Visibility = Visibility.Visible;
        if (_selectedRelease is null || _selectedPackage is null ||
            _conflictAnalysis is null)
        {
            ShowCatalogFailureStep();
            return;
        }

        StepTitleText.Text = L("选择 OpenFOAM 与 Ubuntu");
        StepDescriptionText.Text = L("切换 OpenFOAM 版本或 Ubuntu 环境后，程序会重新判断两者是否兼容。");
        var analysis = _conflictAnalysis;
        UpdateCompatibilityPanel(analysis);
        var headline = analysis.Severity == CompatibilitySeverity.Blocking
            ? L("不兼容")
            : L("兼容");
        var detail = string.Join("\n", analysis.Details.Select(item => L(item)));
        var status = analysis.Severity switch
        {
            CompatibilitySeverity.Compatible => StatusKind.Success,
            CompatibilitySeverity.Warning => StatusKind.Warning,
            _ => StatusKind.Error
        };
        SetStatus(headline, detail, status);
        SetActionButtons(
            LauncherAction.Refresh,
            L("重新检测兼容性"),
            LauncherAction.OpenEsiDocs,
            L("OpenFOAM 官网"),
            LauncherAction.ReloadCatalog,
            L("刷新在线目录"));
        _secondaryAllowed = _selectedPackage is not null;
        ApplyBusyState();
    }

    /// <summary>
    /// The headline text and its brush follow the same severity mapping as the version step's
    /// status.
    /// </summary>
    private void UpdateCompatibilityPanel(VersionConflictAnalysis analysis)
    {
        CompatibilityHeadlineText.Text = analysis.Severity ==
                                         CompatibilitySeverity.Blocking
            ? L("不兼容")
            : L("兼容");
        CompatibilityHeadlineText.Foreground = analysis.Severity switch
        {
            CompatibilitySeverity.Compatible => (Brush)FindResource("SuccessBrush"),
            CompatibilitySeverity.Warning => (Brush)FindResource("WarningBrush"),
            _ => (Brush)FindResource("ErrorBrush")
        };
    }

    /// <summary>
    /// Four cases. The distribution exists but its Ubuntu conflicts with the package. It is
    /// initialized but its codename could not be read. It exists, initialized or still waiting for
    /// first-run setup. Or it is absent and must be installed, in which case the location panel is
    /// shown because a data folder is required.
    /// </summary>
    private void ShowUbuntuStep()
    {
        var snapshot = _snapshot!;
        var package = _selectedPackage!;
        var installedVersion = snapshot.TargetUbuntuVersion is null
            ? L("未确认")
            : L("Ubuntu {0}（{1}）", snapshot.TargetUbuntuVersion,
                snapshot.TargetUbuntuCodename);
        // The location input is only needed for a new install, so it is hidden once the
        // distribution exists.
        WslLocationPanel.Visibility = snapshot.TargetDistroExists
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (!snapshot.TargetDistroExists)
        {
            WslLocationTextBox.Text = _wslInstallLocation ?? string.Empty;
            WslLocationHintText.Text = string.IsNullOrWhiteSpace(_wslInstallLocation)
                ? L("请选择 WSL 发行版数据目录。建议使用非系统盘，并预留至少 15 GB。")
                : L("将安装到：{0}", _wslInstallLocation);
        }

        if (snapshot.TargetDistroExists)
        {
            if (_conflictAnalysis?.Severity == CompatibilitySeverity.Blocking)
            {
                StepTitleText.Text = L("现有 Ubuntu 环境冲突");
                StepDescriptionText.Text =
                    L("目标 WSL 发行版的实际 Ubuntu 版本与所选 OpenFOAM 包不匹配，不能继续安装。");
                SetStatus(L("版本冲突，安装已阻止"),
                    L("要求：Ubuntu {0}（{1}）\n现有：{2}\n请返回版本选择，换成对应 Ubuntu 环境，或选择支持现有 Ubuntu 的 OpenFOAM 版本。",
                        package.UbuntuVersion,
                        package.UbuntuCodename,
                        installedVersion),
                    StatusKind.Error);
                SetActionButtons(
                    LauncherAction.OpenVersionStep,
                    L("重新选择版本"),
                    LauncherAction.Refresh,
                    L("重新检测"));
                return;
            }

            // An unreadable codename blocks the flow, because TargetMatchesPackage cannot succeed
            // without it.
            if (snapshot.TargetDistroInitialized &&
                string.IsNullOrWhiteSpace(snapshot.TargetUbuntuCodename))
            {
                StepTitleText.Text = L("无法确认 Ubuntu 版本");
                StepDescriptionText.Text =
                    L("WSL 发行版已存在，但无法读取实际 Ubuntu 版本，不能安全判断 OpenFOAM 包兼容性。");
                SetStatus(
                    L("Ubuntu 版本检测失败"),
                    L("请点击“重新检测”。如果问题持续，请打开 Ubuntu 终端检查 /etc/os-release。"),
                    StatusKind.Warning);
                SetActionButtons(
                    LauncherAction.Refresh,
                    L("重新检测"),
                    LauncherAction.OpenUbuntuSetup,
                    L("打开 Ubuntu 终端"));
                return;
            }

            // One screen covers both a ready distribution and one still waiting for its Linux
            // user. The primary action opens a terminal or the first-run setup accordingly.
            StepTitleText.Text = snapshot.TargetDistroInitialized
                ? L("Ubuntu {0} 已就绪", package.UbuntuVersion)
                : L("Ubuntu {0} 等待首次设置", package.UbuntuVersion);
            StepDescriptionText.Text =
                L("首次使用 Ubuntu 需要设置 Linux 用户名和密码。OFLauncher 不保存这些凭据。");
            SetStatus(
                snapshot.TargetDistroInitialized
                    ? L("{0} 可用", package.WslDistroName)
                    : L("Ubuntu 已安装，但尚未创建 Linux 用户"),
                snapshot.TargetDistroInitialized
                    ? L("实际 Ubuntu：{0}\nWSL 版本：{1}\n安装位置：{2}",
                        installedVersion,
                        snapshot.TargetDistroVersion?.ToString() ?? L("未知"),
                        snapshot.TargetDistroBasePath ?? L("WSL 默认位置"))
                    : L("当前安装位置：{0}\n点击“打开 Ubuntu 首次设置”完成用户名和密码设置，完成后程序会自动继续。",
                        snapshot.TargetDistroBasePath ?? L("WSL 默认位置")),
                snapshot.TargetDistroInitialized ? StatusKind.Success : StatusKind.Warning);
            SetActionButtons(
                LauncherAction.OpenUbuntuSetup,
                snapshot.TargetDistroInitialized
                    ? L("打开 Ubuntu 终端")
                    : L("打开 Ubuntu 首次设置"),
                LauncherAction.Refresh,
                L("重新检测"),
                LauncherAction.OpenWslDocs,
                L("WSL 文档"));
            return;
        }

        StepTitleText.Text = L("安装 Ubuntu {0} LTS", package.UbuntuVersion);
        StepDescriptionText.Text =
            L("OpenFOAM v{0} 的 ESI 官方包要求 Ubuntu {1}。将创建独立 WSL 发行版；安装前必须选择数据目录，OFLauncher 不会默认安装到 C 盘。",
                _selectedRelease!.Version,
                package.UbuntuVersion);
        SetActionButtons(
            LauncherAction.InstallUbuntu,
            L("安装 Ubuntu {0}", package.UbuntuVersion),
            LauncherAction.OpenWslDocs,
            L("WSL 文档"));
        // Sets the install button's permission and status from the chosen folder; see
        // UpdateWslInstallAvailability.
        UpdateWslInstallAvailability();
    }

    /// <summary>
    /// Derives slider ranges from the host. Example: with 16 logical processors and 32 GB, CPU
    /// defaults to min(16, 8) = 8, memory to 20 of a maximum of 30, and swap to 4 of a maximum of
    /// 32. Values already in .wslconfig take precedence and are clamped into these ranges, and the
    /// memory maximum is raised to any larger configured value.
    /// </summary>
    private void ShowCpuStep()
    {
        var snapshot = _snapshot!;
        StepTitleText.Text = L("分配 WSL2 资源");
        StepDescriptionText.Text =
            L("这里设置的是整个 WSL2 虚拟机的 CPU、内存和 Swap 上限，不是单个 Ubuntu 发行版的独占资源。应用后会执行 wsl --shutdown。");

        // A reported count below 1 is treated as 1, so the CPU slider always has a valid range.
        var logicalProcessors = Math.Max(1, snapshot.LogicalProcessors);
        var totalMemoryGb = GetTotalMemoryGb(snapshot);
        var recommendedProcessors = Math.Clamp(
            Math.Min(logicalProcessors, 8),
            1,
            logicalProcessors);
        var recommendedMemoryGb = GetRecommendedWslMemoryGb(totalMemoryGb);
        var maximumMemoryGb = Math.Max(
            GetMaximumWslMemoryGb(totalMemoryGb),
            snapshot.ConfiguredMemoryGb ?? 0);

        // Set around the code-driven slider updates so the ValueChanged handlers neither log a
        // change nor clear _cpuConfirmed.
        _updatingCpuSlider = true;
        CpuSlider.Maximum = logicalProcessors;
        CpuSlider.Value = Math.Clamp(
            snapshot.ConfiguredProcessors ?? recommendedProcessors,
            1,
            logicalProcessors);
        MemorySlider.Maximum = maximumMemoryGb;
        MemorySlider.Value = Math.Clamp(
            snapshot.ConfiguredMemoryGb ?? recommendedMemoryGb,
            1,
            maximumMemoryGb);
        // The swap maximum is 32 GB, or the configured swap when that is larger, so an existing
        // setting always fits on the slider.
        SwapSlider.Maximum = Math.Max(32, snapshot.ConfiguredSwapGb ?? 0);
        SwapSlider.Value = Math.Clamp(
            snapshot.ConfiguredSwapGb ?? 4,
            0,
            (int)SwapSlider.Maximum);
        _updatingCpuSlider = false;
        // The labels are written here because the ValueChanged handlers were suppressed while the
        // values were set.
        CpuValueText.Text = L("{0} 核", (int)CpuSlider.Value);
        MemoryValueText.Text = L("{0} GB", (int)MemorySlider.Value);
        SwapValueText.Text = L("{0} GB", (int)SwapSlider.Value);
        CpuHintText.Text = HasConfiguredWslResources(snapshot)
            ? L("当前配置：CPU {0} 核，内存 {1} GB，Swap {2} GB。宿主：{3} 个逻辑处理器、{4:0.#} GB 内存。",
                snapshot.ConfiguredProcessors!.Value,
                snapshot.ConfiguredMemoryGb!.Value,
                snapshot.ConfiguredSwapGb!.Value,
                logicalProcessors,
                totalMemoryGb)
            : L("建议使用 CPU {0} 核、内存 {1} GB、Swap {2} GB。请为 Windows 至少保留约 4 GB 内存；应用后会执行 wsl --shutdown。",
                recommendedProcessors,
                recommendedMemoryGb,
                4);

        CpuPanel.Visibility = Visibility.Visible;
        CpuPanelScrollViewer.ScrollToTop();

        SetStatus(
            !snapshot.WslReady
                ? L("请先启用 WSL2")
                : _cpuConfirmed
                    ? L("WSL2 资源配置已确认")
                    : L("等待确认 WSL2 资源配置"),
            L("逻辑处理器：{0}\n宿主内存：{1:0.#} GB\n当前设置：{2}\n配置文件：%USERPROFILE%\\.wslconfig\n{3}",
                logicalProcessors,
                totalMemoryGb,
                WslResourceSummary(snapshot),
                _cpuConfirmed
                    ? L("本步骤已完成。")
                    : L("选择资源后，点击“确认并应用 WSL2 资源”，成功应用后本步骤才会标记为完成。")),
            snapshot.WslReady
                ? _cpuConfirmed
                    ? StatusKind.Success
                    : StatusKind.Warning
                : StatusKind.Warning);
        SetActionButtons(
            LauncherAction.ApplyCpu,
            L("确认并应用 WSL2 资源"),
            LauncherAction.ResetCpu,
            L("恢复自动配置"));
        // Both apply and reset need WSL to be ready, since applying shuts WSL down.
        _primaryAllowed = snapshot.WslReady;
        _secondaryAllowed = snapshot.WslReady;
        ApplyBusyState();
    }

    /// <summary>
    /// Converts bytes to GiB by dividing by 1024 three times. An unknown or zero total falls back
    /// to 16 GB.
    /// </summary>
    private static double GetTotalMemoryGb(EnvironmentSnapshot snapshot)
    {
        if (snapshot.TotalMemoryBytes <= 0)
            return 16;

        return snapshot.TotalMemoryBytes / 1024.0 / 1024.0 / 1024.0;
    }

    /// <summary>
    /// Leaves about 2 GB for Windows and never goes below 1. Example: 15.8 GB gives floor(13.8) =
    /// 13.
    /// </summary>
    private static int GetMaximumWslMemoryGb(double totalMemoryGb)
    {
        return Math.Max(1, (int)Math.Floor(totalMemoryGb - 2));
    }

    /// <summary>
    /// Takes the smaller of 62.5% of host memory (rounded half away from zero) and host memory
    /// minus 4 GB, then clamps the result between 1 and the maximum. Examples: 16 GB gives min(10,
    /// 12) = 10; 8 GB gives min(5, 4) = 4; 4 GB gives min(3, 1) = 1.
    /// </summary>
    private static int GetRecommendedWslMemoryGb(double totalMemoryGb)
    {
        var proportional = (int)Math.Round(
            totalMemoryGb * 0.625,
            MidpointRounding.AwayFromZero);
        var hostLimited = Math.Max(1, (int)Math.Floor(totalMemoryGb - 4));
        return Math.Clamp(
            Math.Min(proportional, hostLimited),
            1,
            GetMaximumWslMemoryGb(totalMemoryGb));
    }

    /// <summary>
    /// True only when processors, memory and swap are all present; a partial .wslconfig counts as
    /// automatic allocation.
    /// </summary>
    private static bool HasConfiguredWslResources(
        EnvironmentSnapshot? snapshot)
    {
        return snapshot?.ConfiguredProcessors is not null &&
               snapshot.ConfiguredMemoryGb is not null &&
               snapshot.ConfiguredSwapGb is not null;
    }

    /// <summary>
    /// Shows "automatic" unless all three limits exist.
    /// </summary>
    private static string WslResourceSummary(EnvironmentSnapshot snapshot)
    {
        if (!HasConfiguredWslResources(snapshot))
            return L("自动分配");

        return L("CPU {0} 核 · 内存 {1} GB · Swap {2} GB",
            snapshot.ConfiguredProcessors!.Value,
            snapshot.ConfiguredMemoryGb!.Value,
            snapshot.ConfiguredSwapGb!.Value);
    }

    /// <summary>
    /// Three states. OpenFOAM is already installed, and the terminal can be opened. A blocking
    /// conflict sends the user back to version or Ubuntu selection. Otherwise the install screen is
    /// shown, and installing is only enabled when the distribution is ready and its codename
    /// matches the package.
    /// </summary>
    private void ShowOpenFoamStep()
    {
        var snapshot = _snapshot!;
        var release = _selectedRelease!;
        var package = _selectedPackage!;

        if (snapshot.EsiOpenFoamInstalled)
        {
            StepTitleText.Text = L("ESI OpenFOAM v{0} 已安装", release.Version);
            StepDescriptionText.Text =
                L("OpenFOAM 已安装到 {0}，可以通过 {1} 命令进入专用 shell。",
                    snapshot.TargetDistro, release.SessionCommand);
            SetStatus(
                L("OpenFOAM v{0} 可用", release.Version),
                L("Ubuntu：{0}（{1}）\n安装位置：{2}\n启动命令：{3}",
                    snapshot.TargetUbuntuVersion ?? package.UbuntuVersion,
                    snapshot.TargetUbuntuCodename ?? package.UbuntuCodename,
                    snapshot.TargetInstallPath,
                    release.SessionCommand),
                StatusKind.Success);
            SetActionButtons(
                LauncherAction.OpenOpenFoamTerminal,
                L("启动 OpenFOAM 终端"),
                LauncherAction.Refresh,
                L("重新检测"),
                LauncherAction.OpenEsiDocs,
                L("OpenFOAM 官网"));
            return;
        }

        if (_conflictAnalysis?.Severity == CompatibilitySeverity.Blocking)
        {
            StepTitleText.Text = L("版本冲突，无法安装");
            StepDescriptionText.Text =
                L("所选 OpenFOAM 包与目标 WSL Ubuntu 环境不匹配。");
            SetStatus(
                L("请先解决版本冲突"),
                string.Join("\n", _conflictAnalysis.Details.Select(detail => L(detail))),
                StatusKind.Error);
            SetActionButtons(
                LauncherAction.OpenVersionStep,
                L("重新选择版本"),
                LauncherAction.OpenUbuntuStep,
                L("查看 Ubuntu 环境"));
            return;
        }

        StepTitleText.Text = L("安装 ESI OpenFOAM v{0}", release.Version);
        StepDescriptionText.Text =
            L("将向 {0} 添加 ESI 官方 apt 仓库并安装 {1}。该 default 包包含运行程序、开发工具与教程。",
                package.WslDistroName,
                package.PackageName);
        SetStatus(
            snapshot.TargetDistroReady
                ? L("Ubuntu 已就绪")
                : L("请先安装并初始化兼容 Ubuntu"),
            snapshot.TargetDistroReady
                ? L("Ubuntu {0} 与所选包兼容。\n在线包版本：{1} · 元包大小：{2}\n安装期间会由 apt 下载完整依赖，并显示实时日志。",
                    snapshot.TargetUbuntuVersion ??
                    package.UbuntuVersion,
                    package.PackageVersion,
                    package.PackageSizeText)
                : L("目标 Ubuntu 尚未准备完成，不能安装 OpenFOAM。"),
            snapshot.TargetDistroReady ? StatusKind.Ready : StatusKind.Warning);
        SetActionButtons(
            LauncherAction.InstallOpenFoam,
            L("开始安装 ESI OpenFOAM"),
            LauncherAction.OpenEsiDocs,
            L("OpenFOAM 官网"));
        // Both conditions are needed: the distribution must be usable and must run the Ubuntu
        // release that the package targets.
        _primaryAllowed = snapshot.TargetDistroReady && TargetMatchesPackage();
        ApplyBusyState();
    }

    /// <summary>
    /// First copies inspected state into the controls: the checkbox is re-checked and the path
    /// filled in when a configuration exists. It then renders one of four states: OpenFOAM not
    /// ready, inspection pending, already configured, or ready to create. The create button follows
    /// the checkbox.
    /// </summary>
    private void ShowSharedCaseStep()
    {
        var snapshot = _snapshot!;
        var release = _selectedRelease!;
        SharedFolderPanel.Visibility = Visibility.Visible;
        if (_sharedCaseFolderStatus?.IsConfigured == true)
            EnableSharedFolderCheckBox.IsChecked = true;
        if (!string.IsNullOrWhiteSpace(_sharedCaseFolderStatus?.WindowsPath))
            SharedFolderPathTextBox.Text = _sharedCaseFolderStatus.WindowsPath;
        var enabled = EnableSharedFolderCheckBox.IsChecked == true;
        var openFoamReady = snapshot.EsiOpenFoamInstalled && TargetMatchesPackage();
        SharedFolderHintText.Text = L("将复制 OpenFOAM 教程算例 cavity，并把当前版本的 $FOAM_RUN 指向所选 Windows 目录。共享目录适合交换文件；大规模计算建议复制到 WSL ext4 家目录。") +
            (enabled
                ? string.Empty
                : L(" 当前已取消勾选，可直接点击“下一步”跳过。"));

        if (!openFoamReady)
        {
            StepTitleText.Text = L("共享算例目录（可选）");
            StepDescriptionText.Text =
                L("需要先完成所选 OpenFOAM 版本安装，才能创建示例算例和 WSL 链接。");
            SetStatus(L("OpenFOAM 尚未准备好"),
                L("请返回“安装 OpenFOAM”步骤完成安装，再重新进入此步骤。"),
                StatusKind.Warning);
            SetActionButtons(LauncherAction.Refresh, L("重新检测"));
            _primaryAllowed = false;
            ApplyBusyState();
            return;
        }

        if (_sharedCaseFolderStatus is null)
        {
            StepTitleText.Text = L("共享算例目录（可选）");
            StepDescriptionText.Text =
                L("正在读取当前 OpenFOAM 版本的 WSL 运行目录配置。");
            SetStatus(L("正在检查共享目录"),
                L("检测只在进入此步骤时执行，不影响启动速度。"),
                StatusKind.Ready);
            SetActionButtons(LauncherAction.Refresh, L("重新检测"));
            _primaryAllowed = false;
            ApplyBusyState();
            // Not awaited. The inspection re-renders step 6 when it finishes, and its own guards
            // keep this from starting a second run while one is pending.
            _ = InspectSharedCaseFolderAsync();
            return;
        }

        if (_sharedCaseFolderStatus.IsConfigured)
        {
            // A configured folder without a reported Windows path falls back to the text box for
            // display and for enabling the open-folder button.
            var windowsPath = _sharedCaseFolderStatus.WindowsPath;
            if (string.IsNullOrWhiteSpace(windowsPath))
                windowsPath = SharedFolderPathTextBox.Text.Trim();
            StepTitleText.Text = L("Windows 共享算例目录已配置");
            StepDescriptionText.Text =
                L("Windows 中的算例文件会直接作为当前版本的 $FOAM_RUN 出现在 OpenFOAM 环境中。");
            SetStatus(L("Windows ↔ $FOAM_RUN 已就绪"),
                L("Windows：{0}\nWSL：{1}\n实际路径：{2}\n示例算例：{3}",
                    windowsPath,
                    SharedCaseFolderService.LinuxRunDisplayPath,
                    _sharedCaseFolderStatus.LinuxPath,
                    _sharedCaseFolderStatus.SampleCaseExists
                        ? L("cavity 可用")
                        : L("尚未检测到 cavity")),
                StatusKind.Success);
            SetActionButtons(
                LauncherAction.ConfigureSharedFolder,
                L("重新检查并创建"),
                LauncherAction.OpenSharedFolder,
                L("打开 Windows 文件夹"));
            _primaryAllowed = enabled;
            _secondaryAllowed = !string.IsNullOrWhiteSpace(windowsPath);
            ApplyBusyState();
            return;
        }

        StepTitleText.Text = L("创建 Windows 共享算例目录");
        StepDescriptionText.Text =
            L("在 Windows 文件夹中放入算例后，它会成为 {0} 环境的 $FOAM_RUN。此步骤可选，可直接跳过。", release.SessionCommand);
        SetStatus(
            _sharedFolderSkipped
                ? L("已选择跳过共享目录（可选）")
                : enabled ? L("可以创建共享目录") : L("已取消勾选，可直接跳过"),
            _sharedFolderSkipped
                ? L("共享目录未配置。之后仍可返回此步骤重新创建。")
                : enabled
                    ? L("Windows 目录：{0}\n创建后会自动复制 cavity 教程算例，并把当前版本的 $FOAM_RUN 指向该目录。",
                        SharedFolderPathTextBox.Text.Trim())
                    : L("不创建共享目录不会影响 OpenFOAM、ParaView 和其他必需步骤。"),
            _sharedFolderSkipped ? StatusKind.Warning : enabled
                ? StatusKind.Ready : StatusKind.Warning);
        SetActionButtons(LauncherAction.ConfigureSharedFolder, L("创建共享算例目录"));
        _primaryAllowed = enabled;
        ApplyBusyState();
    }

    /// <summary>
    /// Rebuilds the editable alias list first, so the list always matches the latest installed
    /// versions, then renders one of five states: OpenFOAM not ready, inspection pending, no
    /// versions found, already configured, or ready to create.
    /// </summary>
    private void ShowQuickLaunchStep()
    {
        var snapshot = _snapshot!;
        QuickLaunchPanel.Visibility = Visibility.Visible;
        var info = _quickLaunchInfo;
        var installedVersions = info?.InstalledVersions ?? [];
        BindQuickLaunchAliases(installedVersions, info);
        QuickLaunchHintText.Text = installedVersions.Count == 0
            ? L("默认指令为 of + 版本号，创建前可以在这里修改。")
            : L("默认指令为 of + 版本号，可直接修改；每个版本的指令不能重复。");

        if (!snapshot.EsiOpenFoamInstalled || !TargetMatchesPackage())
        {
            StepTitleText.Text = L("算例目录与快速启动（可选）");
            StepDescriptionText.Text =
                L("安装 OpenFOAM 后，可以自动创建算例目录和快速启动指令。");
            SetStatus(L("OpenFOAM 尚未准备好"),
                L("请先完成 OpenFOAM 安装。"), StatusKind.Warning);
            SetActionButtons(LauncherAction.Refresh, L("重新检测"));
            _primaryAllowed = false;
            ApplyBusyState();
            return;
        }

        // Same pattern as the shared folder: a null result starts an inspection that re-renders
        // step 7 when it finishes.
        if (_quickLaunchInfo is null)
        {
            StepTitleText.Text = L("算例目录与快速启动（可选）");
            StepDescriptionText.Text =
                L("正在读取 WSL 中已安装的 OpenFOAM 版本和快速启动配置。");
            SetStatus(L("正在检查已安装版本"),
                L("检测只在进入此步骤时执行，不影响启动速度。"),
                StatusKind.Ready);
            SetActionButtons(LauncherAction.Refresh, L("重新检测"));
            _primaryAllowed = false;
            ApplyBusyState();
            _ = InspectQuickLaunchAsync();
            return;
        }

        if (installedVersions.Count == 0)
        {
            StepTitleText.Text = L("算例目录与快速启动（可选）");
            StepDescriptionText.Text = L("暂未检测到已安装的 OpenFOAM 版本。");
            SetStatus(L("未检测到 OpenFOAM"),
                L("请完成安装后重新检测。"),
                StatusKind.Warning);
            SetActionButtons(LauncherAction.Refresh, L("重新检测"));
            _primaryAllowed = false;
            ApplyBusyState();
            return;
        }

        // A configured but unverified setup is shown as a warning rather than a success.
        if (info?.IsConfigured == true)
        {
            StepTitleText.Text = L("算例目录与快速启动已创建");
            StepDescriptionText.Text =
                L("算例目录和快速启动指令已经可以使用。");
            SetStatus(
                info.IsVerified
                    ? L("已创建并验证")
                    : L("已创建，等待验证"),
                L("算例目录：$FOAM_RUN 和 src\n快速启动：{0}\n在 Ubuntu 终端输入对应指令即可启动。",
                    info.AliasSummary),
                info.IsVerified
                    ? StatusKind.Success
                    : StatusKind.Warning);
            SetActionButtons(
                LauncherAction.ConfigureQuickLaunch,
                L("重新创建"));
            _primaryAllowed = true;
            _secondaryAllowed = true;
            ApplyBusyState();
            return;
        }

        // Built from the edited, trimmed commands, so the status reflects what
        // ConfigureQuickLaunchAsync would submit.
        var commandSummary = string.Join(
            LocalizationService.IsEnglish ? ", " : "、",
            _quickLaunchAliasEntries.Select(entry =>
                entry.Command.Trim()));
        StepTitleText.Text = L("自动创建算例目录和快速启动");
        StepDescriptionText.Text =
            L("将为每个已安装版本创建算例目录和一条快速启动指令。此步骤可选，可点击“下一步”跳过。");
        SetStatus(
            _quickLaunchSkipped
                ? L("已选择跳过（可选）")
                : L("可以自动创建"),
            _quickLaunchSkipped
                ? L("尚未创建。之后仍可返回此步骤。")
                : L("算例目录：$FOAM_RUN 和 src\n快速启动：{0}\n默认使用 of + 版本号，可在上方修改。",
                    commandSummary),
            _quickLaunchSkipped
                ? StatusKind.Warning
                : StatusKind.Ready);
        SetActionButtons(
            LauncherAction.ConfigureQuickLaunch,
            L("自动创建"));
        _primaryAllowed = true;
        _secondaryAllowed = true;
        ApplyBusyState();
    }

    /// <summary>
    /// Returns early when an inspection is already running, a result already exists, or the
    /// distribution or selection is missing. A failure stores an empty SharedCaseFolderInfo instead
    /// of null; null would make ShowSharedCaseStep start the inspection again on every render.
    /// </summary>
    private async Task InspectSharedCaseFolderAsync()
    {
        if (_sharedCaseInspectionInProgress ||
            _sharedCaseFolderStatus is not null ||
            _snapshot?.TargetDistroInitialized != true ||
            _selectedRelease is null ||
            _selectedPackage is null)
        {
            return;
        }

        _sharedCaseInspectionInProgress = true;
        try
        {
            SetBusy(true, L("正在检查共享算例目录…"));
            _sharedCaseFolderStatus = await _sharedCaseFolder.InspectAsync(
                _selectedPackage.WslDistroName,
                _selectedRelease.Version);
        }
        catch (Exception exception)
        {
            AppendLog(L("共享目录检查失败：{0}", exception.Message));
            _sharedCaseFolderStatus = new SharedCaseFolderInfo();
        }
        finally
        {
            _sharedCaseInspectionInProgress = false;
            SetBusy(false);
            // Re-renders only if the user is still on the shared-folder step.
            if (_currentStepIndex == 6)
                ShowStep(6);
        }
    }

    /// <summary>
    /// Mirrors InspectSharedCaseFolderAsync for quick launch: a failure stores an empty info object
    /// so step 7 stops re-inspecting, and step 7 is redrawn only if it is still shown.
    /// </summary>
    private async Task InspectQuickLaunchAsync()
    {
        if (_quickLaunchInspectionInProgress ||
            _quickLaunchInfo is not null ||
            _snapshot?.TargetDistroInitialized != true ||
            _selectedPackage is null)
        {
            return;
        }

        _quickLaunchInspectionInProgress = true;
        try
        {
            SetBusy(true, L("正在检查 OpenFOAM 快速启动配置…"));
            _quickLaunchInfo = await _quickLaunch.InspectAsync(
                _selectedPackage.WslDistroName);
        }
        catch (Exception exception)
        {
            AppendLog(L("快速启动检查失败：{0}", exception.Message));
            _quickLaunchInfo = new OpenFoamQuickLaunchInfo();
        }
        finally
        {
            _quickLaunchInspectionInProgress = false;
            SetBusy(false);
            if (_currentStepIndex == 7)
                ShowStep(7);
        }
    }

    /// <summary>
    /// Once ParaView is installed, it can be opened. Otherwise installing needs a ready target
    /// distribution; a missing WSLg only changes the message and status colour, not the permission.
    /// </summary>
    private void ShowParaViewStep()
    {
        var snapshot = _snapshot!;
        if (snapshot.ParaViewInstalled)
        {
            StepTitleText.Text = L("ParaView 已安装");
            StepDescriptionText.Text =
                L("ESI 包不包含图形化后处理组件。OFLauncher 将在 OpenFOAM 所在的 Ubuntu WSL 中安装 ParaView，并通过 WSLg 显示图形界面。");
            SetStatus(
                L("Ubuntu WSL 中的 ParaView 可用"),
                L("安装路径：{0}\n与 OpenFOAM 位于同一个 WSL。", snapshot.ParaViewPath ?? L("已检测到 ParaView")),
                StatusKind.Success);
            SetActionButtons(
                LauncherAction.OpenParaView,
                L("打开 ParaView"),
                LauncherAction.Refresh,
                L("重新检测"));
            return;
        }

        StepTitleText.Text = L("安装 Ubuntu WSL ParaView");
        StepDescriptionText.Text =
            L("这是必装步骤。ParaView 将和 OpenFOAM 安装在同一个 Ubuntu WSL 中，并通过 WSLg 在 Windows 桌面显示。");

        var targetReady = snapshot.TargetDistroReady;
        var targetStatus = targetReady
            ? snapshot.WslgAvailable
                ? L("可以下载")
                : L("WSLg 未检测到")
            : L("需要先完成 Ubuntu 安装");
        var targetDetail = targetReady
            ? snapshot.WslgAvailable
                ? L("ParaView 将安装到 OpenFOAM 所在的同一个 WSL；安装路径由 apt 管理，通常为 /usr/bin/paraview。")
                : L("Ubuntu apt 安装仍可继续，但当前无法确认 Linux ParaView 图形窗口能正常显示。")
            : L("ParaView 将安装到 OpenFOAM 所在的 WSL；请先完成 Ubuntu 环境。");

        SetStatus(
            targetStatus,
            targetDetail,
            targetReady && snapshot.WslgAvailable
                ? StatusKind.Ready
                : StatusKind.Warning);
        SetActionButtons(
            LauncherAction.InstallParaView,
            L("下载"),
            LauncherAction.Refresh,
            L("重新检测"));
        _primaryAllowed = targetReady;
        ApplyBusyState();
    }

    /// <summary>
    /// Three states: verification passed, everything ready but not yet verified, or steps still
    /// open, in which case every unfinished step is listed by title. The verify action needs
    /// everything ready, the OpenFOAM terminal needs a matching install, and ParaView needs to be
    /// installed.
    /// </summary>
    private void ShowFinishStep()
    {
        var snapshot = _snapshot!;
        var release = _selectedRelease!;
        var everythingReady = IsEverythingReady();
        var validationPassed = everythingReady && IsOpenFoamValidationPassed();
        StepTitleText.Text = validationPassed
            ? L("最终验证通过")
            : everythingReady ? L("运行最终验证") : L("完成前检查");
        StepDescriptionText.Text = validationPassed
            ? L("OpenFOAM v{0} 已成功在默认算例目录运行 blockMesh。",
                release.Version)
            : everythingReady
                ? L("将把 cavity 教程复制到默认算例目录，并在所选 OpenFOAM 环境中运行 blockMesh。")
                : L("还有步骤尚未完成。可以重新检测，或返回未完成的步骤继续操作。");

        var completion = GetCompletion();
        var optionalFolderSummary = _sharedCaseFolderStatus?.IsConfigured == true
            ? L("共享目录：{0} → {1}",
                _sharedCaseFolderStatus.WindowsPath,
                SharedCaseFolderService.LinuxRunDisplayPath)
            : L("共享目录：未配置（可选）");
        var optionalLaunchSummary = _quickLaunchInfo?.IsConfigured == true
            ? L("快速启动：{0}；用户目录：{1}",
                _quickLaunchInfo.AliasSummary,
                _quickLaunchInfo.UserDirectorySummary)
            : L("快速启动：未配置（可选）");
        // After a pass, the stored verification detail comes first and the optional summaries
        // follow on separate lines.
        var detail = validationPassed
            ? _openFoamValidationDetail + "\n" +
              optionalFolderSummary + "\n" +
              optionalLaunchSummary + "\n" +
              L("ParaView：必装步骤已完成。")
            : everythingReady
                ? L("验证算例：$FOAM_RUN/cavity\n首次验证会复制 ESI cavity 教程；之后重复验证会重新运行 blockMesh。\n如果 cavity 已存在且不是 OFLauncher 创建，将停止操作以保护已有算例。\n\n{0}\n{1}\nParaView：必装步骤已完成。",
                    optionalFolderSummary,
                    optionalLaunchSummary)
                : string.Join("\n", _steps
                    .Where(step => !completion[step.Index])
                    .Select(step => L("待完成：{0}", step.Title)));
        SetStatus(
            validationPassed
                ? L("blockMesh 验证通过")
                : everythingReady ? L("等待运行 blockMesh") : L("仍有待完成步骤"),
            detail,
            validationPassed ? StatusKind.Success : StatusKind.Warning);
        SetActionButtons(
            LauncherAction.Verify,
            validationPassed
                ? L("重新运行最终验证")
                : L("复制 cavity 并运行 blockMesh"),
            LauncherAction.OpenOpenFoamTerminal,
            L("启动 OpenFOAM"),
            LauncherAction.OpenParaView,
            L("打开 ParaView"));
        _primaryAllowed = everythingReady;
        _secondaryAllowed = snapshot.EsiOpenFoamInstalled &&
                            TargetMatchesPackage();
        _tertiaryAllowed = snapshot.ParaViewInstalled;
        ApplyBusyState();
    }

    /// <summary>
    /// Maps the kind to a resource brush: success, accent for Ready, error, and the warning brush
    /// for Warning or any other value. The status area scrolls back to the top for each new
    /// message.
    /// </summary>
    private void SetStatus(string text, string detail, StatusKind kind)
    {
        StepStatusText.Text = text;
        StepDetailText.Text = detail;
        StatusScrollViewer.ScrollToTop();
        StepStatusDot.Fill = kind switch
        {
            StatusKind.Success => (Brush)FindResource("SuccessBrush"),
            StatusKind.Ready => (Brush)FindResource("AccentBrush"),
            StatusKind.Error => (Brush)FindResource("ErrorBrush"),
            _ => (Brush)FindResource("WarningBrush")
        };
    }

    /// <summary>
    /// Assigns up to three actions and labels and hides the buttons whose action is None. It resets
    /// all three permission flags to true, so renderers that restrict a button must set its flag
    /// after this call and then call ApplyBusyState.
    /// </summary>
    private void SetActionButtons(
        LauncherAction primary,
        string primaryText,
        LauncherAction secondary = LauncherAction.None,
        string? secondaryText = null,
        LauncherAction tertiary = LauncherAction.None,
        string? tertiaryText = null)
    {
        _primaryAction = primary;
        _secondaryAction = secondary;
        _tertiaryAction = tertiary;
        _primaryAllowed = true;
        _secondaryAllowed = true;
        _tertiaryAllowed = true;

        PrimaryActionButton.Content = primaryText;
        PrimaryActionButton.Visibility = Visibility.Visible;
        SecondaryActionButton.Content = secondaryText;
        SecondaryActionButton.Visibility = secondary == LauncherAction.None
            ? Visibility.Collapsed
            : Visibility.Visible;
        TertiaryActionButton.Content = tertiaryText;
        TertiaryActionButton.Visibility = tertiary == LauncherAction.None
            ? Visibility.Collapsed
            : Visibility.Visible;
        ApplyBusyState();
    }

    private async void ReloadCatalogButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ReloadCatalogFromNetworkAsync();
    }

    /// <summary>
    /// Keeps the current Ubuntu codename as the preference for the new release. The guard flag
    /// stops the Ubuntu combo's handler from firing when SelectRelease rebinds it. The refresh then
    /// re-probes without moving to another step.
    /// </summary>
    private async void OpenFoamVersionComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_updatingVersionSelection || _isBusy ||
            OpenFoamVersionComboBox.SelectedItem is not OpenFoamReleaseInfo release)
            return;

        var previousUbuntu = _selectedPackage?.UbuntuCodename;
        _updatingVersionSelection = true;
        SelectRelease(release, previousUbuntu);
        _updatingVersionSelection = false;
        await RefreshAsync(selectFirstIncomplete: false);
    }

    /// <summary>
    /// A new package changes the distribution part of the validation key, so the old verification
    /// is cleared before the re-probe.
    /// </summary>
    private async void UbuntuTargetComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (_updatingVersionSelection || _isBusy ||
            UbuntuTargetComboBox.SelectedItem is not OpenFoamPackageInfo package)
            return;

        _selectedPackage = package;
        ClearOpenFoamValidation();
        UpdateSidebarTarget();
        await RefreshAsync(selectFirstIncomplete: false);
    }

    /// <summary>
    /// The button handlers only forward the action assigned by the last SetActionButtons call.
    /// </summary>
    private async void PrimaryActionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ExecuteActionAsync(_primaryAction);
    }

    private async void SecondaryActionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ExecuteActionAsync(_secondaryAction);
    }

    private async void TertiaryActionButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ExecuteActionAsync(_tertiaryAction);
    }

    /// <summary>
    /// Ignores calls while busy or for None. Most cases await a long operation; opening terminals
    /// catches launch errors and shows them in a dialog.
    /// </summary>
    private async Task ExecuteActionAsync(LauncherAction action)
    {
        if (_isBusy || action == LauncherAction.None)
            return;

        switch (action)
        {
            case LauncherAction.Refresh:
                await RefreshAsync(selectFirstIncomplete: true);
                break;
            case LauncherAction.ReloadCatalog:
                await ReloadCatalogFromNetworkAsync();
                break;
            case LauncherAction.EnableWsl:
                await EnableWslAsync();
                break;
            case LauncherAction.InstallUbuntu:
                await InstallUbuntuAsync();
                break;
            case LauncherAction.OpenUbuntuSetup:
                try
                {
                    var targetDistro = _selectedPackage!.WslDistroName;
                    // Read before opening the terminal. The poll is started only when the
                    // distribution still lacks its first-run user, so the wizard continues by
                    // itself after the user finishes setup there.
                    var wasWaitingForFirstRun = _snapshot?.TargetDistroInitialized != true;
                    _installer.OpenUbuntuSetup(targetDistro);
                    if (wasWaitingForFirstRun)
                    {
                        AppendLog(L("已打开 {0} 首次设置。完成后将自动继续。", targetDistro));
                        StartUbuntuSetupMonitor(targetDistro);
                    }
                    else
                    {
                        AppendLog(L("已打开 {0} 终端。", targetDistro));
                    }
                }
                catch (Exception exception)
                {
                    ShowError(L("无法打开 Ubuntu 终端"), exception.Message);
                }
                break;
            case LauncherAction.ApplyCpu:
                await ApplyCpuAsync(reset: false);
                break;
            case LauncherAction.ResetCpu:
                await ApplyCpuAsync(reset: true);
                break;
            case LauncherAction.InstallOpenFoam:
                await InstallOpenFoamAsync();
                break;
            case LauncherAction.ConfigureSharedFolder:
                await ConfigureSharedFolderAsync();
                break;
            case LauncherAction.OpenSharedFolder:
                OpenSharedFolder();
                break;
            case LauncherAction.ConfigureQuickLaunch:
                await ConfigureQuickLaunchAsync();
                break;
            case LauncherAction.InstallParaView:
                await InstallParaViewAsync();
                break;
            case LauncherAction.OpenOpenFoamTerminal:
                try
                {
                    _installer.OpenOpenFoamTerminal(
                        _selectedPackage!.WslDistroName,
                        _selectedRelease!.Version);
                    AppendLog(L("已请求启动 OpenFOAM v{0} 终端。", _selectedRelease.Version));
                }
                catch (Exception exception)
                {
                    ShowError(L("无法启动 OpenFOAM 终端"), exception.Message);
                }
                break;
            case LauncherAction.OpenParaView:
                _installer.OpenParaView(
                    _snapshot?.TargetDistro ?? ProductInfo.DefaultTargetDistro);
                AppendLog(L("已请求打开 ParaView。"));
                break;
            case LauncherAction.OpenWslDocs:
                _installer.OpenWslHelp();
                break;
            case LauncherAction.OpenEsiDocs:
                _installer.OpenEsiInstallHelp();
                break;
            case LauncherAction.OpenVersionStep:
                // These two actions only navigate; they change no state beyond the current step.
                ShowStep(2);
                break;
            case LauncherAction.OpenUbuntuStep:
                ShowStep(3);
                break;
            case LauncherAction.Verify:
                await RunOpenFoamVerificationAsync();
                break;
        }
    }

    /// <summary>
    /// Asks for confirmation first. The installer reports progress to the log, and
    /// RunSystemOperationAsync handles result dialogs, the reboot prompt and the refresh.
    /// </summary>
    private async Task EnableWslAsync()
    {
        if (!Confirm(L("启用或切换 WSL2"), L("此操作需要 Windows 管理员权限，可能还需要重启电脑。已可用的 WSL 不会重复下载更新。\n\n是否继续？")))
            return;

        await RunSystemOperationAsync(L("正在启用或切换 WSL2…"),
            cancellationToken => _installer.EnableWslAsync(AppendLog,
                cancellationToken),
            L("WSL2 配置流程结束，请查看结果。"));
    }

    /// <summary>
    /// Requires a folder, normalizes it to a full path without a trailing separator, and rejects a
    /// drive root. Example: "D:\" normalizes to "D:\"; its root and the path both trim to "D:", so
    /// it is rejected. "D:\WSL\" becomes "D:\WSL" and is accepted.
    /// </summary>
    private async Task InstallUbuntuAsync()
    {
        var package = _selectedPackage!;
        var locationText = WslLocationTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(locationText))
        {
            ShowError(L("请选择 WSL 安装位置"),
                L("必须选择一个数据目录，OFLauncher 不会使用 WSL 的 C 盘默认位置。"));
            return;
        }

        string normalizedLocation;
        try
        {
            normalizedLocation = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(locationText));
        }
        catch (Exception exception)
        {
            ShowError(L("WSL 安装位置无效"), exception.Message);
            return;
        }

        if (string.Equals(
                Path.GetPathRoot(normalizedLocation)?.TrimEnd('\\'),
                normalizedLocation.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
        {
            ShowError(L("WSL 安装位置无效"),
                L("不能把 WSL 直接安装到磁盘根目录，请选择子目录。"));
            return;
        }

        if (!Confirm(L("安装 Ubuntu {0}", package.UbuntuVersion),
                L("将从 Ubuntu 官方或国内镜像下载官方 .wsl 镜像，校验 SHA256 后安装 {0}。\n如果镜像下载失败，将回退到 Microsoft Store 下载。\n\n安装位置：{1}\n\n是否继续？",
                    package.WslDistroName, normalizedLocation)))
            return;

        await RunSystemOperationAsync(
            L("正在下载并安装 {0}…", package.WslDistroName),
            cancellationToken => InstallUbuntuFromImageOrStoreAsync(
                package, normalizedLocation, cancellationToken),
            L("Ubuntu {0} 安装命令已完成。下一步请打开 Ubuntu 完成首次设置。",
                package.UbuntuVersion));
    }

    private async Task<OperationResult> InstallUbuntuFromImageOrStoreAsync(
        OpenFoamPackageInfo package,
        string installLocation,
        CancellationToken cancellationToken)
    {
        // The image is downloaded next to the install folder: for "D:\WSL\Ubuntu" the download
        // folder is "D:\WSL\OFLauncher-downloads". The temp path is used only when the install
        // location has no parent.
        var downloadDirectory = Path.Combine(
            Path.GetDirectoryName(installLocation) ?? Path.GetTempPath(),
            "OFLauncher-downloads");
        // The file name is the distribution name, a dash and the Ubuntu version with spaces turned
        // into dashes, ending in ".wsl".
        var imagePath = Path.Combine(
            downloadDirectory,
            package.WslDistroName + "-" +
            package.UbuntuVersion.Replace(' ', '-') + ".wsl");

        try
        {
            AppendLog(L("正在读取微软官方 WSL 发行版清单…"));
            var image = await _ubuntuImages.ResolveAsync(
                package.WslDistroName, AppendLog, cancellationToken);
            AppendLog(L("已找到官方 WSL 镜像：{0}，SHA256：{1}",
                image.FileName, image.Sha256));
            // Limits progress logging to one line per 10% step plus 100%. Starting at -1 puts it
            // in the same integer bucket as 0 to 9 percent, because -1 / 10 truncates to 0; so the
            // first line appears at 10%, then at 20%, and so on.
            var lastReportedPercent = -1;
            var download = await _ubuntuImages.DownloadAndVerifyAsync(
                image,
                imagePath,
                AppendLog,
                (downloadedBytes, totalBytes) =>
                {
                    var percent = totalBytes is > 0
                        ? (int)Math.Min(100,
                            downloadedBytes * 100 / totalBytes.Value)
                        : -1;
                    if (percent < 0 ||
                        percent / 10 == lastReportedPercent / 10 &&
                        percent != 100)
                    {
                        return;
                    }

                    lastReportedPercent = percent;
                    if (totalBytes is > 0)
                    {
                        AppendLog(L("Ubuntu WSL 镜像下载进度：{0}%（{1:0.0} MB / {2:0.0} MB）",
                            percent,
                            downloadedBytes / 1024.0 / 1024.0,
                            totalBytes.Value / 1024.0 / 1024.0));
                    }
                    else
                    {
                        AppendLog(L("Ubuntu WSL 镜像已下载 {0:0.0} MB",
                            downloadedBytes / 1024.0 / 1024.0));
                    }
                },
                cancellationToken);

            // A failed or unverified download falls back to installing through the Microsoft Store
            // path with the same location.
            if (!download.Success)
            {
                AppendLog(L("{0} {1}", download.Message, download.Detail));
                AppendLog(L("镜像下载失败，回退到 Microsoft Store 安装路径。"));
                return await _installer.InstallUbuntuAsync(
                    package.WslDistroName,
                    package.UbuntuVersion,
                    installLocation,
                    cancellationToken);
            }

            AppendLog(L("镜像校验通过，正在通过 wsl --install --from-file 安装…"));
            var result = await _installer.InstallUbuntuFromImageAsync(
                package.WslDistroName,
                package.UbuntuVersion,
                installLocation,
                imagePath,
                cancellationToken);
            // The downloaded image is deleted only after a successful install; a failed install
            // leaves it on disk.
            if (result.Success)
                TryDeleteDownloadedImage(imagePath);
            return result;
        }
        catch (OperationCanceledException) when
            (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is passed on instead of falling back, so a cancelled install does not
            // start another.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure while resolving, downloading or installing from the image leads to
            // the Store install.
            AppendLog(L("本地镜像安装准备失败：{0}", exception.Message));
            AppendLog(L("回退到 Microsoft Store 安装路径。"));
            return await _installer.InstallUbuntuAsync(
                package.WslDistroName,
                package.UbuntuVersion,
                installLocation,
                cancellationToken);
        }
    }

    /// <summary>
    /// Deletion is best effort: a failure is only logged and never turns a successful install into
    /// an error.
    /// </summary>
    private void TryDeleteDownloadedImage(string imagePath)
    {
        try
        {
            if (File.Exists(imagePath))
                File.Delete(imagePath);
        }
        catch (Exception exception)
        {
            AppendLog(L("无法删除已校验的临时镜像：{0}", exception.Message));
        }
    }

    /// <summary>
    /// Clears verification before asking, because a new install changes what blockMesh would run
    /// against.
    /// </summary>
    private async Task InstallOpenFoamAsync()
    {
        var release = _selectedRelease!;
        var package = _selectedPackage!;
        ClearOpenFoamValidation();

        if (!Confirm(L("安装 ESI OpenFOAM v{0}", release.Version),
                L("将在 {0} 中安装 {1}。\napt 会联网下载完整运行包和依赖，耗时取决于网络。\n\n是否继续？",
                    package.WslDistroName, package.PackageName)))
        {
            return;
        }

        await RunSystemOperationAsync(
            L("正在安装 ESI OpenFOAM v{0}，请保持网络连接…",
                release.Version),
            cancellationToken => InstallOpenFoamFromPreferredSourceAsync(
                release, package, cancellationToken),
            L("ESI OpenFOAM v{0} 安装完成。", release.Version));
    }

    /// <summary>
    /// Tries the repository URL from ProductInfo first, then the installer with no repository
    /// override, then a repository resolved by MirrorService. If no mirror repository is found, the
    /// failure of the second attempt is returned. Otherwise the result of the last attempt is
    /// returned, whether or not it succeeded.
    /// </summary>
    private async Task<OperationResult> InstallOpenFoamFromPreferredSourceAsync(
        OpenFoamReleaseInfo release,
        OpenFoamPackageInfo package,
        CancellationToken cancellationToken)
    {
        AppendLog(L("优先使用 CFDEM 国内镜像安装 OpenFOAM v{0}…",
            release.Version));
        var cfdemResult = await _installer.InstallEsiOpenFoamAsync(
            package.WslDistroName,
            release.Version,
            ProductInfo.CfdemEsiRepositoryUrl,
            AppendLog,
            cancellationToken);
        if (cfdemResult.Success)
            return cfdemResult;

        AppendLog(L("CFDEM 国内镜像安装失败，尝试 ESI 官方源：{0}",
            cfdemResult.Message));
        var officialResult = await _installer.InstallEsiOpenFoamAsync(
            package.WslDistroName,
            release.Version,
            null,
            AppendLog,
            cancellationToken);
        if (officialResult.Success)
            return officialResult;

        AppendLog(L("ESI 官方源安装失败，尝试 BRASAVAN 自建镜像：{0}",
            officialResult.Message));
        var repository = await _mirrors.ResolveOpenFoamRepositoryAsync(
            package,
            release.Version,
            AppendLog,
            cancellationToken);
        if (string.IsNullOrWhiteSpace(repository))
            return officialResult;

        AppendLog(L("正在通过自有 OpenFOAM 镜像安装 v{0}…",
            release.Version));
        var result = await _installer.InstallEsiOpenFoamAsync(
            package.WslDistroName,
            release.Version,
            repository,
            AppendLog,
            cancellationToken);
        if (!result.Success)
        {
            AppendLog(L("BRASAVAN 国内镜像安装失败：{0}", result.Message));
        }
        return result;
    }

    /// <summary>
    /// Requires the option to be checked and a non-blank path, then asks for confirmation.
    /// preserveOptionalStatus keeps the status set by the operation from being wiped by the refresh
    /// that follows.
    /// </summary>
    private async Task ConfigureSharedFolderAsync()
    {
        if (EnableSharedFolderCheckBox.IsChecked != true)
        {
            ShowError(L("未启用共享目录"), L("请先勾选“创建 Windows ↔ WSL 共享算例目录”。"));
            return;
        }

        var windowsPath = SharedFolderPathTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(windowsPath))
        {
            ShowError(L("共享目录不能为空"), L("请选择一个 Windows 文件夹。"));
            return;
        }

        var package = _selectedPackage!;
        var release = _selectedRelease!;
        ClearOpenFoamValidation();
        if (!Confirm(L("创建共享算例目录"),
                L("将在 Windows 创建：\n{0}\n\n并把当前版本的 WSL 运行目录指向它：\n{1}\n\n同时复制 OpenFOAM 教程算例 cavity。如果 run 已存在且非空，将停止操作以保护已有算例。是否继续？",
                    windowsPath, SharedCaseFolderService.LinuxRunDisplayPath)))
        {
            return;
        }

        await RunSystemOperationAsync(
            L("正在创建 Windows 共享算例目录…"),
            cancellationToken => ConfigureSharedFolderAndRefreshStatusAsync(
                package.WslDistroName,
                release.Version,
                windowsPath,
                cancellationToken),
            L("Windows 共享算例目录已创建。"),
            preserveOptionalStatus: true);
    }

    /// <summary>
    /// After a successful configure, clears the skip flag and re-inspects. If inspection throws or
    /// still reports the folder as unconfigured, a configured status is built from the inputs so
    /// the step counts as done. Cancellation during inspection is not caught and reaches
    /// RunSystemOperationAsync.
    /// </summary>
    private async Task<OperationResult>
        ConfigureSharedFolderAndRefreshStatusAsync(
            string targetDistro,
            string openFoamVersion,
            string windowsPath,
            CancellationToken cancellationToken)
    {
        var result = await _sharedCaseFolder.ConfigureAsync(
            targetDistro,
            openFoamVersion,
            windowsPath,
            AppendLog,
            cancellationToken);
        if (result.Success)
        {
            _sharedFolderSkipped = false;
            try
            {
                _sharedCaseFolderStatus = await _sharedCaseFolder.InspectAsync(
                    targetDistro,
                    openFoamVersion,
                    cancellationToken);
            }
            catch (Exception exception) when
                (exception is not OperationCanceledException)
            {
                AppendLog(L("共享目录已创建，但立即重新检测失败：{0}", exception.Message));
            }

            if (_sharedCaseFolderStatus?.IsConfigured != true)
            {
                _sharedCaseFolderStatus = new SharedCaseFolderInfo
                {
                    IsConfigured = true,
                    WindowsPath = Path.GetFullPath(windowsPath),
                    LinuxPath = SharedCaseFolderService.LinuxRunDisplayPath,
                    SampleCaseExists = true
                };
            }
        }

        return result;
    }

    /// <summary>
    /// Prefers the inspected Windows path and falls back to the text box; errors from opening the
    /// folder are shown in a dialog.
    /// </summary>
    private void OpenSharedFolder()
    {
        var path = _sharedCaseFolderStatus?.WindowsPath;
        if (string.IsNullOrWhiteSpace(path))
            path = SharedFolderPathTextBox.Text.Trim();

        try
        {
            _sharedCaseFolder.OpenWindowsFolder(path);
            AppendLog(L("已打开共享算例目录：{0}", path));
        }
        catch (Exception exception)
        {
            ShowError(L("无法打开共享算例目录"), exception.Message);
        }
    }

    /// <summary>
    /// Needs installed OpenFOAM and an inspection that found installed versions, then validates the
    /// edited commands and shows each "OpenFOAM version → command" pair for confirmation.
    /// </summary>
    private async Task ConfigureQuickLaunchAsync()
    {
        var package = _selectedPackage!;
        var info = _quickLaunchInfo;
        if (_snapshot?.EsiOpenFoamInstalled != true || info?.HasInstalledVersions != true)
        {
            ShowError(L("未检测到 OpenFOAM"), L("请先完成 OpenFOAM 安装并重新检测。"));
            return;
        }

        if (!TryGetQuickLaunchAliases(out var aliases))
            return;

        var aliasSummary = string.Join(
            Environment.NewLine,
            aliases.Select(pair => $"OpenFOAM {pair.Key} → {pair.Value}"));
        if (!Confirm(L("创建算例目录和快速启动指令"),
                L("将自动创建 $FOAM_RUN 和 src 目录。\n\n快速启动指令：\n{0}\n\n是否继续？",
                    aliasSummary)))
        {
            return;
        }

        await RunSystemOperationAsync(
            L("正在创建算例目录和快速启动指令…"),
            cancellationToken => ConfigureQuickLaunchAndRefreshStatusAsync(
                package.WslDistroName,
                aliases,
                cancellationToken),
            L("算例目录和快速启动指令已创建。"),
            preserveOptionalStatus: true);
    }

    /// <summary>
    /// Like the shared-folder variant: on success it clears the skip flag, re-inspects, and if that
    /// fails or reports unconfigured, builds an info object where installed, configured,
    /// initialized and verified versions all equal the alias keys in ordinal order.
    /// </summary>
    private async Task<OperationResult> ConfigureQuickLaunchAndRefreshStatusAsync(
        string targetDistro,
        IReadOnlyDictionary<string, string> aliases,
        CancellationToken cancellationToken)
    {
        var result = await _quickLaunch.ConfigureAsync(
            targetDistro,
            aliases,
            AppendLog,
            cancellationToken);
        if (result.Success)
        {
            _quickLaunchSkipped = false;
            try
            {
                _quickLaunchInfo = await _quickLaunch.InspectAsync(
                    targetDistro,
                    cancellationToken);
            }
            catch (Exception exception) when
                (exception is not OperationCanceledException)
            {
                AppendLog(L("快速启动已创建，但立即重新检测失败：{0}", exception.Message));
            }

            if (_quickLaunchInfo?.IsConfigured != true)
            {
                var configuredVersions = aliases.Keys
                    .OrderBy(version => version, StringComparer.Ordinal)
                    .ToArray();
                _quickLaunchInfo = new OpenFoamQuickLaunchInfo
                {
                    InstalledVersions = configuredVersions,
                    ConfiguredVersions = configuredVersions,
                    InitializedVersions = configuredVersions,
                    VerifiedVersions = configuredVersions,
                    AliasNames = new Dictionary<string, string>(
                        aliases,
                        StringComparer.Ordinal)
                };
            }
        }

        return result;
    }

    /// <summary>
    /// For each installed version the command is taken first from the user's previous non-blank
    /// entry, then from the alias already configured in WSL, and last from "of" plus the version,
    /// so version "2412" becomes "of2412". Rebuilding from installedVersions drops entries for
    /// versions that are no longer installed.
    /// </summary>
    private void BindQuickLaunchAliases(
        IReadOnlyList<string> installedVersions,
        OpenFoamQuickLaunchInfo? info)
    {
        // If a version appears more than once, its last entry wins.
        var savedByVersion = _quickLaunchAliasEntries
            .GroupBy(entry => entry.Version, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Command,
                StringComparer.Ordinal);
        _quickLaunchAliasEntries.Clear();

        foreach (var version in installedVersions)
        {
            var command = savedByVersion.TryGetValue(version, out var saved) &&
                          !string.IsNullOrWhiteSpace(saved)
                ? saved
                : info?.AliasNames.TryGetValue(version, out var configured) == true
                    ? configured
                    : "of" + version;
            _quickLaunchAliasEntries.Add(new QuickLaunchAliasEntry
            {
                Version = version,
                Command = command
            });
        }

        QuickLaunchAliasItems.ItemsSource = _quickLaunchAliasEntries;
    }

    /// <summary>
    /// Trims each command, checks its syntax and rejects a command already given to another
    /// version; the comparison is ordinal, so "of2412" and "OF2412" are different commands. It
    /// stops at the first problem and shows it in a dialog. An empty result is also rejected.
    /// </summary>
    private bool TryGetQuickLaunchAliases(
        out Dictionary<string, string> aliases)
    {
        aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in _quickLaunchAliasEntries)
        {
            var command = entry.Command.Trim();
            if (!IsValidQuickLaunchCommand(command))
            {
                ShowError(L("快速启动指令无效"),
                    L("“{0}”无效。只能使用英文字母、数字和下划线，且不能以数字开头。", command));
                return false;
            }

            if (aliases.Values.Contains(command, StringComparer.Ordinal))
            {
                ShowError(L("快速启动指令重复"),
                    L("“{0}”已被其他版本使用，请修改后再创建。", command));
                return false;
            }

            aliases[entry.Version] = command;
        }

        if (aliases.Count == 0)
        {
            ShowError(L("没有可创建的指令"),
                L("请先检测已安装的 OpenFOAM 版本。"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// The first character must be an ASCII letter or underscore, the rest ASCII letters, digits or
    /// underscores. "of2412" and "_x" pass; "2412of", "of-2412" and "" fail.
    /// </summary>
    private static bool IsValidQuickLaunchCommand(string value)
    {
        if (value.Length == 0 ||
            !char.IsAsciiLetter(value[0]) && value[0] != '_')
        {
            return false;
        }

        return value.All(character =>
            char.IsAsciiLetterOrDigit(character) || character == '_');
    }

    /// <summary>
    /// Does nothing without a selected package. Mirror choice and fallback are handled by the
    /// installer, which reports progress through AppendLog.
    /// </summary>
    private async Task InstallParaViewAsync()
    {
        if (_selectedPackage is null)
            return;

        var targetDistro = _selectedPackage.WslDistroName;
        if (!Confirm(L("安装 ParaView"),
                L("将在 {0} 中下载并安装 ParaView。\n" +
                  "软件源：安装前自动测速；官方源较快时使用 Ubuntu 官方源，国内镜像较快时使用阿里云/清华/华为云；失败时自动回退\n" +
                  "安装路径：/usr/bin/paraview（与 OpenFOAM 位于同一 WSL）\n" +
                  "将下载并安装 Linux 依赖，可能需要数分钟。\n\n是否继续？",
                    targetDistro)))
        {
            return;
        }

        await RunSystemOperationAsync(L("正在下载并安装 Ubuntu ParaView…"),
            cancellationToken => _installer.InstallParaViewAsync(targetDistro,
                AppendLog, cancellationToken),
            L("Ubuntu ParaView 安装完成。"));
    }

    /// <summary>
    /// Needs every required step to be ready. It handles its own busy state and result reporting: a
    /// pass stores the current validation key and detail for the finish step, and a failure clears
    /// them. The refresh afterwards keeps optional status so the finish summaries survive.
    /// </summary>
    private async Task RunOpenFoamVerificationAsync()
    {
        if (!IsEverythingReady() ||
            _selectedRelease is null ||
            _selectedPackage is null)
        {
            ShowError(L("最终验证条件未满足"), L("请先完成 WSL2、Ubuntu、OpenFOAM 和 ParaView 的全部必装步骤。"));
            return;
        }

        var release = _selectedRelease;
        var package = _selectedPackage;
        if (!Confirm(L("运行 OpenFOAM 最终验证"),
                L("将把 cavity 教程复制到默认算例目录：\n$FOAM_RUN/cavity\n\n随后在 {0} 中加载 OpenFOAM v{1} 并运行 blockMesh。\n如果 cavity 已存在且不是 OFLauncher 创建，将停止操作以保护已有算例。\n\n是否继续？",
                    package.WslDistroName,
                    release.Version)))
        {
            return;
        }

        SetBusy(true, L("正在复制 cavity 并运行 blockMesh…"));
        OperationResult result;
        try
        {
            AppendLog(L("开始最终验证：复制 cavity 到 $FOAM_RUN/cavity，并运行 OpenFOAM v{0} blockMesh。", release.Version));
            result = await _installer.VerifyOpenFoamAsync(
                package.WslDistroName,
                release.Version,
                AppendLog);
        }
        catch (Exception exception)
        {
            result = OperationResult.Failed(L("OpenFOAM 最终验证失败。"), exception.Message);
        }
        finally
        {
            SetBusy(false);
        }

        if (result.Success)
        {
            _openFoamValidationKey = CurrentOpenFoamValidationKey;
            _openFoamValidationDetail = result.Detail;
            AppendLog(L("OpenFOAM 最终验证通过：cavity 已准备，blockMesh 执行成功。"));
            MessageBox.Show(
                this,
                string.IsNullOrWhiteSpace(result.Detail)
                    ? result.Message
                    : result.Message + "\n\n" + result.Detail,
                "OFLauncher",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else
        {
            ClearOpenFoamValidation();
            AppendLog($"{result.Message} {result.Detail}");
            ShowError(result.Message, result.Detail);
        }

        // Runs after SetBusy(false) so it is not skipped, and without moving to another step.
        await RefreshAsync(selectFirstIncomplete: false, preserveOptionalStatus: true);
    }

    /// <summary>
    /// Wraps a long operation with the busy state and logging. It passes CancellationToken.None, so
    /// operations are never cancelled from here, and an exception becomes a failed result. On
    /// success it logs and shows the result, or offers a reboot when one is required; on failure it
    /// logs and shows the error. It then re-probes and moves to the first incomplete step.
    /// </summary>
    private async Task RunSystemOperationAsync(
        string busyText,
        Func<CancellationToken, Task<OperationResult>> operation,
        string successMessage,
        bool preserveOptionalStatus = false)
    {
        SetBusy(true, busyText);
        OperationResult result;
        try
        {
            AppendLog(busyText);
            result = await operation(CancellationToken.None);
        }
        catch (Exception exception)
        {
            result = OperationResult.Failed(L("操作失败。"), exception.Message);
        }
        finally
        {
            SetBusy(false);
        }

        if (result.Success)
        {
            AppendLog(successMessage);
            AppendLog(result.Message);
            if (!string.IsNullOrWhiteSpace(result.Detail))
                AppendLog(result.Detail);

            if (result.RequiresReboot)
            {
                // The reboot prompt defaults to No. "shutdown.exe /r /t 5" restarts Windows after
                // five seconds.
                var reply = MessageBox.Show(
                    this,
                    L("{0}\n\n{1}\n\n是否立即重启 Windows？重启后请重新打开 OFLauncher。",
                        result.Message, result.Detail),
                    L("需要重启 Windows"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (reply == MessageBoxResult.Yes)
                {
                    AppendLog(L("电脑将在 5 秒内重启。"));
                    ProcessRunner.StartDetached("shutdown.exe", "/r /t 5");
                }

                // A reboot-required result returns before the refresh below, whatever the user
                // chose in the prompt.
                return;
            }
            else
            {
                MessageBox.Show(this,
                    string.IsNullOrWhiteSpace(result.Detail)
                        ? successMessage
                        : successMessage + "\n\n" + result.Detail,
                    "OFLauncher", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        else
        {
            AppendLog($"{result.Message} {result.Detail}");
            ShowError(result.Message, result.Detail);
        }

        await RefreshAsync(selectFirstIncomplete: true,
            preserveOptionalStatus: preserveOptionalStatus);
    }

    /// <summary>
    /// Reset sends null for all three limits; the confirmation text says those keys are removed
    /// from .wslconfig. Otherwise the slider values, truncated to whole numbers, must satisfy the
    /// same memory limit used for the slider, raised to any existing configured memory, and a
    /// non-negative swap. Every path except early returns ends with a refresh.
    /// </summary>
    private async Task ApplyCpuAsync(bool reset)
    {
        if (_snapshot is null)
            return;

        int? processors = reset ? null : (int)CpuSlider.Value;
        int? memoryGb = reset ? null : (int)MemorySlider.Value;
        int? swapGb = reset ? null : (int)SwapSlider.Value;

        if (!reset)
        {
            var maximumMemory = GetMaximumWslMemoryGb(
                    GetTotalMemoryGb(_snapshot));
            maximumMemory = Math.Max(
                maximumMemory,
                _snapshot.ConfiguredMemoryGb ?? 0);
            if (memoryGb is null or < 1 || memoryGb > maximumMemory)
            {
                ShowError(
                    L("WSL2 内存设置无效"),
                    L("内存上限必须在 1 到 {0} GB 之间，并为 Windows 保留至少约 2 GB。",
                        maximumMemory));
                return;
            }

            if (swapGb is null or < 0)
            {
                ShowError(
                    L("WSL2 Swap 设置无效"),
                    L("Swap 上限不能为负数。"));
                return;
            }
        }

        var summary = reset
            ? L("将删除 .wslconfig 中的 processors、memory 和 swap 设置，让 WSL 自动分配资源。")
            : L("将把 WSL2 资源上限设置为：CPU {0} 核、内存 {1} GB、Swap {2} GB。",
                processors,
                memoryGb,
                swapGb);
        if (!Confirm(reset
                ? L("恢复自动资源配置")
                : L("应用 WSL2 资源配置"),
                L("{0}\n\n这会执行 wsl --shutdown，关闭所有正在运行的 WSL 实例。\n是否继续？",
                    summary)))
        {
            return;
        }

        SetBusy(true, L("正在更新 .wslconfig 并关闭 WSL…"));
        try
        {
            var settings = new WslResourceSettings(
                processors,
                memoryGb,
                swapGb);
            // Returns the path of a backup of the previous .wslconfig, or null when none was made,
            // and the result of the WSL shutdown.
            var (backup, shutdown) = await _wslConfig.ApplyResourcesAsync(
                settings);
            AppendLog(backup is null
                ? L("已更新 .wslconfig。")
                : L("已更新 .wslconfig，原文件备份到：{0}", backup));
            // The file has already been written at this point. If the WSL shutdown fails, the step
            // stays unconfirmed, also through the refresh below, so the user applies it again.
            _wslRestartFailed = !shutdown.Success;
            if (!shutdown.Success)
            {
                _cpuConfirmed = false;
                ShowError(L("资源配置已写入，但 WSL 重启失败"), shutdown.CombinedOutput);
            }
            else
            {
                // Marks the step done right away so the header and step list update before the
                // refresh that follows.
                _cpuConfirmed = true;
                UpdateHeader();
                UpdateStepStates();
                MessageBox.Show(this, reset
                        ? L("已恢复自动资源配置。WSL 将在下次启动时采用自动配置。")
                        : L("已设置 WSL2 资源：CPU {0} 核、内存 {1} GB、Swap {2} GB。",
                            processors, memoryGb, swapGb),
                    "OFLauncher", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception exception)
        {
            ShowError(L("更新 WSL2 资源配置失败"), exception.Message);
        }
        finally
        {
            SetBusy(false);
        }

        // Runs after the busy state ends, and also after an exception, so the snapshot matches the
        // file on disk.
        await RefreshAsync(selectFirstIncomplete: true);
    }

    /// <summary>
    /// The only place _isBusy changes. It also enables or disables every input control together,
    /// keeping the shared-folder path and browse button disabled while the option is unchecked, and
    /// reapplies the action button states.
    /// </summary>
    private void SetBusy(bool isBusy, string? busyText = null)
    {
        _isBusy = isBusy;
        BusyProgressBar.IsIndeterminate = isBusy;
        if (!isBusy)
            BusyProgressBar.Value = 0;
        BusyText.Text = busyText ?? string.Empty;
        OpenFoamVersionComboBox.IsEnabled = !isBusy && _catalog is not null;
        UbuntuTargetComboBox.IsEnabled = !isBusy && _catalog is not null;
        BackButton.IsEnabled = !isBusy && _currentStepIndex > 0;
        NextButton.IsEnabled = !isBusy && _currentStepIndex < _steps.Count - 1;
        LanguageToggleButton.IsEnabled = !isBusy;
        CpuSlider.IsEnabled = !isBusy;
        MemorySlider.IsEnabled = !isBusy;
        SwapSlider.IsEnabled = !isBusy;
        WslLocationTextBox.IsEnabled = !isBusy;
        BrowseWslLocationButton.IsEnabled = !isBusy;
        QuickLaunchAliasItems.IsEnabled = !isBusy;
        EnableSharedFolderCheckBox.IsEnabled = !isBusy;
        var folderEnabled = !isBusy &&
                            EnableSharedFolderCheckBox.IsChecked == true;
        SharedFolderPathTextBox.IsEnabled = folderEnabled;
        BrowseSharedFolderButton.IsEnabled = folderEnabled;
        ApplyBusyState();
    }

    /// <summary>
    /// A button is enabled only when nothing is running, the current step allows it and it has an
    /// action assigned.
    /// </summary>
    private void ApplyBusyState()
    {
        PrimaryActionButton.IsEnabled = !_isBusy && _primaryAllowed &&
                                         _primaryAction != LauncherAction.None;
        SecondaryActionButton.IsEnabled = !_isBusy && _secondaryAllowed &&
                                           _secondaryAction != LauncherAction.None;
        TertiaryActionButton.IsEnabled = !_isBusy && _tertiaryAllowed &&
                                          _tertiaryAction != LauncherAction.None;
    }

    /// <summary>
    /// The step index comes from the button's Tag. Any step can be opened directly except the
    /// finish step, which needs ParaView installed.
    /// </summary>
    private void StepButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || sender is not Button button ||
            button.Tag is not int index)
            return;

        if (index == _steps.Count - 1 && _snapshot?.ParaViewInstalled != true)
        {
            ShowError(L("ParaView 尚未安装"),
                L("ParaView 是必装步骤，完成安装后才能进入最终验证。"));
            return;
        }

        ShowStep(index);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isBusy && _currentStepIndex > 0)
            ShowStep(_currentStepIndex - 1);
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _currentStepIndex >= _steps.Count - 1)
            return;

        // 共享目录与快速启动都是可选项。没有完成时可以直接跳过，
        // 避免把可选功能混进必须完成的安装检查中。
        if (_currentStepIndex == 6 && _sharedCaseFolderStatus?.IsConfigured != true)
        {
            _sharedFolderSkipped = true;
        }
        else if (_currentStepIndex == 7 &&
                 _quickLaunchInfo?.IsConfigured != true)
        {
            _quickLaunchSkipped = true;
        }
        else if (_currentStepIndex == 8 && _snapshot?.ParaViewInstalled != true)
        {
            // ParaView is the only step whose unfinished state blocks Next; other required steps
            // can be passed over and show up as open on the finish step.
            ShowError(L("ParaView 尚未安装"), L("ParaView 是必装步骤，不能跳过。请完成安装并重新检测。"));
            return;
        }

        // Because the skip flag is already set when ShowStep runs, the optional step shows as
        // complete in the step list.
        ShowStep(_currentStepIndex + 1);
    }

    /// <summary>
    /// The dialog starts in the current path when that folder exists. A chosen folder is written
    /// into the text box, which updates the stored location through WslLocationTextBox_TextChanged.
    /// </summary>
    private void BrowseWslLocationButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L("选择 WSL 发行版数据目录"),
            Multiselect = false
        };

        var currentPath = WslLocationTextBox.Text.Trim();
        if (Directory.Exists(currentPath))
            dialog.InitialDirectory = currentPath;

        if (dialog.ShowDialog() == true)
            WslLocationTextBox.Text = dialog.FolderName;
    }

    private void WslLocationTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // Returns while WslLocationHintText is still null, so the handler does nothing before that
        // control exists.
        if (WslLocationHintText is null)
            return;

        // The trimmed text becomes the install location; blank text resets it to null, which
        // disables installing.
        _wslInstallLocation = string.IsNullOrWhiteSpace(WslLocationTextBox.Text)
            ? null
            : WslLocationTextBox.Text.Trim();
        WslLocationHintText.Text = _wslInstallLocation is null
            ? L("请选择 WSL 发行版数据目录。建议使用非系统盘，并预留至少 15 GB。")
            : L("将安装到：{0}", _wslInstallLocation);
        UpdateWslInstallAvailability();
    }

    /// <summary>
    /// Only acts on the Ubuntu step when the target distribution does not exist yet. Installing is
    /// allowed when WSL is ready, the analysis is not blocking and a location has been chosen.
    /// </summary>
    private void UpdateWslInstallAvailability()
    {
        if (_snapshot is null || _snapshot.TargetDistroExists ||
            _currentStepIndex != 3 || _selectedPackage is null)
        {
            return;
        }

        var hasLocation = !string.IsNullOrWhiteSpace(_wslInstallLocation);
        var location = _wslInstallLocation ?? L("尚未选择（必须选择）");
        _primaryAllowed = _snapshot.WslReady &&
                          _conflictAnalysis?.Severity != CompatibilitySeverity.Blocking &&
                          hasLocation;
        SetStatus(
            _snapshot.WslReady
                ? L("WSL2 已就绪")
                : L("请先完成 WSL2 启用"),
            _snapshot.WslReady
                ? hasLocation
                    ? L("将安装 {0}。\n安装位置：{1}\n下载时间取决于网络，完成后还需创建 Linux 用户。",
                        _selectedPackage.WslDistroName,
                        location)
                    : L("将安装 {0}。\n安装位置：{1}\n请先选择安装位置；未选择时不会开始安装，也不会使用 C 盘默认位置。",
                        _selectedPackage.WslDistroName,
                        location)
                : L("当前步骤的前置条件尚未满足。请返回上一步启用 WSL2，必要时重启 Windows。"),
            _snapshot.WslReady ? StatusKind.Ready : StatusKind.Warning);
        ApplyBusyState();
    }

    /// <summary>
    /// After a folder is picked, step 6 is redrawn so its status shows the new path.
    /// </summary>
    private void BrowseSharedFolderButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = L("选择 Windows 共享算例目录"),
            Multiselect = false
        };

        var currentPath = SharedFolderPathTextBox.Text.Trim();
        if (Directory.Exists(currentPath))
            dialog.InitialDirectory = currentPath;

        if (dialog.ShowDialog() == true)
        {
            SharedFolderPathTextBox.Text = dialog.FolderName;
            if (_currentStepIndex == 6 && !_isBusy)
                ShowSharedCaseStep();
        }
    }

    /// <summary>
    /// Updates the path controls and the create button without redrawing the whole step. Creating
    /// needs the option checked, OpenFOAM installed and a matching codename.
    /// </summary>
    private void SharedFolderEnabled_Changed(
        object sender,
        RoutedEventArgs e)
    {
        var enabled = EnableSharedFolderCheckBox.IsChecked == true &&
                      !_isBusy;
        SharedFolderPathTextBox.IsEnabled = enabled;
        BrowseSharedFolderButton.IsEnabled = enabled;
        if (_currentStepIndex == 6 && !_isBusy)
        {
            _primaryAllowed = enabled &&
                              (_snapshot?.EsiOpenFoamInstalled == true) &&
                              TargetMatchesPackage();
            ApplyBusyState();
        }
    }

    private void CpuSlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips changes made in code and events that arrive before the value label exists.
        if (_updatingCpuSlider || CpuValueText is null)
            return;

        CpuValueText.Text = L("{0} 核", (int)e.NewValue);
        MarkWslResourcesChanged(L("已选择 CPU 上限 {0} 核。", (int)e.NewValue));
    }

    private void MemorySlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingCpuSlider || MemoryValueText is null)
            return;

        MemoryValueText.Text = L("{0} GB", (int)e.NewValue);
        MarkWslResourcesChanged(L("已选择内存上限 {0} GB。", (int)e.NewValue));
    }

    private void SwapSlider_ValueChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingCpuSlider || SwapValueText is null)
            return;

        SwapValueText.Text = L("{0} GB", (int)e.NewValue);
        MarkWslResourcesChanged(L("已选择 Swap 上限 {0} GB。", (int)e.NewValue));
    }

    /// <summary>
    /// Any slider change after confirmation marks the step unfinished again, so settings only count
    /// as done once they are applied. On the resource step the status then asks the user to apply.
    /// </summary>
    private void MarkWslResourcesChanged(string detail)
    {
        if (_cpuConfirmed)
        {
            _cpuConfirmed = false;
            UpdateHeader();
            UpdateStepStates();
        }

        if (_currentStepIndex == 4 &&
            _snapshot?.WslReady == true &&
            !_isBusy)
        {
            SetStatus(L("等待确认 WSL2 资源配置"), L("{0} 请点击“确认并应用 WSL2 资源”，成功应用后本步骤才会标记为完成。", detail), StatusKind.Warning);
        }
    }

    /// <summary>
    /// A blank log directory means the log service has none; its last error is shown instead.
    /// Otherwise the directory is created if missing before Explorer opens it.
    /// </summary>
    private void OpenLogDirectoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_log.LogDirectory))
        {
            ShowError(L("无法打开日志目录"), _log.LastError);
            return;
        }

        try
        {
            Directory.CreateDirectory(_log.LogDirectory);
            ProcessRunner.StartDetached(
                "explorer.exe",
                $"\"{_log.LogDirectory}\"");
        }
        catch (Exception exception)
        {
            ShowError(L("无法打开日志目录"), exception.Message);
        }
    }

    private void LogTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        if (LogTextBox is null)
            return;

        // Scheduled at Background priority so the scroll runs after the appended text has been
        // laid out.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new Action(() => LogTextBox.ScrollToEnd()));
    }

    /// <summary>
    /// Invoke marshals calls from other threads onto the UI thread and waits there, so service
    /// callbacks can log directly. A message containing CJK text is treated as the Chinese side and
    /// translated to English, and any other message the other way round. The file gets the
    /// currently displayed language; a failed write refreshes the path label to show the error.
    /// </summary>
    private void AppendLog(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendLog(message));
            return;
        }

        var displayEnglish = LocalizationService.IsEnglish;
        var messageContainsChinese =
            LocalizationService.ContainsCjkText(message);
        var chineseMessage = messageContainsChinese
            ? message
            : LocalizationService.TranslateLogMessage(message, true);
        var englishMessage = messageContainsChinese
            ? LocalizationService.TranslateLogMessage(message, false)
            : message;
        var entry = new LogEntry(
            DateTime.Now,
            chineseMessage,
            englishMessage);
        _logEntries.Add(entry);
        if (!_log.Write(displayEnglish ? englishMessage : chineseMessage))
            UpdateLogPathText();

        LogTextBox.AppendText(FormatLogEntry(entry));

        // Past 150,000 characters in the text box, TrimLogHistory removes the oldest entries and
        // re-renders.
        const int maximumVisibleCharacters = 150000;
        if (LogTextBox.Text.Length > maximumVisibleCharacters)
            TrimLogHistory();
    }

    /// <summary>
    /// Shows the log file path, or the last write error once writing has failed.
    /// </summary>
    private void UpdateLogPathText()
    {
        LogPathText.Text = _log.LastError is null
            ? L("日志：{0}", _log.LogPath)
            : L("日志写入失败：{0}", _log.LastError);
    }

    /// <summary>
    /// Rebuilds the whole text box from the history in the active language.
    /// </summary>
    private void RefreshLogText()
    {
        LogTextBox.Text = string.Concat(
            _logEntries.Select(FormatLogEntry));
    }

    /// <summary>
    /// Each line is prefixed with the local time, for example "[14:03:27] message", and ends with a
    /// newline.
    /// </summary>
    private string FormatLogEntry(LogEntry entry)
    {
        var displayMessage = LocalizationService.IsEnglish
            ? entry.EnglishText
            : entry.ChineseText;
        return $"[{entry.Timestamp:HH:mm:ss}] {displayMessage}" +
               Environment.NewLine;
    }

    /// <summary>
    /// Estimates each entry as its longer language version plus 16 characters, then drops the
    /// oldest entries until the estimate is at most 75,000, always keeping at least one. Cutting to
    /// half the 150,000 trigger means trimming does not run on every following append.
    /// </summary>
    private void TrimLogHistory()
    {
        var visibleCharacters = _logEntries.Sum(entry =>
            Math.Max(entry.ChineseText.Length,
                entry.EnglishText.Length) + 16);
        while (_logEntries.Count > 1 && visibleCharacters > 75000)
        {
            visibleCharacters -= Math.Max(
                _logEntries[0].ChineseText.Length,
                _logEntries[0].EnglishText.Length) + 16;
            _logEntries.RemoveAt(0);
        }

        RefreshLogText();
    }

    /// <summary>
    /// The dialog's default button is No, so pressing Enter never confirms an action.
    /// </summary>
    private bool Confirm(string title, string message)
    {
        var result = MessageBox.Show(this, message, title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The detail is added below the message only when it is not blank.
    /// </summary>
    private void ShowError(string message, string detail)
    {
        MessageBox.Show(this,
            string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail,
            "OFLauncher", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Actions that can be assigned to the three buttons. None hides the secondary and tertiary
    /// buttons and keeps any button disabled.
    /// </summary>
    private enum LauncherAction
    {
        None,
        Refresh,
        ReloadCatalog,
        EnableWsl,
        InstallUbuntu,
        OpenUbuntuSetup,
        ApplyCpu,
        ResetCpu,
        InstallOpenFoam,
        ConfigureSharedFolder,
        OpenSharedFolder,
        ConfigureQuickLaunch,
        InstallParaView,
        OpenOpenFoamTerminal,
        OpenParaView,
        OpenWslDocs,
        OpenEsiDocs,
        OpenVersionStep,
        OpenUbuntuStep,
        Verify
    }

    /// <summary>
    /// Status categories for the dot colour: Ready uses the accent brush, and Warning shares the
    /// fallback brush in SetStatus.
    /// </summary>
    private enum StatusKind
    {
        Ready,
        Warning,
        Error,
        Success
    }
}
