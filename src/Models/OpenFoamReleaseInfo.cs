/*
 * Plain models for an OpenFOAM launcher: releases and their Ubuntu packages, a loaded release
 * catalog, the installed-version state behind quick launch, process and operation results, WSL
 * image descriptors and setup wizard steps. Most properties here are expression-bodied, so derived
 * text and paths are rebuilt on every read rather than stored. VersionCatalog and
 * VersionConflictAnalysis turn stored values into status text or a selectable flag. WizardStep is
 * the only type that raises change notifications, and it does so only through Update and
 * UpdateTitle.
 */
using OFLauncher.App.Services;

namespace OFLauncher.App.Models;

public sealed class OpenFoamReleaseInfo
{
    public required string Version { get; init; }
    public required List<OpenFoamPackageInfo> Packages { get; init; }

    public string DisplayName => $"OpenFOAM v{Version}";
    /// <summary>
    /// With Version "2312", this gives "openfoam2312" and InstallPath gives
    /// "/usr/lib/openfoam/openfoam2312".
    /// </summary>
    public string SessionCommand => $"openfoam{Version}";
    public string InstallPath => $"/usr/lib/openfoam/openfoam{Version}";
    public string DefaultPackageName => $"openfoam{Version}-default";
    /// <summary>
    /// Sorts by comparing UbuntuVersion strings character by character, so "22.04" comes before
    /// "24.04". A new array is built on each read.
    /// </summary>
    public IReadOnlyList<OpenFoamPackageInfo> CompatibleTargets => Packages
        .OrderBy(package => package.UbuntuVersion, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Two packages give "Ubuntu 22.04 / Ubuntu 24.04". An empty package list gives an empty
    /// string.
    /// </summary>
    public string CompatibleUbuntuSummary => string.Join(" / ", CompatibleTargets.Select(package => $"Ubuntu {package.UbuntuVersion}"));

    public override string ToString() => DisplayName;
}

public sealed class VersionCatalog
{
    public required List<OpenFoamReleaseInfo> Releases { get; init; }
    /// <summary>
    /// Defaults to the local time at which the catalog object is constructed.
    /// </summary>
    public DateTimeOffset LoadedAt { get; init; } = DateTimeOffset.Now;
    public string Source { get; init; } = string.Empty;
    public bool FromNetwork { get; init; }
    public List<string> Warnings { get; set; } = [];

    /// <summary>
    /// Labels the catalog as online ("在线目录") or local cache ("本地缓存"), followed by the load time in
    /// 24-hour hours:minutes:seconds.
    /// </summary>
    public string StatusText => FromNetwork
        ? LocalizationService.T("在线目录 · {0}", LoadedAt.ToString("HH:mm:ss"))
        : LocalizationService.T("本地缓存 · {0}", LoadedAt.ToString("HH:mm:ss"));
}

public sealed class VersionConflictAnalysis
{
    public required CompatibilitySeverity Severity { get; init; }
    public required string Headline { get; init; }
    public required IReadOnlyList<string> Details { get; init; }

