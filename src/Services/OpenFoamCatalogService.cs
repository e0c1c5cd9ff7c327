using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

/// <summary>
/// Builds the version catalog online: the Ubuntu LTS releases that WSL also offers, and for each
/// the ESI packages named openfoamNNNN-default. A successful load is cached under
/// LocalApplicationData\OFLauncher and read back when the network fails. For example, ESI indexes
/// for jammy and noble that both hold openfoam2406-default give release 2406 with two targets.
/// </summary>
public sealed class OpenFoamCatalogService
{
    private static readonly Regex PackagePattern = new("^openfoam([0-9]{4})-default$", RegexOptions.CultureInvariant);
    private static readonly JsonSerializerOptions CacheOptions = new() { WriteIndented = true, IgnoreReadOnlyProperties = true };
    private readonly HttpClient _http;
    private readonly string _cachePath;

    public OpenFoamCatalogService(HttpClient? httpClient = null, string? cacheDirectory = null)
    {
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _cachePath = Path.Combine(
            cacheDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OFLauncher"),
            "version-catalog.json");
    }

    /// <summary>
    /// Returns the online catalog with FromNetwork true and saves it. When the online load fails,
    /// returns the cached catalog with FromNetwork false and the failure in Warnings, or throws
    /// InvalidOperationException when there is no readable cache.
    /// </summary>
    public async Task<VersionCatalog> LoadAsync(Action<string>? log, CancellationToken cancellationToken = default)
    {
        string failure;
        try
        {
            var catalog = await LoadFromNetworkAsync(log, cancellationToken);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                File.WriteAllText(_cachePath, JsonSerializer.Serialize(catalog, CacheOptions));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The cache only helps a later offline start, so a write failure leaves this load
                // as it is.
            }

            return catalog;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            failure = exception.Message;
        }

        log?.Invoke(LocalizationService.T("在线版本目录不可用，尝试读取本地缓存。"));
        VersionCatalog? cached = null;
        if (File.Exists(_cachePath))
        {
            try
            {
                cached = JsonSerializer.Deserialize<VersionCatalog>(File.ReadAllText(_cachePath), CacheOptions);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                log?.Invoke(LocalizationService.T("读取本地版本缓存失败：{0}", exception.Message));
            }
        }

        if (cached is null || cached.Releases.Count == 0)
        {
            throw new InvalidOperationException(LocalizationService.T("无法连接 ESI 官方包仓库，且没有可用的本地缓存。"));
        }

