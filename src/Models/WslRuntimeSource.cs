namespace OFLauncher.App.Models;

/// <summary>
/// The WSL runtime package that the mirror's wsl/manifest.json describes. For example, version
/// "2.4.13" with FileName "wsl.2.4.13.0.x64.msi", its Size in bytes, its lower-case SHA256, the
/// official GitHub OfficialUrl and the mirror's own copy at MirrorUrl.
/// </summary>
public sealed class WslRuntimeSource
{
    public required string Version { get; init; }
    public required string FileName { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
    public required string OfficialUrl { get; init; }
    public required string MirrorUrl { get; init; }
}
