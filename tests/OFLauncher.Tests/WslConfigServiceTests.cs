/*
 * Tests WslConfigService against a .wslconfig file in a temp folder. ApplyResourcesAsync writes
 * the processors, memory and swap keys into the [wsl2] section, backs up the previous file, and
 * returns the backup path with the result of a WSL shutdown. Read parses those keys back into a
 * WslResourceSettings.
 */
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class WslConfigServiceTests
{
    private const string Original = """
[wsl2]
localhostForwarding=true
memory=4GB

[experimental]
autoMemoryReclaim=gradual
""";

    private static string WriteConfig()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("wslconfig-").FullName, ".wslconfig");
        File.WriteAllText(path, Original);
        return path;
    }

    [Fact]
    public async Task ApplyRewritesOnlyTheResourceKeysAndResetRemovesThem()
    {
        var path = WriteConfig();
        var service = new WslConfigService(path);

        // The settings are processors, memory in GB and swap in GB, in that order, as the applied
        // lines show.
        var (backup, shutdown) = await service.ApplyResourcesAsync(new WslResourceSettings(1, 8, 2));
        var applied = File.ReadAllLines(path);
        var backedUp = File.ReadAllText(backup!);
        var read = service.Read();
        // All-null settings remove the three keys instead of writing empty values.
        await service.ApplyResourcesAsync(new WslResourceSettings(null, null, null));
        var reset = File.ReadAllLines(path);

        Assert.Equal(Original, backedUp);
        Assert.True(shutdown.Success, shutdown.CombinedOutput);
        // The three keys come right after the [wsl2] header in the order processors, memory, swap.
        // They replace memory=4GB, while the other key and section stay in place.
        Assert.Equal(["[wsl2]", "processors=1", "memory=8GB", "swap=2GB", "localhostForwarding=true", "", "[experimental]", "autoMemoryReclaim=gradual"], applied);
        Assert.Equal(new WslResourceSettings(1, 8, 2), read);
        Assert.Equal(["[wsl2]", "localhostForwarding=true", "", "[experimental]", "autoMemoryReclaim=gradual"], reset);
        Assert.Equal(new WslResourceSettings(null, null, null), service.Read());
    }

    [Fact]
    public async Task ApplyAddsAMissingSectionAndReadsMegabytes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("wslconfig-").FullName, ".wslconfig");
        File.WriteAllText(path, "[experimental]\nsparseVhd=true\n");
        var service = new WslConfigService(path);

        // With no [wsl2] section, one is appended at the end holding only memory, because
        // processors and swap are null.
        await service.ApplyResourcesAsync(new WslResourceSettings(null, 2, null));
        var added = File.ReadAllLines(path);
        // The file is rewritten by hand to test megabyte values: 8192MB reads as 8 and 512MB as 0,
        // in whole gigabytes.
        File.WriteAllText(path, "[wsl2]\nmemory=8192MB\nswap=512MB\n");

        Assert.Equal(["[experimental]", "sparseVhd=true", "[wsl2]", "memory=2GB"], added);
        Assert.Equal(new WslResourceSettings(null, 8, 0), service.Read());
    }

    [Fact]
    public async Task ZeroMemoryIsRefusedAndTheFileKept()
    {
        var path = WriteConfig();

        // Memory 0 is refused with an ArgumentException, and the file keeps its original text.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => new WslConfigService(path).ApplyResourcesAsync(new WslResourceSettings(1, 0, 2)));

        Assert.Equal("WSL2 内存必须至少为 1 GB。", error.Message);
        Assert.Equal(Original, File.ReadAllText(path));
    }
}
