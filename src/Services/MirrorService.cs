using System.Net.Http;
using System.Text.Json;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

/// <summary>
/// Reads the project's own download mirror, whose address is the setting OFLAUNCHER_MIRROR_URL,
/// such as "https://mirror.example.org". Unset, both resolve calls return null and the callers
/// take the official routes. The mirror holds:
/// - {mirror}/wsl/manifest.json: {"version", "fileName", "size", "sha256", "officialUrl"}, which
///   describes the WSL runtime .msi; the mirror's own copy is {mirror}/wsl/{fileName}.
/// - {mirror}/openfoam: an apt repository laid out like ESI's, with
///   dists/{codename}/main/binary-amd64/Packages and each package's Filename below it.
/// </summary>
public sealed class MirrorService
{
    public const string MirrorUrlVariable = "OFLAUNCHER_MIRROR_URL";
    private readonly string? _mirrorUrl;
    private readonly HttpClient _http;
    private readonly string _downloadDirectory;

    public MirrorService(string? mirrorUrl = null, HttpClient? httpClient = null, string? downloadDirectory = null)
    {
        var url = mirrorUrl ?? Environment.GetEnvironmentVariable(MirrorUrlVariable);
        _mirrorUrl = string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _downloadDirectory = downloadDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OFLauncher", "downloads");
    }

