/*
 * Tests SharedCaseFolderService, which links a distribution's OpenFOAM run folder for a given
 * version to a Windows folder. One test checks that configuring leaves a cavity case with
 * system/blockMeshDict in the Windows folder, and that InspectAsync reports the link and the same
 * Windows path. The other puts a file in FOAM_RUN beforehand and expects configuring to refuse
 * with a Chinese "already exists and contains files" message.
 */
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class SharedCaseFolderServiceTests
{
    [Fact]
    public async Task ConfigureLinksFoamRunToTheFolderWithTheCavitySample()
    {
        await WslStub.RegisterAsync("SharedCase");
        var folder = Directory.CreateTempSubdirectory("shared-cases-").FullName;
        var service = new SharedCaseFolderService();

        var result = await service.ConfigureAsync("SharedCase", "1912", folder);
        var info = await service.InspectAsync("SharedCase", "1912");

        Assert.True(result.Success, result.Detail);
        Assert.True(info.IsConfigured);
        Assert.True(info.SampleCaseExists);
        Assert.Equal(folder, info.WindowsPath);
        Assert.True(File.Exists(Path.Combine(folder, "cavity", "system", "blockMeshDict")));
    }

    [Fact]
    public async Task ConfigureRefusesAFoamRunThatAlreadyHoldsFiles()
    {
        await WslStub.RegisterAsync("SharedCaseBusy");
        // Sources the OpenFOAM 1912 bashrc so that $FOAM_RUN is defined, then creates that folder
        // with one file in it before the service runs.
        var existing = await WslStub.RunAsync("SharedCaseBusy", ". /usr/lib/openfoam/openfoam1912/etc/bashrc && mkdir -p \"$FOAM_RUN\" && touch \"$FOAM_RUN/mycase\"");

        var result = await new SharedCaseFolderService().ConfigureAsync(
            "SharedCaseBusy", "1912", Directory.CreateTempSubdirectory("shared-cases-").FullName);

        Assert.True(existing.Success, existing.CombinedOutput);
        Assert.False(result.Success);
        Assert.Contains("已存在且包含文件", result.Detail);
    }
}