    /// <summary>
    /// Only Blocking prevents selection, so a Warning result can still be chosen.
    /// </summary>
    public bool CanSelect => Severity != CompatibilitySeverity.Blocking;
}

public sealed class OpenFoamQuickLaunchInfo
{
    public IReadOnlyList<string> InstalledVersions { get; init; } = [];
    public IReadOnlyList<string> ConfiguredVersions { get; init; } = [];
    public IReadOnlyList<string> InitializedVersions { get; init; } = [];
    public IReadOnlyList<string> VerifiedVersions { get; init; } = [];
    public IReadOnlyDictionary<string, string> AliasNames { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    public bool HasInstalledVersions => InstalledVersions.Count > 0;

    /// <summary>
    /// Needs at least one installed version, and each installed version must appear in both lists
    /// under exact, case-sensitive matching. Entries in those lists for versions that are not
    /// installed are ignored.
    /// </summary>
    public bool IsConfigured => HasInstalledVersions
        && InstalledVersions.All(version => ConfiguredVersions.Contains(version, StringComparer.Ordinal))
        && InstalledVersions.All(version => InitializedVersions.Contains(version, StringComparer.Ordinal));

    public bool IsVerified => HasInstalledVersions
        && InstalledVersions.All(version => VerifiedVersions.Contains(version, StringComparer.Ordinal));

    public string InstalledVersionSummary => InstalledVersions.Count == 0
        ? "未检测到 OpenFOAM"
        : string.Join("、", InstalledVersions);

    /// <summary>
    /// A version with no entry in AliasNames is shown as "of" plus the version, so "2312" becomes
    /// "of2312".
    /// </summary>
    public string AliasSummary => InstalledVersions.Count == 0
        ? "无可用快速启动指令"
        : string.Join("、", InstalledVersions.Select(version => AliasNames.TryGetValue(version, out var alias) ? alias : $"of{version}"));

    public string UserDirectorySummary => InstalledVersions.Count == 0
        ? "无用户目录"
        : string.Join("、", InstalledVersions.Select(version => $"v{version}: run/src"));
}

public sealed record ProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
    /// <summary>
    /// Drops any blank stream, joins the rest with a newline and trims the ends. If both streams
    /// are blank, the result is an empty string.
    /// </summary>
    public string CombinedOutput => string.Join(
        Environment.NewLine,
        new[] { StandardOutput, StandardError }.Where(value => !string.IsNullOrWhiteSpace(value))).Trim();

    public bool Success => ExitCode == 0;
}

public sealed record OperationResult(bool Success, string Message, string? Detail = null, bool RequiresReboot = false)
{
    public static OperationResult Ok(string message, string? detail = null, bool requiresReboot = false)
        => new(true, message, detail, requiresReboot);

    /// <summary>
    /// RequiresReboot keeps its false default here, so only Ok can report that a reboot is needed.
    /// </summary>
    public static OperationResult Failed(string message, string? detail = null)
        => new(false, message, detail);
}

public sealed class QuickLaunchAliasEntry
{
    public required string Version { get; init; }
    public string VersionLabel => $"OpenFOAM {Version}";
    public string Command { get; set; } = string.Empty;
}

public sealed class SharedCaseFolderInfo
{
    public string LinuxPath { get; init; } = string.Empty;
    public string WindowsPath { get; init; } = string.Empty;
    public bool IsConfigured { get; init; }
    public bool SampleCaseExists { get; init; }
}

public sealed class UbuntuWslImageInfo
{
    public required string DistroName { get; init; }
    public required string UbuntuVersion { get; init; }
    public required string FileName { get; init; }
    public required string OfficialUrl { get; init; }
    public IReadOnlyList<string> MirrorUrls { get; init; } = [];
    public required string Sha256 { get; init; }
}

public sealed class WizardStep : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The status shows "待处理" until the first call to Update.
    /// </summary>
    private string _statusText = "待处理";
    private string _title = string.Empty;
    private bool _isComplete;
    private bool _isCurrent;

    public required int Index { get; init; }
    /// <summary>
    /// The backing field lets UpdateTitle replace the title after an init-only assignment.
    /// </summary>
    public required string Title
    {
        get => _title;
        init => _title = value;
    }
    /// <summary>
    /// A step that has not been reached yet also shows the cross.
    /// </summary>
    public string MarkerText => IsComplete ? "✓" : "✕";
    public bool IsComplete => _isComplete;
    public bool IsCurrent => _isCurrent;
    public string StatusText => _statusText;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises notifications for all four properties on every call, even when the values are
    /// unchanged. MarkerText is included because it is derived from IsComplete.
    /// </summary>
    public void Update(bool isComplete, bool isCurrent, string statusText)
    {
        _isComplete = isComplete;
        _isCurrent = isCurrent;
        _statusText = statusText;
        OnPropertyChanged(nameof(IsComplete));
        OnPropertyChanged(nameof(IsCurrent));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(MarkerText));
    }

    public void UpdateTitle(string title)
    {
        // An identical title, under exact ordinal matching, raises no notification.
        if (string.Equals(_title, title, StringComparison.Ordinal))
        {
            return;
        }

        _title = title;
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Callers pass names explicitly; CallerMemberName fills in the calling member only when the
    /// name is omitted.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

public enum CompatibilitySeverity
{
    Compatible,
    Warning,
    Blocking
}
