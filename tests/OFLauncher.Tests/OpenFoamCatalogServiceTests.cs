/*
 * Tests how OpenFoamCatalogService builds the OpenFOAM release list from the Ubuntu LTS release
 * list, the WSL distribution list, and an ESI Packages index for each target codename. Releases
 * are grouped by the version number in openfoam<version>-default package names. Each release lists
 * the Ubuntu targets that have such a package. The cache folder passed to the constructor lets a
 * later offline load return the releases from an earlier online load.
 */
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class OpenFoamCatalogServiceTests
{
    /// <summary>
    /// Focal has no Ubuntu-20.04 entry in WslList and never shows up among the targets in the
    /// results.
    /// </summary>
    private const string LtsReleases = """
Dist: focal
Name: Focal Fossa
Version: 20.04.6 LTS
Supported: 1

Dist: jammy
Name: Jammy Jellyfish
Version: 22.04.5 LTS
Supported: 1

Dist: noble
Name: Noble Numbat
Version: 24.04.1 LTS
Supported: 1
""";

    /// <summary>
    /// Only the two Ubuntu entries become targets; the Debian entry does not appear in any result.
    /// </summary>
    private const string WslList = """
{"ModernDistributions": {"Ubuntu": [{"Name": "Ubuntu-22.04"}, {"Name": "Ubuntu-24.04"}], "Debian": [{"Name": "Debian"}]}}
""";

    /// <summary>
    /// Adds the noble index to the jammy-only sources. Its 2406 stanza has no Size field, and its
    /// Description continues on an indented line.
    /// </summary>
    private static FakeHttpHandler ServeSources() => ServeWithoutNoble()
        .Serve($"{ProductInfo.EsiRepositoryUrl}/dists/noble/main/binary-amd64/Packages", """
Package: openfoam2312-default
Version: 1.0-2
Size: 2048

Package: openfoam2406-default
Version: 1.0-3
Description: OpenFOAM v2406
 with its default components
""");

    /// <summary>
    /// The jammy index also lists a non-default openfoam2312 with another size. The results show
    /// only openfoam2312-default (1.0-1, 2048 bytes) as the jammy target for 2312.
    /// </summary>
    private static FakeHttpHandler ServeWithoutNoble() => new FakeHttpHandler()
        .Serve(ProductInfo.UbuntuLtsReleasesUrl, LtsReleases)
        .Serve(ProductInfo.WslDistributionListUrl, WslList)
        .Serve($"{ProductInfo.EsiRepositoryUrl}/dists/jammy/main/binary-amd64/Packages", """
Package: openfoam2312-default
Version: 1.0-1
Size: 2048

Package: openfoam2312
Version: 1.0-1
Size: 99999999

Package: openfoam-selector
Version: 1.0-1
""");

    [Fact]
    public async Task LoadsReleasesForTheUbuntuTargetsThatWslOffersAndFallsBackToTheCache()
    {
        // Both loads share one cache folder, so the second can fall back to what the first stored.
        var cache = Directory.CreateTempSubdirectory("catalog-").FullName;

        var online = await new OpenFoamCatalogService(ServeSources().Client(), cache).LoadAsync(null);
        // With no registered responses this load gets nothing from the network and must use the
        // cache.
        var offline = await new OpenFoamCatalogService(new FakeHttpHandler().Client(), cache).LoadAsync(null);

        Assert.True(online.FromNetwork);
        // Releases are ordered newest first: 2406 before 2312.
        Assert.Equal(["2406", "2312"], online.Releases.Select(release => release.Version));
        var v2312 = online.Releases[1].CompatibleTargets;
        // Within a release, targets are ordered jammy then noble, each with its WSL name and its
        // index version.
        Assert.Equal(["jammy", "noble"], v2312.Select(package => package.UbuntuCodename));
        Assert.Equal(["Ubuntu-22.04", "Ubuntu-24.04"], v2312.Select(package => package.WslDistroName));
        Assert.Equal(["1.0-1", "1.0-2"], v2312.Select(package => package.PackageVersion));
        // 2048 bytes is shown as 2.0 KB, with one decimal place.
        Assert.Equal("2.0 KB", v2312[0].PackageSizeText);
        Assert.Equal("openfoam2406-default", Assert.Single(online.Releases[0].Packages).PackageName);
        // The 2406 stanza has no Size field, so its size text is the "size unknown" string.
        Assert.Equal("大小未知", online.Releases[0].Packages[0].PackageSizeText);

        Assert.False(offline.FromNetwork);
        Assert.Equal(["2406", "2312"], offline.Releases.Select(release => release.Version));
        // The offline load reports exactly one warning; the online load's warnings are not
        // checked.
        Assert.Single(offline.Warnings);
    }

    [Fact]
    public async Task ThrowsWhenOfflineWithoutACache()
    {
        // A new, empty cache folder and no responses leave nothing to fall back to.
        var service = new OpenFoamCatalogService(new FakeHttpHandler().Client(), Directory.CreateTempSubdirectory("catalog-").FullName);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.LoadAsync(null));

        Assert.Equal("无法连接 ESI 官方包仓库，且没有可用的本地缓存。", error.Message);
    }

    [Fact]
    public async Task AnIndexThatFailsToLoadDropsOnlyItsOwnTarget()
    {
        var log = new List<string>();

        // Only the noble index is unregistered, so just that target fails while jammy and both
        // lists still load.
        var catalog = await new OpenFoamCatalogService(ServeWithoutNoble().Client(), Directory.CreateTempSubdirectory("catalog-").FullName).LoadAsync(log.Add);

        // 2406 appears only in the noble index, so with noble gone the single release left is
        // 2312, with jammy as its one target.
        Assert.Equal("jammy", Assert.Single(Assert.Single(catalog.Releases).Packages).UbuntuCodename);
        // The failure is logged by Ubuntu version, not by codename, followed by the error text.
        Assert.Contains(log, line => line.StartsWith("Ubuntu 24.04 索引加载失败：", StringComparison.Ordinal));
    }
}
