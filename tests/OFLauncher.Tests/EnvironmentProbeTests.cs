using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class EnvironmentProbeTests
{
    [Fact]
    public async Task AnUnregisteredTargetIsNotEntered()
    {
        var snapshot = await new EnvironmentProbe().ProbeAsync("Probe-Missing", "1912");

        Assert.True(snapshot.WslReady);
        Assert.True(snapshot.WslgAvailable);
        Assert.False(snapshot.TargetDistroExists);
        Assert.Equal("未检测", snapshot.EsiPackageStatus);
    }

    [Fact]
    public async Task ATargetIsInitializedOnlyAfterItsFirstRunSetup()
    {
        await WslStub.RegisterAsync("Probe-Target", setUpUser: false);
        var probe = new EnvironmentProbe();

        var before = await probe.ProbeAsync("Probe-Target", "1912");
        var initializedBefore = probe.IsDistroInitialized("Probe-Target");
        await ProcessRunner.RunAsync(WslStub.WslPath, ["-d", "Probe-Target"], standardInput: "tester\n");
        var after = await probe.ProbeAsync("Probe-Target", "1912");

        Assert.True(before.TargetDistroExists);
        Assert.False(before.TargetDistroInitialized);
        Assert.False(initializedBefore);
        Assert.Contains("Probe-Target 尚未完成首次 Linux 用户设置。", before.Warnings);
        Assert.True(probe.IsDistroInitialized("Probe-Target"));
        Assert.True(after.TargetDistroReady);
        Assert.Equal(2, after.TargetDistroVersion);
        Assert.Equal(MachineCodename(), after.TargetUbuntuCodename);
        Assert.True(after.EsiOpenFoamInstalled);
        Assert.Equal("已安装", after.EsiPackageStatus);
        Assert.Equal("/usr/lib/openfoam/openfoam1912", after.TargetInstallPath);
        Assert.False(after.ParaViewInstalled);
        Assert.Empty(after.Warnings);
    }

    private static string MachineCodename()
    {
        var values = File.ReadAllLines("/etc/os-release")
            .Select(line => line.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .ToDictionary(parts => parts[0], parts => parts[1].Trim('"'));
        return values.GetValueOrDefault("UBUNTU_CODENAME") ?? values["VERSION_CODENAME"];
    }
}
