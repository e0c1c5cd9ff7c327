namespace OFLauncher.App.Models;

/// <summary>
/// What one probe found on the host, in WSL and inside the target distribution. A fact the
/// platform cannot answer stays null or false. For example, a Windows PC with WSL 2.0 as default
/// version 2 and an initialized "Ubuntu-24.04" holding OpenFOAM v2406 and ParaView has AllReady
/// true.
/// </summary>
public sealed class EnvironmentSnapshot
{
    public string WindowsSummary { get; init; } = string.Empty;
    public bool IsAdministrator { get; init; }
    public bool? VirtualizationFirmwareEnabled { get; init; }
    public string MemorySummary { get; init; } = string.Empty;
    public string DiskSummary { get; init; } = string.Empty;
    public long TotalMemoryBytes { get; init; }
    public int LogicalProcessors { get; init; }

    public bool WslInstalled { get; init; }
    public string WslVersion { get; init; } = string.Empty;
    public int? DefaultWslVersion { get; init; }
    public bool WslReady => WslInstalled && DefaultWslVersion == 2;
    public bool WslgAvailable { get; init; }
    public IReadOnlyList<WslDistroInfo> Distros { get; init; } = [];

    public string TargetDistro { get; init; } = string.Empty;
    public bool TargetDistroExists { get; init; }
    public int? TargetDistroVersion { get; init; }
    public string? TargetDistroBasePath { get; init; }
    /// <summary>
    /// True once the first-run setup created a Linux user, so the default user is not root.
    /// </summary>
    public bool TargetDistroInitialized { get; init; }
    public bool TargetDistroReady => TargetDistroExists && TargetDistroInitialized;
    public string? TargetUbuntuVersion { get; init; }
    public string? TargetUbuntuCodename { get; init; }

    public string TargetOpenFoamVersion { get; init; } = string.Empty;
    /// <summary>
    /// "2406" gives "/usr/lib/openfoam/openfoam2406".
    /// </summary>
    public string TargetInstallPath => $"/usr/lib/openfoam/openfoam{TargetOpenFoamVersion}";
    public bool EsiOpenFoamInstalled { get; init; }
    /// <summary>
    /// The Chinese source key of the package state, translated where it is shown: "已安装",
    /// "未安装", "检测失败", "检测超时" or "未检测".
    /// </summary>
    public string EsiPackageStatus { get; init; } = "未检测";
    public bool ParaViewInstalled { get; init; }
    public string? ParaViewPath { get; init; }

    /// <summary>
    /// The [wsl2] limits of .wslconfig; null means WSL decides.
    /// </summary>
    public int? ConfiguredProcessors { get; init; }
    public int? ConfiguredMemoryGb { get; init; }
    public int? ConfiguredSwapGb { get; init; }

    /// <summary>
    /// Chinese source texts, translated where they are shown.
    /// </summary>
    public List<string> Warnings { get; init; } = [];

    public bool AllReady => WslReady && TargetDistroReady && EsiOpenFoamInstalled && ParaViewInstalled;
}

/// <summary>
/// One row of `wsl -l -v`, such as Name "Ubuntu-24.04" with Version 2.
/// </summary>
public sealed record WslDistroInfo(string Name, int Version);
