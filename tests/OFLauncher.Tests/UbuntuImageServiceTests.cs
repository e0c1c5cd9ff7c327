/*
 * Tests UbuntuImageService, which looks up a distribution's amd64 WSL image in the WSL
 * distribution list and downloads it from the official URL or its mirrors until a file matches the
 * listed SHA-256. ResolveAsync returns the image details, including the mirror URLs.
 * DownloadAndVerifyAsync takes that result, a destination path, an optional log callback and an
 * optional progress callback.
 */
using System.Security.Cryptography;
using System.Text;
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class UbuntuImageServiceTests
{
    private const string OfficialUrl = "https://releases.ubuntu.com/24.04/ubuntu-24.04.1-wsl-amd64.wsl";
    private static readonly byte[] Image = Encoding.UTF8.GetBytes("a small Ubuntu WSL image");
    private static readonly string ImageSha256 = Convert.ToHexString(SHA256.HashData(Image));

    /// <summary>
    /// The list stores each hash as 0x followed by uppercase hex. The plain "Ubuntu" entry shares
    /// the series but is not the one picked for Ubuntu-24.04, since the resolved file name and hash
    /// come from the second entry.
    /// </summary>
    private static FakeHttpHandler ServeList() => new FakeHttpHandler().Serve(ProductInfo.WslDistributionListUrl, $$$"""
{"ModernDistributions": {"Ubuntu": [
  {"Name": "Ubuntu", "Amd64Url": {"Url": "https://releases.ubuntu.com/noble.wsl", "Sha256": "0x00"}},
  {"Name": "Ubuntu-24.04", "Amd64Url": {"Url": "{{{OfficialUrl}}}", "Sha256": "0x{{{ImageSha256}}}"}}
]}}
""");

    [Fact]
    public async Task ResolvesTheOfficialImageAndItsMirrorsThenDownloadsTheFirstThatVerifies()
    {
        // One mirror serves other bytes and fails the hash check, and the other serves the real
        // image; the official URL itself has no response.
        var handler = ServeList()
            .Serve("https://mirrors.tuna.tsinghua.edu.cn/ubuntu-releases/24.04/ubuntu-24.04.1-wsl-amd64.wsl", "other bytes")
            .Serve("https://mirrors.aliyun.com/ubuntu-releases/24.04/ubuntu-24.04.1-wsl-amd64.wsl", Image);
        var service = new UbuntuImageService(handler.Client());
        // The downloads subfolder does not exist yet, and the file still ends up there, so the
        // download creates the missing folder.
        var destination = Path.Combine(Directory.CreateTempSubdirectory("image-").FullName, "downloads", "Ubuntu-24.04.wsl");
        var progress = new List<(long Downloaded, long? Total)>();
        var log = new List<string>();

        var image = await service.ResolveAsync("Ubuntu-24.04", null, CancellationToken.None);
        var result = await service.DownloadAndVerifyAsync(image, destination, log.Add, (downloaded, total) => progress.Add((downloaded, total)), CancellationToken.None);

        // The resolved hash has the 0x prefix removed and is lowercased.
        Assert.Equal(ImageSha256.ToLowerInvariant(), image.Sha256);
        Assert.Equal("ubuntu-24.04.1-wsl-amd64.wsl", image.FileName);
        Assert.Equal("24.04", image.UbuntuVersion);
        // Three mirror URLs are resolved, though the handler serves only two of them.
        Assert.Equal(3, image.MirrorUrls.Count);
        Assert.True(result.Success, result.Detail);
        Assert.Contains("mirrors.tuna.tsinghua.edu.cn 返回的文件 SHA256 不匹配。", log);
        // The last progress report has downloaded equal to total, both the image length, so the
        // total is known by the end.
        Assert.Equal((Image.Length, Image.Length), progress[^1]);
        Assert.Equal(Image, File.ReadAllBytes(destination));
        // No destination + ".part" file is left over after a successful download.
        Assert.False(File.Exists(destination + ".part"));
    }

    [Fact]
    public async Task FailsWithTheLastReasonWhenNoSourceVerifies()
    {
        // Only the list is served, so the official URL and every mirror have no response.
        var service = new UbuntuImageService(ServeList().Client());
        var image = await service.ResolveAsync("Ubuntu-24.04", null, CancellationToken.None);

        var result = await service.DownloadAndVerifyAsync(
            image, Path.Combine(Directory.CreateTempSubdirectory("image-").FullName, "Ubuntu-24.04.wsl"), null, null, CancellationToken.None);

        Assert.False(result.Success);
        // Detail carries the reason from the official host, the last source tried.
        Assert.StartsWith("releases.ubuntu.com 下载失败：", result.Detail);
    }

    [Fact]
    public async Task ANameMissingFromTheListThrows()
    {
        var service = new UbuntuImageService(ServeList().Client());

        // A name missing from the list throws with that name in the message instead of returning
        // an empty result.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ResolveAsync("Ubuntu-18.04", null, CancellationToken.None));

        Assert.Equal("微软官方清单中没有找到 Ubuntu-18.04 的 amd64 WSL 镜像。", error.Message);
    }
}
