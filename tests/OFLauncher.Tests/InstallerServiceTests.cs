using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class InstallerServiceTests
{
    [Fact]
    public async Task VerifyCopiesCavityIntoFoamRunAndRunsBlockMesh()
    {
        await WslStub.RegisterAsync("Verify");
        var installer = new InstallerService();

        var result = await installer.VerifyOpenFoamAsync("Verify", "1912");
        var mesh = await WslStub.RunAsync("Verify", ". /usr/lib/openfoam/openfoam1912/etc/bashrc && test -s \"$FOAM_RUN/cavity/constant/polyMesh/points\"");
        var missing = await installer.VerifyOpenFoamAsync("Verify", "2406");

        Assert.True(result.Success, result.Detail);
        Assert.True(mesh.Success, mesh.CombinedOutput);
        Assert.False(missing.Success);
        Assert.Contains("openfoam2406", missing.Detail);
    }

    [Theory]
    [InlineData("")]
    [InlineData("/")]
    public async Task InstallUbuntuRefusesAnEmptyLocationAndADriveRoot(string location)
    {
        var result = await new InstallerService().InstallUbuntuAsync("Ubuntu-24.04", "24.04", location);

        Assert.False(result.Success);
    }

    [Theory]
    [InlineData("2406;reboot", null)]
    [InlineData("2406", "https://example.org/deb $(reboot)")]
    public async Task InstallOpenFoamRefusesAVersionOrRepositoryOutsideTheWhitelist(string version, string? repository)
    {
        var result = await new InstallerService().InstallEsiOpenFoamAsync("Ubuntu-24.04", version, repository);

        Assert.False(result.Success);
        Assert.Equal("OpenFOAM 版本或仓库地址包含不允许的字符。", result.Detail);
    }
}
