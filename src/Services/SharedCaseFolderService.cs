/*
 * Links the Linux run directory of a chosen OpenFOAM install inside a WSL distro to a folder on a
 * Windows drive, and reports the state of that link. InspectAsync and ConfigureAsync each pipe a
 * bash script to wsl.exe through standard input and pass their values as positional arguments
 * after "--". Each script learns the run directory by sourcing the install's etc/bashrc and
 * reading FOAM_RUN. InspectAsync maps OF_SHARE_ key=value output lines to a SharedCaseFolderInfo.
 * ConfigureAsync creates the Windows folder, converts it with wslpath, makes FOAM_RUN a symlink to
 * it, seeds a cavity case and writes a README.
 */
using System.IO;
using System.Text;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

/// <summary>
/// 管理 Windows 可见、WSL 可直接读取的 OpenFOAM 共享算例目录。
///
/// 设计约束：
/// 1. Windows 侧不访问 \\wsl$，避免块文件系统、权限和兼容性问题；
/// 2. 目录必须位于普通 Windows 盘符上，并通过 wsl.exe 使用 /mnt/<盘符>/ 访问；
/// 3. OpenFOAM 每个安装版本会把 run 固定在自己的 etc/bashrc 中，因此
///    我们把该 run 目录链接到共享目录，而不是只创建一个随意的软链接。
/// </summary>
public sealed class SharedCaseFolderService
{
    /// <summary>
    /// Both async methods check that this file exists before starting any process.
    /// </summary>
    private static readonly string WslPath = Path.Combine(Environment.SystemDirectory, "wsl.exe");
    /// <summary>
    /// Shown to users instead of a concrete Linux path, because each OpenFOAM version fixes its own
    /// FOAM_RUN.
    /// </summary>
    public const string LinuxRunDisplayPath = "$FOAM_RUN";

    public string DefaultWindowsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OpenFOAM", "run");

    /// <summary>
    /// A missing wsl.exe, a failed or throwing script, or an absent install all yield a default
    /// SharedCaseFolderInfo; only cancellation escapes.
    /// </summary>
    public async Task<SharedCaseFolderInfo> InspectAsync(string targetDistro, string openFoamVersion, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(WslPath))
        {
            return new SharedCaseFolderInfo();
        }

        // With set +e nothing aborts early, and a missing install exits with no output, which
        // becomes default info. bashrc is sourced in a subshell with its output discarded, so its
        // variables and shell options stay out of this script. configured is 1 only when FOAM_RUN
        // is a symlink whose resolved target exists. The legacy link still reports a target, but
        // with configured=0.
        const string script = """
        set +e
        version="$1"
        install_root="/usr/lib/openfoam/openfoam${version}"
        [ -d "$install_root" ] || exit 0

        run_dir="$(
          set +eu
          . "$install_root/etc/bashrc" >/dev/null 2>&1
          printf '%s' "${FOAM_RUN:-}"
        )"
        legacy_link="$HOME/OpenFOAM/windows-cases"
        target=""
        configured=0

        if [ -n "$run_dir" ] && [ -L "$run_dir" ]; then
          target="$(readlink -f "$run_dir" 2>/dev/null)"
          if [ -n "$target" ] && [ -e "$target" ]; then
            configured=1
          fi
        elif [ -L "$legacy_link" ]; then
          target="$(readlink -f "$legacy_link" 2>/dev/null)"
        fi

        if [ -n "$target" ]; then
          echo "OF_SHARE_CONFIGURED=$configured"
          echo "OF_SHARE_LINUX=$run_dir"
          echo "OF_SHARE_WINDOWS=$(wslpath -w "$target" 2>/dev/null)"
          if [ -f "$target/cavity/system/controlDict" ]; then
            echo "OF_SHARE_SAMPLE=1"
          else
            echo "OF_SHARE_SAMPLE=0"
          fi
        fi
        """;

