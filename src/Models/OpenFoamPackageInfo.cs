using OFLauncher.App.Services;

namespace OFLauncher.App.Models;

/// <summary>
/// One ESI package of one OpenFOAM release for one Ubuntu release. For example, v2406 on Ubuntu
/// 24.04 is UbuntuVersion "24.04", UbuntuCodename "noble", WslDistroName "Ubuntu-24.04" and
/// PackageName "openfoam2406-default".
/// </summary>
public sealed class OpenFoamPackageInfo
{
    public required string UbuntuVersion { get; init; }
    public required string UbuntuCodename { get; init; }
    /// <summary>
    /// The distribution's name in Microsoft's WSL list, which the Ubuntu combo box shows.
    /// </summary>
    public required string WslDistroName { get; init; }
    public required string PackageName { get; init; }
    /// <summary>
    /// The Version field of the ESI Packages index, such as "1.0-1".
    /// </summary>
    public string PackageVersion { get; init; } = string.Empty;
    /// <summary>
    /// The Size field of the ESI Packages index in bytes, or null when the index has none.
    /// </summary>
    public long? PackageSize { get; init; }

    /// <summary>
    /// The size in readable form: 1536 gives "1.5 KB" and 3145728 gives "3.0 MB". A missing size
    /// gives the translated "大小未知".
    /// </summary>
    public string PackageSizeText => PackageSize switch
    {
        null => LocalizationService.T("大小未知"),
        < 1024 * 1024 => $"{PackageSize.Value / 1024d:0.0} KB",
        _ => $"{PackageSize.Value / 1024d / 1024d:0.0} MB"
    };
}
