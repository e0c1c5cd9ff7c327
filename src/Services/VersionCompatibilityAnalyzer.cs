using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

/// <summary>
/// Decides whether the selected ESI package fits the target WSL distribution. Only an installed
/// distribution whose Ubuntu codename differs from the package's blocks; a missing WSL2, an
/// unknown codename or a pending first-run setup only warn. For example, an openfoam2406-default
/// for noble against an installed Ubuntu-24.04 that reports "jammy" is Blocking.
/// </summary>
public sealed class VersionCompatibilityAnalyzer
{
    /// <summary>
    /// All texts are translated at analysis time, so the caller analyzes again after a language
    /// switch.
    /// </summary>
    public VersionConflictAnalysis Analyze(OpenFoamReleaseInfo release, OpenFoamPackageInfo package, EnvironmentSnapshot snapshot)
    {
        var details = new List<string> { LocalizationService.T("ESI 官方仓库中存在对应 Ubuntu 的安装包。") };
        var severity = CompatibilitySeverity.Compatible;
        if (!snapshot.WslReady)
        {
            severity = CompatibilitySeverity.Warning;
            details.Add(LocalizationService.T("WSL2 尚未就绪，需要先完成 WSL2 启用。"));
        }

        if (!snapshot.TargetDistroExists)
        {
            details.Add(LocalizationService.T("目标 {0} 尚未安装；将按 Ubuntu {1}（{2}）创建环境。",
                package.WslDistroName, package.UbuntuVersion, package.UbuntuCodename));
            return Result(severity, details);
        }

        if (!snapshot.TargetDistroInitialized)
        {
            severity = CompatibilitySeverity.Warning;
            details.Add(LocalizationService.T("{0} 已存在，但还没有完成 Linux 首次用户设置。", snapshot.TargetDistro));
        }

        var installedCodename = snapshot.TargetUbuntuCodename;
        if (string.IsNullOrWhiteSpace(installedCodename))
        {
            details.Add(LocalizationService.T("无法确认现有 WSL 发行版的实际 Ubuntu 代号，安装前必须重新检测。"));
            return Result(CompatibilitySeverity.Warning, details);
        }

        if (!installedCodename.Equals(package.UbuntuCodename, StringComparison.OrdinalIgnoreCase))
        {
            var alternative = release.Packages.FirstOrDefault(item =>
                item.UbuntuCodename.Equals(installedCodename, StringComparison.OrdinalIgnoreCase));
            details.Add(LocalizationService.T("所选包要求 Ubuntu {0}（{1}）。", package.UbuntuVersion, package.UbuntuCodename));
            details.Add(LocalizationService.T("现有 {0} 实际为 Ubuntu {1}（{2}）。",
                snapshot.TargetDistro, snapshot.TargetUbuntuVersion ?? LocalizationService.T("未知"), installedCodename));
            details.Add(alternative is null
                ? LocalizationService.T("该版本没有为现有 Ubuntu 代号提供官方包，请选择其他版本或其他 Ubuntu 环境。")
                : LocalizationService.T("该版本在 {0} 中也提供包，请切换到对应 Ubuntu 环境。", alternative.WslDistroName));
            return new VersionConflictAnalysis
            {
                Severity = CompatibilitySeverity.Blocking,
                Headline = LocalizationService.T("版本与现有 Ubuntu 环境冲突"),
                Details = details
            };
        }

        details.Add(LocalizationService.T("现有 Ubuntu {0} 与所选包匹配。", snapshot.TargetUbuntuVersion ?? package.UbuntuVersion));
        if (snapshot.EsiOpenFoamInstalled)
        {
            details.Add(LocalizationService.T("OpenFOAM v{0} 已安装，无需重复安装。", release.Version));
        }

        return Result(severity, details);
    }

    private static VersionConflictAnalysis Result(CompatibilitySeverity severity, List<string> details) => new()
    {
        Severity = severity,
        Headline = severity == CompatibilitySeverity.Compatible
            ? LocalizationService.T("版本与 Ubuntu 环境兼容")
            : LocalizationService.T("兼容，但仍有前置条件"),
        Details = details
    };
}
