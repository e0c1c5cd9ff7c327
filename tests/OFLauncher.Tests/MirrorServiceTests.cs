/*
 * Tests how MirrorService chooses between official sources and a configured mirror for the WSL
 * runtime installer and the OpenFOAM apt repository. Each test builds the service from a mirror
 * base URL and an HttpClient from FakeHttpHandler, with only the URLs the test registers given
 * responses. A null result from a resolve method means the official route is kept, and a non-null
 * result is the source to use. The tests also assert on the exact Chinese lines passed to the
 * optional log callback.
 */
using System.Security.Cryptography;
using System.Text;
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class MirrorServiceTests
{
    /// <summary>
    /// Every mirror path in these tests, such as /wsl/manifest.json and /openfoam/..., is appended
    /// to this base.
    /// </summary>
    private const string Mirror = "https://mirror.test";
    /// <summary>
    /// Target for the OpenFOAM tests; its codename noble selects the dists/noble index on the
    /// mirror.
    /// </summary>
    private static readonly OpenFoamPackageInfo Noble = new()
    {
        UbuntuVersion = "24.04",
        UbuntuCodename = "noble",
        WslDistroName = "Ubuntu-24.04",
        PackageName = "openfoam2406-default"
    };

    [Fact]
    public async Task WithoutAMirrorBothRoutesStayOfficial()
    {
        // An empty mirror string means no mirror is configured, and the handler has no registered
        // responses.
        var service = new MirrorService("", new FakeHttpHandler().Client());

        // Both resolvers return null without any prepared response, and a null log callback is
        // accepted.
        Assert.Null(await service.ResolveWslRuntimeSourceAsync(null, CancellationToken.None));
        Assert.Null(await service.ResolveOpenFoamRepositoryAsync(Noble, "2406", null, CancellationToken.None));
    }

    [Fact]
    public async Task DownloadsTheWslRuntimeFromTheMirrorWhenGitHubFails()
    {
        var runtime = Encoding.UTF8.GetBytes("a small WSL runtime package");
        // The size and the uppercase hex SHA-256 are computed from the same bytes that are served
        // as the .msi, so the manifest matches the file. The official GitHub URL is left
        // unregistered, which is what makes that route fail.
        var handler = new FakeHttpHandler()
            .Serve($"{Mirror}/wsl/manifest.json", $$"""
{"version": "2.4.13", "fileName": "wsl.2.4.13.0.x64.msi", "size": {{runtime.Length}},
 "sha256": "{{Convert.ToHexString(SHA256.HashData(runtime))}}",
 "officialUrl": "https://github.com/microsoft/WSL/releases/download/2.4.13/wsl.2.4.13.0.x64.msi"}
""")
            .Serve($"{Mirror}/wsl/wsl.2.4.13.0.x64.msi", runtime);
        // A fresh temp folder as the download directory lets the test check the exact path where
        // the file is saved.
        var downloads = Directory.CreateTempSubdirectory("mirror-").FullName;
        var service = new MirrorService(Mirror, handler.Client(), downloads);
        var log = new List<string>();

        var source = await service.ResolveWslRuntimeSourceAsync(log.Add, CancellationToken.None);
        // On success, Detail carries the saved file path: the download folder joined with the
        // manifest fileName.
        var result = await service.DownloadWslRuntimeAsync(source!, log.Add, null, CancellationToken.None);

        Assert.True(result.Success, result.Detail);
        Assert.Equal(Path.Combine(downloads, "wsl.2.4.13.0.x64.msi"), result.Detail);
        Assert.Equal(runtime, File.ReadAllBytes(result.Detail!));
        // The fallback to the mirror is reported only through the log callback, not in the result.
        Assert.Contains("官方 GitHub 不可用，回退国内 WSL 镜像。", log);
    }

    [Fact]
    public async Task TheOpenFoamMirrorIsUsedOnlyWhenItHoldsTheVersionAndOpenFoamSelector()
    {
        // Packages index on the mirror for the noble codename, main component, amd64.
        const string index = $"{Mirror}/openfoam/dists/noble/main/binary-amd64/Packages";
        const string complete = """
Package: openfoam2406-default
Filename: pool/main/o/openfoam2406-default_1.0_amd64.deb

Package: openfoam-selector
Filename: pool/main/o/openfoam-selector_1.0_all.deb
""";
        // Serves the given index text plus both .deb files named in the complete index, so the
        // three cases differ only in the index text and the requested version.
        FakeHttpHandler Serve(string packages) => new FakeHttpHandler()
            .Serve(index, packages)
            .Serve($"{Mirror}/openfoam/pool/main/o/openfoam2406-default_1.0_amd64.deb", "deb")
            .Serve($"{Mirror}/openfoam/pool/main/o/openfoam-selector_1.0_all.deb", "deb");
        var log = new List<string>();

        var repository = await new MirrorService(Mirror, Serve(complete).Client()).ResolveOpenFoamRepositoryAsync(Noble, "2406", null, CancellationToken.None);
        // Splitting on the blank line keeps only the openfoam2406-default stanza. Because
        // openfoam-selector is then missing, the mirror is rejected and the reason is logged.
        var withoutSelector = await new MirrorService(Mirror, Serve(complete.Split("\n\n")[0]).Client()).ResolveOpenFoamRepositoryAsync(Noble, "2406", log.Add, CancellationToken.None);
        // Version 2312 has no openfoam2312-default stanza in this index, so the result is also
        // null; no log callback is passed here.
        var withoutVersion = await new MirrorService(Mirror, Serve(complete).Client()).ResolveOpenFoamRepositoryAsync(Noble, "2312", null, CancellationToken.None);

        // On success the repository is the mirror base plus /openfoam, the root that the dists and
        // pool paths are relative to.
        Assert.Equal($"{Mirror}/openfoam", repository);
        Assert.Null(withoutSelector);
        Assert.Contains("OpenFOAM 镜像清单缺少必需包 openfoam-selector，使用官方 ESI 源。", log);
        Assert.Null(withoutVersion);
    }

    [Fact]
    public async Task AnOpenFoamMirrorMissingAListedFileIsNotUsed()
    {
        // Both required packages are listed, but neither .deb file is registered, so only the file
        // check can reject this mirror.
        var handler = new FakeHttpHandler().Serve($"{Mirror}/openfoam/dists/noble/main/binary-amd64/Packages", """
Package: openfoam2406-default
Filename: pool/main/o/openfoam2406-default_1.0_amd64.deb

Package: openfoam-selector
Filename: pool/main/o/openfoam-selector_1.0_all.deb
""");
        var log = new List<string>();

        var repository = await new MirrorService(Mirror, handler.Client()).ResolveOpenFoamRepositoryAsync(Noble, "2406", log.Add, CancellationToken.None);

        Assert.Null(repository);
        // The missing file is named by its Filename value from the index.
        Assert.Contains("OpenFOAM 镜像文件缺失：pool/main/o/openfoam2406-default_1.0_amd64.deb。使用官方 ESI 源。", log);
    }
}
