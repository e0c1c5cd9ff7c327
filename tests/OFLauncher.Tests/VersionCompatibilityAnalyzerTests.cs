/*
 * Tests how VersionCompatibilityAnalyzer judges a chosen OpenFOAM package against the existing WSL
 * distribution described by an EnvironmentSnapshot. The result carries a Severity, CanSelect, and
 * a list of Details whose last entry gives the advice. A different installed Ubuntu codename is
 * Blocking and a matching one is Compatible. An unknown codename or an unfinished first-run setup
 * only gives a Warning.
 */
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class VersionCompatibilityAnalyzerTests
{
    private static readonly OpenFoamPackageInfo Noble = Package("24.04", "noble");
    private static readonly OpenFoamPackageInfo Jammy = Package("22.04", "jammy");

    /// <summary>
    /// Builds a 2406 package whose WSL name is "Ubuntu-" plus the version, for example
    /// Ubuntu-24.04.
    /// </summary>
    private static OpenFoamPackageInfo Package(string version, string codename) => new()
    {
        UbuntuVersion = version,
        UbuntuCodename = codename,
        WslDistroName = "Ubuntu-" + version,
        PackageName = "openfoam2406-default"
    };

    /// <summary>
    /// A WSL 2 system where Ubuntu-24.04 is present; only the detected codename and the first-run
    /// state vary between tests.
    /// </summary>
    private static EnvironmentSnapshot Installed(string? codename, bool initialized = true) => new()
    {
        WslInstalled = true,
        DefaultWslVersion = 2,
        TargetDistro = "Ubuntu-24.04",
        TargetDistroExists = true,
        TargetDistroInitialized = initialized,
        TargetUbuntuCodename = codename
    };

    [Fact]
    public void AnotherInstalledCodenameBlocksAndNamesTheMatchingDistribution()
    {
        var release = new OpenFoamReleaseInfo { Version = "2406", Packages = [Noble, Jammy] };

        // JAMMY in capitals still matches the jammy package, so the codename comparison ignores
        // case, and the advice names that package's distribution, Ubuntu-22.04.
        var conflict = new VersionCompatibilityAnalyzer().Analyze(release, Noble, Installed("JAMMY"));
        var match = new VersionCompatibilityAnalyzer().Analyze(release, Noble, Installed("noble"));

        Assert.Equal(CompatibilitySeverity.Blocking, conflict.Severity);
        Assert.False(conflict.CanSelect);
        Assert.Equal("该版本在 Ubuntu-22.04 中也提供包，请切换到对应 Ubuntu 环境。", conflict.Details[^1]);
        Assert.Equal(CompatibilitySeverity.Compatible, match.Severity);
        Assert.True(match.CanSelect);
    }

    [Fact]
    public void AConflictWithoutAPackageForTheInstalledCodenameSaysSo()
    {
        var release = new OpenFoamReleaseInfo { Version = "2406", Packages = [Noble] };

        // This release has no focal package, so the last detail says no package exists instead of
        // naming a distribution.
        var conflict = new VersionCompatibilityAnalyzer().Analyze(release, Noble, Installed("focal"));

        Assert.Equal(CompatibilitySeverity.Blocking, conflict.Severity);
        Assert.Equal("该版本没有为现有 Ubuntu 代号提供官方包，请选择其他版本或其他 Ubuntu 环境。", conflict.Details[^1]);
    }

    [Fact]
    public void AnUnknownCodenameOrAPendingFirstRunSetupOnlyWarns()
    {
        var release = new OpenFoamReleaseInfo { Version = "2406", Packages = [Noble] };
        var analyzer = new VersionCompatibilityAnalyzer();

        // A null codename means it could not be read; this gives a Warning asking for detection to
        // run again before installing.
        var unknown = analyzer.Analyze(release, Noble, Installed(null));
        // The codename matches, but first-run setup is not done, which is still only a Warning.
        var notSetUp = analyzer.Analyze(release, Noble, Installed("noble", initialized: false));

        Assert.Equal(CompatibilitySeverity.Warning, unknown.Severity);
        Assert.Contains("无法确认现有 WSL 发行版的实际 Ubuntu 代号，安装前必须重新检测。", unknown.Details);
        Assert.Equal(CompatibilitySeverity.Warning, notSetUp.Severity);
        Assert.Contains("Ubuntu-24.04 已存在，但还没有完成 Linux 首次用户设置。", notSetUp.Details);
    }
}