        try
        {
            // The script goes in on stdin with LF line endings, because CRLF would break bash; the
            // version becomes $1.
            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "--", "bash", "-s", "--", openFoamVersion],
                standardInput: script.ReplaceLineEndings("\n"),
                cancellationToken: cancellationToken);
            if (!result.Success)
            {
                return new SharedCaseFolderInfo();
            }

            // Each line is split at the first '=' only, so "OF_SHARE_WINDOWS=C:\a=b" keeps
            // "C:\a=b" whole. A repeated key makes ToDictionary throw, and the general catch then
            // returns default info.
            var values = result.StandardOutput
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.StartsWith("OF_SHARE_", StringComparison.Ordinal))
                .Select(line => line.Split('=', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1], StringComparer.Ordinal);

            // Missing keys give false or empty strings.
            return new SharedCaseFolderInfo
            {
                IsConfigured = values.GetValueOrDefault("OF_SHARE_CONFIGURED") == "1",
                LinuxPath = values.GetValueOrDefault("OF_SHARE_LINUX") ?? string.Empty,
                WindowsPath = values.GetValueOrDefault("OF_SHARE_WINDOWS") ?? string.Empty,
                SampleCaseExists = values.GetValueOrDefault("OF_SHARE_SAMPLE") == "1"
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers can tell a cancel apart from "not configured".
            throw;
        }
        catch
        {
            return new SharedCaseFolderInfo();
        }
    }

    /// <summary>
    /// Steps run in order: validate and create the Windows folder, convert it to a Linux path, link
    /// FOAM_RUN through the script, then write README.txt. A failure in any step before the README
    /// returns Failed.
    /// </summary>
    public async Task<OperationResult> ConfigureAsync(
        string targetDistro,
        string openFoamVersion,
        string windowsPath,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(WslPath))
        {
            return OperationResult.Failed(LocalizationService.T("未找到 wsl.exe，无法创建共享目录。"));
        }

        string fullPath;
        try
        {
            // Trims, resolves and drops any trailing separator, e.g. " D:\cases\ " becomes
            // "D:\cases".
            fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(windowsPath.Trim()));
            // For "D:\", the root "D:\" and the path both trim to "D:", so a drive root is
            // rejected.
            if (string.Equals(Path.GetPathRoot(fullPath)?.TrimEnd('\\'), fullPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult.Failed(LocalizationService.T("不能把共享目录直接设为磁盘根目录，请选择子目录。"));
            }

            Directory.CreateDirectory(fullPath);
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("无法创建 Windows 共享目录。"), ex.Message);
        }

        // Forward slashes let wslpath take the path as a single argument, e.g. "D:/cases", which
        // it turns into an absolute path under /mnt.
        var windowsWslPath = fullPath.Replace('\\', '/');
        var wslPathResult = await ProcessRunner.RunAsync(
            WslPath,
            ["-d", targetDistro, "--", "wslpath", "-a", windowsWslPath],
            cancellationToken: cancellationToken);
        // Only the last non-empty output line is used, and it must start with '/' to count as a
        // Linux path.
        var linuxPath = wslPathResult.StandardOutput
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault();
        if (!wslPathResult.Success || string.IsNullOrWhiteSpace(linuxPath) || !linuxPath.StartsWith('/'))
        {
            return OperationResult.Failed(LocalizationService.T("无法转换为 WSL 路径。"), wslPathResult.CombinedOutput);
        }

        // Exit codes: 5 for no install, 6 for an empty FOAM_RUN or "/", 3 when FOAM_RUN already
        // links elsewhere, 4 for a non-directory or non-empty directory. A link that already
        // points to the target passes, so reruns succeed. An empty directory is replaced by the
        // link. The tutorial copy prefers the icoFoam cavity and falls back to any directory named
        // cavity, and it never touches an existing cavity.
        const string script = """
        set -euo pipefail
        target="$1"
        version="$2"
        install_root="/usr/lib/openfoam/openfoam${version}"

        if [ ! -d "$install_root" ]; then
          echo "[OFLauncher] 未找到 OpenFOAM 安装目录：$install_root" >&2
          exit 5
        fi

        run_dir="$(
          set +eu
          . "$install_root/etc/bashrc" >/dev/null 2>&1
          printf '%s' "${FOAM_RUN:-}"
        )"
        if [ -z "$run_dir" ] || [ "$run_dir" = "/" ]; then
          echo "[OFLauncher] 无法读取有效的 FOAM_RUN。" >&2
          exit 6
        fi

        if [ -L "$run_dir" ]; then
          current="$(readlink -f "$run_dir" 2>/dev/null || true)"
          if [ "$current" != "$target" ]; then
            echo "[OFLauncher] $run_dir 已指向其他目录：$current" >&2
            exit 3
          fi
        elif [ -e "$run_dir" ]; then
          if [ ! -d "$run_dir" ]; then
            echo "[OFLauncher] $run_dir 已存在且不是目录，拒绝覆盖。" >&2
            exit 4
          fi
          if [ -n "$(find "$run_dir" -mindepth 1 -maxdepth 1 -print -quit 2>/dev/null)" ]; then
            echo "[OFLauncher] $run_dir 已存在且包含文件；为避免覆盖算例，未改为共享目录。" >&2
            exit 4
          fi
          rmdir "$run_dir"
          ln -s "$target" "$run_dir"
          echo "[OFLauncher] 已将空 run 目录改为共享链接：$run_dir"
        else
          mkdir -p "$(dirname "$run_dir")"
          ln -s "$target" "$run_dir"
          echo "[OFLauncher] 已创建 WSL 共享链接：$run_dir"
        fi

        if [ ! -e "$target/cavity" ]; then
          tutorial="$(find "$install_root/tutorials" -type d -path '*/incompressible/icoFoam/cavity/cavity' -print -quit 2>/dev/null || true)"
          if [ -z "$tutorial" ]; then
            tutorial="$(find "$install_root/tutorials" -type d -name cavity -print -quit 2>/dev/null || true)"
          fi

          if [ -n "$tutorial" ]; then
            mkdir -p "$target/cavity"
            cp -a "$tutorial/." "$target/cavity/"
            touch "$target/cavity/.oflauncher-final-validation"
            echo "[OFLauncher] 已复制教程算例到 $target/cavity"
          else
            echo "[OFLauncher] 未找到可复制教程，仅创建共享目录。"
          fi
        fi

        echo "[OFLauncher] Windows 共享目录：$target"
        echo "[OFLauncher] WSL 运行目录：$run_dir"
        echo "OF_LAUNCHER_SHARE_OK"
        """;

        try
        {
            // onLine forwards each output line to the optional log while the script runs.
            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "--", "bash", "-s", "--", linuxPath, openFoamVersion],
                standardInput: script.ReplaceLineEndings("\n"),
                onLine: log,
                cancellationToken: cancellationToken);
            // Success needs both a zero exit and the closing sentinel, which only appears after
            // every script step ran.
            if (!result.Success || !result.CombinedOutput.Contains("OF_LAUNCHER_SHARE_OK", StringComparison.Ordinal))
            {
                return OperationResult.Failed(LocalizationService.T("创建 WSL 共享目录失败。"), result.CombinedOutput);
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("创建 WSL 共享目录失败。"), ex.Message);
        }

        try
        {
            // README.txt is written only when absent, so an existing file is kept. It is UTF-8
            // without a BOM and uses CRLF line endings.
            var readmePath = Path.Combine(fullPath, "README.txt");
            if (!File.Exists(readmePath))
            {
                var text = LocalizationService.T("OFLauncher Windows / WSL OpenFOAM 共享算例目录") + "\r\n"
                           + LocalizationService.T("Windows 路径：{0}", fullPath) + "\r\n"
                           + LocalizationService.T("WSL 路径：{0}（实际为各版本的 FOAM_RUN）", LinuxRunDisplayPath) + "\r\n\r\n"
                           + LocalizationService.T("启动 OpenFOAM：wsl -d {0} -- openfoam{1}", targetDistro, openFoamVersion) + "\r\n"
                           + LocalizationService.T("进入示例：cd $FOAM_RUN/cavity") + "\r\n"
                           + LocalizationService.T("运行示例：icoFoam") + "\r\n\r\n"
                           + LocalizationService.T("说明：/mnt 共享目录适合交换算例和结果。大规模计算建议复制到 WSL ext4 家目录，以获得更好的文件系统性能。") + "\r\n";
                File.WriteAllText(readmePath, text, new UTF8Encoding(false));
            }
        }
        catch (Exception ex)
        {
            // A README failure is only logged; the link already exists, so the method still
            // returns Ok.
            log?.Invoke(LocalizationService.T("共享目录已可用，但 README.txt 写入失败：{0}", ex.Message));
        }

        return OperationResult.Ok(LocalizationService.T("Windows 共享算例目录已创建。"),
            LocalizationService.T("Windows：{0}\nWSL：{1}\n当前版本的 run 已指向 Windows 共享目录，并已创建或保留示例算例 cavity。\n\n大规模计算建议复制到 WSL ext4 目录。", fullPath, LinuxRunDisplayPath));
    }

    /// <summary>
    /// Does nothing for a blank path. Otherwise it creates the folder first so Explorer opens an
    /// existing directory, and quotes the path so spaces survive.
    /// </summary>
    public void OpenWindowsFolder(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        Directory.CreateDirectory(path);
        ProcessRunner.StartDetached("explorer.exe", $"\"{path}\"");
    }
}
