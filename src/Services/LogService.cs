/*
 * Appends timestamped lines to a per-run log file whose location is fixed at construction. The
 * first candidate folder, local app data and then temp, where the file can be created is used. If
 * both fail, the path stays empty, every Write returns false and LastError holds the reason.
 */
using System;
using System.IO;
using System.Linq;

namespace OFLauncher.App.Services;

public sealed class LogService
{
    private readonly string _logPath;
    private readonly object _gate = new();

    public LogService()
    {
        // The millisecond stamp gives each instance its own file name.
        var fileName = $"installation-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log";
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OFLauncher", "logs"),
            Path.Combine(Path.GetTempPath(), "OFLauncher", "logs")
        };
        string? lastError = null;
        foreach (var candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try
            {
                Directory.CreateDirectory(candidate);
                var path = Path.Combine(candidate, fileName);
                // Appending empty text creates the file, proving it is writable before the path is
                // kept; the encoding writes no byte-order mark.
                File.AppendAllText(path, string.Empty, new System.Text.UTF8Encoding(false));
                _logPath = path;
                return;
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
        }

        // Reached only when every candidate failed.
        _logPath = string.Empty;
        LastError = lastError ?? "No writable log directory is available.";
    }

    public string LogPath => _logPath;
    public string LogDirectory => string.IsNullOrWhiteSpace(_logPath) ? string.Empty : Path.GetDirectoryName(_logPath) ?? string.Empty;
    public string? LastError { get; private set; }

    public bool Write(string message)
    {
        if (string.IsNullOrWhiteSpace(_logPath))
        {
            return false;
        }

        var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        try
        {
            // Serializes appends from concurrent callers; LastError is set outside the lock.
            lock (_gate)
            {
                File.AppendAllText(_logPath, line, new System.Text.UTF8Encoding(false));
            }

            LastError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }
}
