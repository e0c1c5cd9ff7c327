/*
 * Registers a distribution through WslStub that reports OpenFOAM 1912 as installed. It configures
 * OpenFoamQuickLaunchService to map 1912 to the alias of1912, then reads the setup back with
 * InspectAsync. A second configure with the alias 2of, which starts with a digit, must fail and
 * name that alias in Detail.
 */
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class OpenFoamQuickLaunchServiceTests
{
    [Fact]
    public async Task ConfigureWritesAVerifiedAliasThatInspectFindsAndRefusesAnInvalidName()
    {
        await WslStub.RegisterAsync("QuickLaunch");
        var service = new OpenFoamQuickLaunchService();

        var result = await service.ConfigureAsync("QuickLaunch", new Dictionary<string, string> { ["1912"] = "of1912" });
        var info = await service.InspectAsync("QuickLaunch");
        var refused = await service.ConfigureAsync("QuickLaunch", new Dictionary<string, string> { ["1912"] = "2of" });

        Assert.True(result.Success, result.Detail);
        Assert.Equal(["1912"], info.InstalledVersions);
        Assert.True(info.IsConfigured);
        Assert.True(info.IsVerified);
        Assert.Equal("of1912", info.AliasNames["1912"]);
        Assert.False(refused.Success);
        Assert.Contains("2of", refused.Detail);
    }
}
