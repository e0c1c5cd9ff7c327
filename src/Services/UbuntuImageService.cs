using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

/// <summary>
/// Finds Microsoft's official Ubuntu .wsl image for a WSL distribution name and downloads it with
/// SHA256 verification, trying the Ubuntu mirrors before the official address. The download piece
/// is shared with MirrorService's WSL runtime download.
/// </summary>
public sealed class UbuntuImageService
{
    /// <summary>
    /// A download whose stream delivers nothing for this long counts as timed out.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    private readonly HttpClient _http;

    public UbuntuImageService(HttpClient? httpClient = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Reads the ModernDistributions entry named distroName. For example, "Ubuntu-24.04" with the
    /// Amd64Url "https://releases.ubuntu.com/24.04/ubuntu-24.04-wsl-amd64.wsl" gives FileName
    /// "ubuntu-24.04-wsl-amd64.wsl", UbuntuVersion "24.04", the lower-case Sha256 without "0x",
    /// and that path under each mirror of ProductInfo.UbuntuReleasesMirrorUrls.
    /// </summary>
    public async Task<UbuntuWslImageInfo> ResolveAsync(string distroName, Action<string>? log, CancellationToken cancellationToken)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(await _http.GetStringAsync(ProductInfo.WslDistributionListUrl, cancellationToken));
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(LocalizationService.T("微软 WSL 发行版清单格式无效。"), exception);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new InvalidOperationException(LocalizationService.T("无法读取微软 WSL 发行版清单。"), exception);
        }

        using (document)
        {
            log?.Invoke(LocalizationService.T("已从{0}读取 Ubuntu WSL 镜像信息。", LocalizationService.T("微软官方清单")));
            var entry = ModernDistributions(document)
                .FirstOrDefault(item => item.TryGetProperty("Name", out var name) && name.GetString() == distroName);
            if (entry.ValueKind != JsonValueKind.Object ||
                !entry.TryGetProperty("Amd64Url", out var amd64) ||
                !amd64.TryGetProperty("Url", out var urlElement) ||
                !amd64.TryGetProperty("Sha256", out var shaElement) ||
                string.IsNullOrWhiteSpace(urlElement.GetString()))
            {
                throw new InvalidOperationException(LocalizationService.T("微软官方清单中没有找到 {0} 的 amd64 WSL 镜像。", distroName));
            }

            var url = urlElement.GetString()!;
            var sha256 = (shaElement.GetString() ?? string.Empty).ToLowerInvariant();
            if (sha256.StartsWith("0x", StringComparison.Ordinal))
            {
                sha256 = sha256[2..];
            }

            var mirrorUrls = url.StartsWith(ProductInfo.UbuntuReleasesUrl, StringComparison.OrdinalIgnoreCase)
                ? ProductInfo.UbuntuReleasesMirrorUrls.Select(mirror => mirror + url[ProductInfo.UbuntuReleasesUrl.Length..]).ToArray()
                : [];
            return new UbuntuWslImageInfo
            {
                DistroName = distroName,
                UbuntuVersion = distroName[(distroName.IndexOf('-') + 1)..],
                FileName = new Uri(url).Segments[^1],
                OfficialUrl = url,
                MirrorUrls = mirrorUrls,
                Sha256 = sha256
            };
        }
    }

    /// <summary>
    /// Keeps a file already at destinationPath when its SHA256 matches. Otherwise tries each mirror
    /// and then the official URL, streaming into destinationPath + ".part" and moving it into place
    /// on a hash match. A mismatch, timeout or error drops the part file and moves on; when every
    /// URL fails, the last reason is the failure's Detail.
    /// </summary>
    public async Task<OperationResult> DownloadAndVerifyAsync(
        UbuntuWslImageInfo image,
        string destinationPath,
        Action<string>? log,
        Action<long, long?>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        if (File.Exists(destinationPath) &&
            string.Equals(await ComputeSha256Async(destinationPath, cancellationToken), image.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult.Ok(LocalizationService.T("Ubuntu WSL 镜像已下载并通过 SHA256 校验。"));
        }

        var partPath = destinationPath + ".part";
        string? lastError = null;
        foreach (var url in image.MirrorUrls.Append(image.OfficialUrl))
        {
            var host = new Uri(url).Host;
            log?.Invoke(LocalizationService.T("正在从 {0} 下载 Ubuntu WSL 镜像…", host));
            try
            {
                var (sha256, _) = await DownloadToFileAsync(_http, url, partPath, progress, cancellationToken);
                if (string.Equals(sha256, image.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(partPath, destinationPath, overwrite: true);
                    return OperationResult.Ok(LocalizationService.T("Ubuntu WSL 镜像下载完成，SHA256 校验通过。"));
                }

                lastError = LocalizationService.T("{0} 返回的文件 SHA256 不匹配。", host);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                lastError = LocalizationService.T("{0} 下载超时。", host);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                lastError = LocalizationService.T("{0} 下载失败：{1}", host, exception.Message);
            }
            finally
            {
                File.Delete(partPath);
            }

            log?.Invoke(lastError);
        }

        return OperationResult.Failed(LocalizationService.T("Ubuntu WSL 镜像下载失败。"), lastError);
    }

    /// <summary>
    /// Streams url into path, reporting (bytes so far, Content-Length or null) after each block,
    /// and returns the lower-case SHA256 and length of what arrived. A stream that stalls for
    /// StallTimeout is cancelled, which the caller sees as OperationCanceledException while its own
    /// token is not cancelled. For example, 5 bytes "hello" give ("2cf24dba…", 5).
    /// </summary>
    internal static async Task<(string Sha256, long Length)> DownloadToFileAsync(
        HttpClient http,
        string url,
        string path,
        Action<long, long?>? progress,
        CancellationToken cancellationToken)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stall.CancelAfter(StallTimeout);
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(stall.Token);
        await using var target = File.Create(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long length = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, stall.Token)) > 0)
        {
            stall.CancelAfter(StallTimeout);
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            length += read;
            progress?.Invoke(length, total);
        }

        return (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(), length);
    }

    /// <summary>
    /// The lower-case SHA256 of a file, such as "2cf24dba…" for a file holding "hello".
    /// </summary>
    internal static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
    }

    /// <summary>
    /// Every entry of the list's ModernDistributions, an object of arrays grouped by family, such
    /// as {"Ubuntu": [{"Name": "Ubuntu-24.04", "Amd64Url": {...}}]}.
    /// </summary>
    internal static IEnumerable<JsonElement> ModernDistributions(JsonDocument document)
    {
        if (!document.RootElement.TryGetProperty("ModernDistributions", out var families) ||
            families.ValueKind != JsonValueKind.Object)
        {
            return [];
        }

        return families.EnumerateObject()
            .Where(family => family.Value.ValueKind == JsonValueKind.Array)
            .SelectMany(family => family.Value.EnumerateArray())
            .Where(entry => entry.ValueKind == JsonValueKind.Object)
            .ToArray();
    }
}
