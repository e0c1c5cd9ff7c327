/*
 * Wraps System.Diagnostics.Process for launching external programs. RunAsync captures standard
 * output and standard error as UTF-8 text, can feed standard input, and forwards each line to an
 * optional callback. It kills the process tree when cancelled. The other methods start processes
 * through the shell or in the background: elevated and waiting for the exit code, detached, or as
 * a URL handed to its default handler.
 */
using System.Diagnostics;
using System.Text;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

public static class ProcessRunner
{
    public static async Task<ProcessResult> RunAsync(
        string fileName,
        IEnumerable<string> arguments,
        string? workingDirectory = null,
        string? standardInput = null,
        Action<string>? onLine = null,
        CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = standardInput is not null,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory
        };
        if (standardInput is not null)
        {
            // No byte-order mark is written, so the child's first input line does not begin with
            // stray BOM bytes.
            startInfo.StandardInputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        // Asks wsl.exe to write its own messages as UTF-8, matching the decoders set above.
        startInfo.Environment["WSL_UTF8"] = "1";

        using var process = new Process { StartInfo = startInfo };
        try
        {
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            process.OutputDataReceived += (_, eventArgs) =>
            {
                // Null data marks the end of the stream and adds nothing.
                if (eventArgs.Data is null)
                {
                    return;
                }

                // The handlers run on thread-pool threads, so each builder is locked against
                // concurrent appends and the final read.
                lock (stdout)
                {
                    stdout.AppendLine(eventArgs.Data);
                }
                // The callback gets lines from both streams, outside the lock, on a background
                // thread.
                onLine?.Invoke(eventArgs.Data);
            };
            process.ErrorDataReceived += (_, eventArgs) =>
            {
                if (eventArgs.Data is null)
                {
                    return;
                }

                lock (stderr)
                {
                    stderr.AppendLine(eventArgs.Data);
                }
                onLine?.Invoke(eventArgs.Data);
            };

            if (!process.Start())
            {
                return new ProcessResult(-1, string.Empty, LocalizationService.T("无法启动进程：{0}", fileName));
            }

            // Reading starts before standard input is written, so a child that fills its output
            // pipe while input is still being sent cannot deadlock.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (standardInput is not null)
            {
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
                await process.StandardInput.FlushAsync();
                // Closing the stream sends end-of-file, which lets a child reading a script from
                // stdin, such as bash -s, finish.
                process.StandardInput.Close();
            }
            await process.WaitForExitAsync(cancellationToken);
            // The parameterless wait returns only after the asynchronous output handlers have
            // drained, so the builders are complete before they are read.
            process.WaitForExit();
            string standardOutput;
            string standardError;
            lock (stdout)
            {
                standardOutput = stdout.ToString().Trim();
            }

            lock (stderr)
            {
                standardError = stderr.ToString().Trim();
            }

            return new ProcessResult(
                process.ExitCode,
                standardOutput,
                standardError);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the whole process tree before it is rethrown; other exceptions
            // propagate untouched.
            TryKill(process);
            throw;
        }
    }

    /// <summary>
    /// Shell execution with the runas verb shows the elevation prompt. No output is captured, and
    /// cancelling only stops the wait without killing the process.
    /// </summary>
    public static async Task<int> RunElevatedAsync(
        string fileName,
        string arguments,
        CancellationToken cancellationToken = default)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Normal
        };

        using var process = Process.Start(startInfo)
                            ?? throw new InvalidOperationException(LocalizationService.T("无法启动提权进程：{0}", fileName));
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    /// <summary>
    /// Returns as soon as the process has started, without waiting for it.
    /// </summary>
    public static void StartDetached(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }

    public static void OpenUrl(string url)
    {
        var startInfo = new ProcessStartInfo(url) { UseShellExecute = true };
        Process.Start(startInfo);
    }

    /// <summary>
    /// Disposing the Process object only releases its handle; the child keeps running.
    /// </summary>
    public static void StartBackground(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo);
    }

    /// <summary>
    /// Start failures that surface as Win32Exception or InvalidOperationException return false; any
    /// other exception still propagates.
    /// </summary>
    public static bool TryStart(string fileName, string arguments)
    {
        try
        {
            StartDetached(fileName, arguments);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// The process may exit after the HasExited check; the catch absorbs that race.
    /// </summary>
    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // The process may have exited between the cancellation and kill request.
        }
    }
}
