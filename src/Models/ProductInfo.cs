namespace OFLauncher.App.Models;

/// <summary>
/// Constants are copied into callers when they are compiled, so changing one requires rebuilding
/// them.
/// </summary>
public static class ProductInfo
{
    public const string DefaultTargetDistro = "Ubuntu-24.04";
    public const string WslHelpUrl = "https://learn.microsoft.com/windows/wsl/install";
    public const string EsiInstallUrl = "https://www.openfoam.com/";
    public const string EsiRepositoryUrl = "https://dl.openfoam.com/repos/deb";
    public const string CfdemEsiRepositoryUrl = "https://dl.cfdem.cn/deb";
    /// <summary>
    /// Ubuntu's list of LTS releases, one stanza each, such as "Dist: noble" with "Version: 24.04.1
    /// LTS" and "Supported: 1".
    /// </summary>
    public const string UbuntuLtsReleasesUrl = "https://changelogs.ubuntu.com/meta-release-lts";
    /// <summary>
    /// Microsoft's WSL distribution list, whose ModernDistributions entries name each distribution
    /// ("Ubuntu-24.04") and its amd64 .wsl image.
    /// </summary>
    public const string WslDistributionListUrl = "https://raw.githubusercontent.com/microsoft/WSL/master/distributions/DistributionInfo.json";
    /// <summary>
    /// An official image under this address is also served under the same path by each mirror
    /// below: ".../24.04/ubuntu-24.04-wsl-amd64.wsl" becomes
    /// "https://mirrors.aliyun.com/ubuntu-releases/24.04/ubuntu-24.04-wsl-amd64.wsl".
    /// </summary>
    public const string UbuntuReleasesUrl = "https://releases.ubuntu.com/";
    public static readonly IReadOnlyList<string> UbuntuReleasesMirrorUrls =
    [
        "https://mirrors.tuna.tsinghua.edu.cn/ubuntu-releases/",
        "https://mirrors.aliyun.com/ubuntu-releases/",
        "https://mirrors.huaweicloud.com/ubuntu-releases/"
    ];
}