        log?.Invoke(LocalizationService.T("已读取本地版本缓存：{0} 个版本。", cached.Releases.Count));
        return new VersionCatalog
        {
            Releases = cached.Releases,
            LoadedAt = cached.LoadedAt,
            Source = _cachePath,
            FromNetwork = false,
            Warnings = [failure]
        };
    }

    private async Task<VersionCatalog> LoadFromNetworkAsync(Action<string>? log, CancellationToken cancellationToken)
    {
        List<(string Version, string Codename, string DistroName)> targets;
        try
        {
            var ltsReleases = ParseStanzas(await _http.GetStringAsync(ProductInfo.UbuntuLtsReleasesUrl, cancellationToken));
            using var wslList = JsonDocument.Parse(await _http.GetStringAsync(ProductInfo.WslDistributionListUrl, cancellationToken));
            var wslNames = UbuntuImageService.ModernDistributions(wslList)
                .Select(entry => entry.TryGetProperty("Name", out var name) ? name.GetString() : null)
                .OfType<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // "Version: 24.04.1 LTS" gives "24.04" and the WSL name "Ubuntu-24.04".
            targets = ltsReleases
                .Where(stanza => stanza.GetValueOrDefault("Supported") == "1" && stanza.ContainsKey("Dist"))
                .Select(stanza => (
                    Version: Regex.Match(stanza.GetValueOrDefault("Version") ?? string.Empty, "^[0-9]+\\.[0-9]+").Value,
                    Codename: stanza["Dist"]))
                .Where(target => target.Version.Length > 0 && wslNames.Contains("Ubuntu-" + target.Version))
                .Select(target => (target.Version, target.Codename, "Ubuntu-" + target.Version))
                .ToList();
            log?.Invoke(LocalizationService.T("Ubuntu 目标发现：{0}。", string.Join(", ", targets.Select(target => $"{target.DistroName} ({target.Codename})"))));
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            log?.Invoke(LocalizationService.T("Ubuntu 目标发现失败：{0}", exception.Message));
            throw;
        }

        var packagesByVersion = new SortedDictionary<string, List<OpenFoamPackageInfo>>(StringComparer.Ordinal);
        foreach (var target in targets)
        {
            List<Dictionary<string, string>> stanzas;
            try
            {
                stanzas = ParseStanzas(await _http.GetStringAsync(
                    $"{ProductInfo.EsiRepositoryUrl}/dists/{target.Codename}/main/binary-amd64/Packages",
                    cancellationToken));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                log?.Invoke(LocalizationService.T("Ubuntu {0} 索引加载超时。", target.Version));
                continue;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                log?.Invoke(LocalizationService.T("Ubuntu {0} 索引加载失败：{1}", target.Version, exception.Message));
                continue;
            }

            // A package listed twice keeps its last stanza.
            var packages = new Dictionary<string, OpenFoamPackageInfo>(StringComparer.Ordinal);
            foreach (var stanza in stanzas)
            {
                var match = PackagePattern.Match(stanza.GetValueOrDefault("Package") ?? string.Empty);
                if (!match.Success)
                {
                    continue;
                }

                packages[match.Groups[1].Value] = new OpenFoamPackageInfo
                {
                    UbuntuVersion = target.Version,
                    UbuntuCodename = target.Codename,
                    WslDistroName = target.DistroName,
                    PackageName = match.Value,
                    PackageVersion = stanza.GetValueOrDefault("Version") ?? string.Empty,
                    PackageSize = long.TryParse(stanza.GetValueOrDefault("Size"), out var size) ? size : null
                };
            }

            log?.Invoke(LocalizationService.T("已加载 Ubuntu {0}（{1}）索引，发现 {2} 个 ESI 版本。", target.Version, target.Codename, packages.Count));
            foreach (var (version, package) in packages)
            {
                if (!packagesByVersion.TryGetValue(version, out var list))
                {
                    packagesByVersion[version] = list = [];
                }

                list.Add(package);
            }
        }

        if (packagesByVersion.Count == 0)
        {
            throw new InvalidOperationException(LocalizationService.T("没有找到同时存在于 ESI 仓库、Ubuntu 官方版本目录和 WSL 在线列表中的 Ubuntu 环境。"));
        }

        return new VersionCatalog
        {
            Releases = packagesByVersion
                .Reverse()
                .Select(pair => new OpenFoamReleaseInfo { Version = pair.Key, Packages = pair.Value })
                .ToList(),
            Source = ProductInfo.EsiRepositoryUrl,
            FromNetwork = true
        };
    }

    /// <summary>
    /// Splits a Debian control file, such as a Packages index, into stanzas at blank lines. Each
    /// "Key: value" line becomes an entry; continuation lines, which start with a space, are
    /// skipped. "Package: a\nSize: 5\n\nPackage: b" gives two stanzas.
    /// </summary>
    internal static List<Dictionary<string, string>> ParseStanzas(string text)
    {
        var stanzas = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n').Select(value => value.TrimEnd('\r')).Append(string.Empty))
        {
            if (line.Trim().Length == 0)
            {
                if (current.Count > 0)
                {
                    stanzas.Add(current);
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                continue;
            }

            var colon = line.IndexOf(':');
            if (char.IsWhiteSpace(line[0]) || colon <= 0)
            {
                continue;
            }

            current[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        return stanzas;
    }
}
