using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

/// <summary>
/// Reads and writes the WSL2 limits in the [wsl2] section of %USERPROFILE%\.wslconfig. Only
/// processors, memory and swap are touched; every other line and section is kept. For example,
/// settings (4, 8, 2) write "processors=4", "memory=8GB" and "swap=2GB".
/// </summary>
public sealed class WslConfigService
{
    private static readonly string WslPath = Path.Combine(Environment.SystemDirectory, "wsl.exe");
    private static readonly string[] ResourceKeys = ["processors", "memory", "swap"];
    private readonly string _configPath;

    public WslConfigService(string? configPath = null)
    {
        _configPath = configPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wslconfig");
    }

    /// <summary>
    /// Memory and swap may be written as "8GB" or "8192MB", both giving 8. An absent, unreadable
    /// or unparsable value is null.
    /// </summary>
    public WslResourceSettings Read()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(_configPath))
            {
                var lines = File.ReadAllLines(_configPath);
                var (start, end) = FindSection(lines);
                // With no section, start is -1 and end is the line count, so nothing is read.
                for (var index = start + 1; start >= 0 && index < end; index++)
                {
                    var parts = lines[index].Split('=', 2, StringSplitOptions.TrimEntries);
                    if (parts.Length == 2)
                    {
                        values[parts[0]] = parts[1];
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }

        return new WslResourceSettings(
            int.TryParse(values.GetValueOrDefault("processors"), NumberStyles.None, CultureInfo.InvariantCulture, out var processors) ? processors : null,
            ParseGigabytes(values.GetValueOrDefault("memory")),
            ParseGigabytes(values.GetValueOrDefault("swap")));
    }

    /// <summary>
    /// Validates the settings, copies an existing file to a timestamped backup beside it, rewrites
    /// the three keys (a null value removes its key, and a missing [wsl2] section is added), and
    /// runs `wsl.exe --shutdown` so the next start applies them. BackupPath is null when there was
    /// no file.
    /// </summary>
    public async Task<(string? BackupPath, ProcessResult Shutdown)> ApplyResourcesAsync(
        WslResourceSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (settings.Processors is { } processors && (processors < 1 || processors > Environment.ProcessorCount))
        {
            throw new ArgumentException(LocalizationService.T("CPU 数量必须在 1 到 {0} 之间。", Environment.ProcessorCount));
        }

        if (settings.MemoryGb is < 1)
        {
            throw new ArgumentException(LocalizationService.T("WSL2 内存必须至少为 1 GB。"));
        }

        if (settings.SwapGb is < 0)
        {
            throw new ArgumentException(LocalizationService.T("WSL2 Swap 不能为负数。"));
        }

        string? backupPath = null;
        var lines = new List<string>();
        if (File.Exists(_configPath))
        {
            // Milliseconds keep a second apply within the same second from replacing the first
            // backup.
            backupPath = $"{_configPath}.{DateTime.Now:yyyyMMdd-HHmmss-fff}.bak";
            File.Copy(_configPath, backupPath, overwrite: true);
            lines.AddRange(File.ReadAllLines(_configPath));
        }

        var (start, end) = FindSection(lines);
        if (start < 0)
        {
            lines.Add("[wsl2]");
            start = lines.Count - 1;
            end = lines.Count;
        }

        for (var index = end - 1; index > start; index--)
        {
            if (ResourceKeys.Contains(lines[index].Split('=', 2)[0].Trim(), StringComparer.OrdinalIgnoreCase))
            {
                lines.RemoveAt(index);
            }
        }

        var newLines = new[]
        {
            settings.Processors is { } count ? $"processors={count}" : null,
            settings.MemoryGb is { } memory ? $"memory={memory}GB" : null,
            settings.SwapGb is { } swap ? $"swap={swap}GB" : null
        };
        lines.InsertRange(start + 1, newLines.OfType<string>());
        File.WriteAllText(_configPath, string.Join(Environment.NewLine, lines) + Environment.NewLine, new UTF8Encoding(false));

        var shutdown = await ProcessRunner.RunAsync(WslPath, ["--shutdown"], cancellationToken: cancellationToken);
        return (backupPath, shutdown);
    }

    /// <summary>
    /// The index of the [wsl2] header (or -1) and of the next section header or the end.
    /// </summary>
    private static (int Start, int End) FindSection(IReadOnlyList<string> lines)
    {
        var start = -1;
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index].Trim();
            if (!line.StartsWith('['))
            {
                continue;
            }

            if (start >= 0)
            {
                return (start, index);
            }

            if (line.Equals("[wsl2]", StringComparison.OrdinalIgnoreCase))
            {
                start = index;
            }
        }

        return (start, lines.Count);
    }

    private static int? ParseGigabytes(string? value)
    {
        var match = Regex.Match(value ?? string.Empty, "^([0-9]+)\\s*(GB|MB)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return null;
        }

        var amount = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        return match.Groups[2].Value.Equals("GB", StringComparison.OrdinalIgnoreCase) ? amount : amount / 1024;
    }
}
