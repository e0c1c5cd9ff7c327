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
}