    /// <summary>
    /// Reads {mirror}/wsl/manifest.json, or returns null after logging why it could not.
    /// </summary>
    public async Task<WslRuntimeSource?> ResolveWslRuntimeSourceAsync(Action<string>? onLine, CancellationToken cancellationToken)
    {
        if (_mirrorUrl is null)
        {
            return null;
        }

        string json;
        try
        {
            json = await _http.GetStringAsync($"{_mirrorUrl}/wsl/manifest.json", cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            onLine?.Invoke(LocalizationService.T("读取 WSL 镜像清单失败：{0}", exception.Message));
            return null;
        }

        if (string.IsNullOrWhiteSpace(json))
        {
            onLine?.Invoke(LocalizationService.T("镜像清单内容为空。"));
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing key throws KeyNotFoundException, a value of the wrong kind
            // InvalidOperationException, and an empty text FormatException.
            string Text(string name) => root.GetProperty(name).GetString() is { Length: > 0 } value ? value : throw new FormatException();
            return new WslRuntimeSource
            {
                Version = Text("version"),
                FileName = Text("fileName"),
                Size = root.GetProperty("size").GetInt64(),
                Sha256 = Text("sha256").ToLowerInvariant(),
                OfficialUrl = Text("officialUrl"),
                MirrorUrl = $"{_mirrorUrl}/wsl/{Uri.EscapeDataString(Text("fileName"))}"
            };
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            onLine?.Invoke(LocalizationService.T("WSL 镜像清单格式无效。"));
            return null;
        }
    }

    /// <summary>
    /// Keeps the .msi under LocalApplicationData\OFLauncher\downloads. A cached file with the right
    /// size and SHA256 is used as it is; otherwise the official GitHub URL is tried first and the
    /// mirror copy after it. On success, Detail is the file's path.
    /// </summary>
    public async Task<OperationResult> DownloadWslRuntimeAsync(
        WslRuntimeSource source,
        Action<string>? onLine,
        Action<long, long?>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_downloadDirectory);
        var path = Path.Combine(_downloadDirectory, Path.GetFileName(source.FileName));
        if (File.Exists(path) &&
            new FileInfo(path).Length == source.Size &&
            await UbuntuImageService.ComputeSha256Async(path, cancellationToken) == source.Sha256)
        {
            return OperationResult.Ok(LocalizationService.T("WSL 运行时安装包已缓存并通过校验。"), path);
        }

        var partPath = path + ".part";
        string? lastError = null;
        var routes = new[]
        {
            (Url: source.OfficialUrl, Route: LocalizationService.T("WSL 下载线路：官方 GitHub（优先节省服务器流量）。")),
            (Url: source.MirrorUrl, Route: LocalizationService.T("官方 GitHub 不可用，回退国内 WSL 镜像。"))
        };
        foreach (var (url, route) in routes)
        {
            onLine?.Invoke(route);
            var host = new Uri(url).Host;
            onLine?.Invoke(LocalizationService.T("正在从 {0} 下载 WSL 运行时…", host));
            try
            {
                var (sha256, length) = await UbuntuImageService.DownloadToFileAsync(_http, url, partPath, progress, cancellationToken);
                if (length != source.Size)
                {
                    lastError = LocalizationService.T("WSL 安装包大小不匹配：应为 {0}，实际为 {1}。", source.Size, length);
                }
                else if (sha256 != source.Sha256)
                {
                    lastError = LocalizationService.T("{0} 返回的 WSL 文件 SHA256 不匹配。", host);
                }
                else
                {
                    File.Move(partPath, path, overwrite: true);
                    return OperationResult.Ok(LocalizationService.T("WSL 运行时安装包下载完成，SHA256 校验通过。"), path);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                lastError = LocalizationService.T("{0} 下载 WSL 运行时超时。", host);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                lastError = LocalizationService.T("{0} 下载 WSL 运行时失败：{1}", host, exception.Message);
            }
            finally
            {
                File.Delete(partPath);
            }

            onLine?.Invoke(lastError);
        }

        return OperationResult.Failed(LocalizationService.T("WSL 运行时安装包下载失败。"), lastError);
    }

    /// <summary>
    /// Returns "{mirror}/openfoam" when its index for the package's codename lists
    /// openfoam{version}-default and openfoam-selector and both files answer on the mirror;
    /// otherwise null after logging why, so the caller keeps the official ESI source.
    /// </summary>
    public async Task<string?> ResolveOpenFoamRepositoryAsync(
        OpenFoamPackageInfo package,
        string openFoamVersion,
        Action<string>? onLine,
        CancellationToken cancellationToken)
    {
        if (_mirrorUrl is null)
        {
            return null;
        }

        var repository = $"{_mirrorUrl}/openfoam";
        Dictionary<string, Dictionary<string, string>> packages;
        try
        {
            packages = OpenFoamCatalogService.ParseStanzas(await _http.GetStringAsync(
                    $"{repository}/dists/{package.UbuntuCodename}/main/binary-amd64/Packages",
                    cancellationToken))
                .Where(stanza => stanza.ContainsKey("Package"))
                .GroupBy(stanza => stanza["Package"], StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last(), StringComparer.Ordinal);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            onLine?.Invoke(LocalizationService.T("读取 OpenFOAM 镜像清单失败：{0}", exception.Message));
            return null;
        }

        if (!packages.TryGetValue($"openfoam{openFoamVersion}-default", out var openFoam))
        {
            onLine?.Invoke(LocalizationService.T("自有 OpenFOAM 镜像没有 {0} / v{1}，使用官方 ESI 源。", package.UbuntuCodename, openFoamVersion));
            return null;
        }

        if (!packages.TryGetValue("openfoam-selector", out var selector))
        {
            onLine?.Invoke(LocalizationService.T("OpenFOAM 镜像清单缺少必需包 openfoam-selector，使用官方 ESI 源。"));
            return null;
        }

        var required = new[] { openFoam, selector };
        foreach (var stanza in required)
        {
            var fileName = stanza.GetValueOrDefault("Filename");
            if (fileName is null || !await ExistsAsync($"{repository}/{fileName}", cancellationToken))
            {
                onLine?.Invoke(LocalizationService.T("OpenFOAM 镜像文件缺失：{0}。使用官方 ESI 源。", fileName ?? stanza["Package"]));
                return null;
            }
        }

        onLine?.Invoke(LocalizationService.T("OpenFOAM 镜像完整性校验通过，共 {0} 个包。", required.Length));
        onLine?.Invoke(LocalizationService.T("OpenFOAM 下载线路：自有 CDN（国内源优先）。"));
        return repository;
    }

    private async Task<bool> ExistsAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
