/*
 * Sets up WSL2, an Ubuntu distribution, OpenFOAM and ParaView from Windows. The install and verify
 * methods return an OperationResult instead of throwing for expected failures. Windows-side steps
 * go through RunPrivilegedAsync or RunPrivilegedForExitCodeAsync, which run the tool directly when
 * the process is already an administrator and otherwise through an elevated launch; Win32 error
 * 1223, whether thrown or returned as an exit code, is reported as a declined elevation.
 * Linux-side steps pipe a bash script into wsl.exe on standard input and count as successful only
 * when the exit code is good and a fixed marker line appears in the output. VerifyOpenFoamAsync
 * exits early unless an OpenFOAM install directory for the version already exists in the
 * distribution.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

public sealed class InstallerService
{
    /// <summary>
    /// Tool paths are built from the system directory rather than left to a PATH lookup, so the
    /// System32 copies are the ones launched.
    /// </summary>
    private static readonly string WslPath = Path.Combine(Environment.SystemDirectory, "wsl.exe");
    private static readonly string DismPath = Path.Combine(Environment.SystemDirectory, "dism.exe");
    private static readonly string PowerShellPath = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>
    /// When wsl.exe exists and `wsl --status` exits successfully, WSL is treated as installed and
    /// only the default version is set to 2. A missing executable or a failing status falls through
    /// to the full feature-and-runtime install, which is the only path that receives onLine.
    /// </summary>
    public async Task<OperationResult> EnableWslAsync(Action<string>? onLine = null, CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(WslPath))
            {
                // This runs unelevated and only decides which branch to take; its output is
                // discarded.
                var status = await ProcessRunner.RunAsync(WslPath, ["--status"], cancellationToken: cancellationToken);
                if (status.Success)
                {
                    var versionResult = await RunPrivilegedAsync(WslPath, "--set-default-version 2", LocalizationService.T("设置 WSL2 为默认版本"), cancellationToken);
                    return versionResult.Success
                        ? OperationResult.Ok(LocalizationService.T("WSL 已可用，并已确认 WSL2 为默认版本。"))
                        : versionResult;
                }
            }

            return await EnableWslFeaturesAndRuntimeAsync(onLine, cancellationToken);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("启用 WSL2 失败。"), ex.Message);
        }
    }

    /// <summary>
    /// Enables the two Windows features with DISM, then returns early with requiresReboot if either
    /// reports a pending restart, because the runtime is not installed until Windows restarts.
    /// Otherwise it tries a mirrored WSL runtime MSI, checks its Authenticode signature and
    /// installs it with msiexec. Each failure on that route (no mirror, failed download, failed
    /// signature, failed MSI) is logged through onLine and falls through to `wsl --install
    /// --no-distribution`.
    /// </summary>
    private static async Task<OperationResult> EnableWslFeaturesAndRuntimeAsync(Action<string>? onLine, CancellationToken cancellationToken)
    {
        onLine?.Invoke(LocalizationService.T("正在启用 WSL2 所需的 Windows 功能…"));

        var subsystemCode = await RunPrivilegedForExitCodeAsync(
            DismPath,
            ["/online", "/enable-feature", "/featurename:Microsoft-Windows-Subsystem-Linux", "/all", "/norestart"],
            cancellationToken);
        // 1223 is tested before the success check so a declined prompt reads as cancelled rather
        // than as a DISM failure with an exit code.
        if (subsystemCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }

        if (!IsSuccessOrRebootCode(subsystemCode))
        {
            return OperationResult.Failed(LocalizationService.T("启用 Linux 子系统失败。"), LocalizationService.T("退出代码：{0}", subsystemCode));
        }

        var virtualMachinePlatformCode = await RunPrivilegedForExitCodeAsync(
            DismPath,
            ["/online", "/enable-feature", "/featurename:VirtualMachinePlatform", "/all", "/norestart"],
            cancellationToken);
        if (virtualMachinePlatformCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }

        if (!IsSuccessOrRebootCode(virtualMachinePlatformCode))
        {
            return OperationResult.Failed(LocalizationService.T("启用虚拟机平台失败。"), LocalizationService.T("退出代码：{0}", virtualMachinePlatformCode));
        }

        // The reboot test comes only after both features were attempted, so a restart pending from
        // the first feature still lets the second be enabled in the same run.
        if (IsRebootCode(subsystemCode) || IsRebootCode(virtualMachinePlatformCode))
        {
            onLine?.Invoke(LocalizationService.T("Windows 功能已启用，但必须重启电脑后才能继续安装 WSL2。"));
            return OperationResult.Ok(
                LocalizationService.T("WSL2 所需 Windows 功能已启用，但操作尚未完成。"),
                LocalizationService.T("请重启 Windows 后重新打开 OFLauncher，再继续安装 WSL2。"),
                requiresReboot: true);
        }

        onLine?.Invoke(LocalizationService.T("正在检测国内 WSL 镜像可用性…"));
        var mirrors = new MirrorService();
        var source = await mirrors.ResolveWslRuntimeSourceAsync(onLine, cancellationToken);
        if (source is not null)
        {
            // Captured by the progress callback so throttling carries across calls.
            int lastPercent = -1;
            var download = await mirrors.DownloadWslRuntimeAsync(
                source,
                onLine,
                (downloaded, total) =>
                {
                    // Example: lastPercent starts at -1, so the first line appears once percent
                    // reaches 9; lastPercent becomes 9 and the next line waits for 19, and so on.
                    // Reaching 100 prints once even when less than ten above the last line. When
                    // total is null or 0, percent stays -1, which never clears the threshold, so
                    // no progress is printed.
                    int percent = total is > 0
                        ? (int)Math.Min(100, downloaded * 100 / total.Value)
                        : -1;
                    if (percent >= lastPercent + 10 || (percent == 100 && lastPercent != 100))
                    {
                        lastPercent = percent;
                        onLine?.Invoke(LocalizationService.T("WSL 运行时下载进度：{0}%（{1:0.0} MB / {2:0.0} MB）", percent, downloaded / 1024d / 1024d, total is > 0 ? total.Value / 1024d / 1024d : 0));
                    }
                },
                cancellationToken);

            // On success Detail holds the path of the downloaded installer, used for both the
            // signature check and msiexec; a success with an empty Detail takes the
            // download-failed branch.
            if (download.Success && !string.IsNullOrWhiteSpace(download.Detail))
            {
                var verification = await VerifyAuthenticodeAsync(download.Detail, cancellationToken);
                if (!verification.Success)
                {
                    onLine?.Invoke(LocalizationService.T("WSL 安装包 Authenticode 校验失败，回退 Windows 官方安装命令：{0}", verification.Detail));
                }
                else
                {
                    onLine?.Invoke(LocalizationService.T("WSL 安装包 Authenticode 校验通过。"));
                    onLine?.Invoke(LocalizationService.T("正在安装 WSL 运行时…"));
                    var installCode = await RunPrivilegedForExitCodeAsync(
                        "msiexec.exe",
                        ["/i", download.Detail, "/quiet", "/norestart"],
                        cancellationToken);
                    // msiexec uses the same 0/1641/3010 convention as DISM, so a reboot code
                    // returns here with requiresReboot instead of setting the default version.
                    if (IsSuccessOrRebootCode(installCode))
                    {
                        if (IsRebootCode(installCode))
                        {
                            onLine?.Invoke(LocalizationService.T("WSL 运行时已安装，但必须重启电脑后才能继续。"));
                            return OperationResult.Ok(
                                LocalizationService.T("WSL 运行时安装完成，但操作尚未全部完成。"),
                                LocalizationService.T("请重启 Windows 后重新打开 OFLauncher，再继续设置 WSL2。"),
                                requiresReboot: true);
                        }
                        var versionResult = await RunPrivilegedAsync(WslPath, "--set-default-version 2", LocalizationService.T("设置 WSL2 为默认版本"), cancellationToken);
                        return versionResult.Success
                            ? OperationResult.Ok(LocalizationService.T("WSL 运行时已安装，并已设置 WSL2 为默认版本。"))
                            : versionResult;
                    }
                    // Leaves the signature-passed branch and continues to the wsl --install
                    // fallback below.
                    onLine?.Invoke(LocalizationService.T("WSL MSI 安装失败（退出代码 {0}），回退 Windows 官方安装命令。", installCode));
                }
            }
            else
            {
                onLine?.Invoke(LocalizationService.T("WSL 运行时下载失败，回退 Windows 官方安装命令：{0}", download.Message));
            }
        }
        else
        {
            onLine?.Invoke(LocalizationService.T("WSL 镜像不可用，回退 Windows 官方安装命令。"));
        }

        // Reached from every failed mirror route. The string overload is used, so when unelevated
        // the argument text goes unchanged to the elevated launch.
        var result = await RunPrivilegedAsync(WslPath, "--install --no-distribution", LocalizationService.T("安装 WSL2"), cancellationToken);
        if (result.Success)
        {
            return OperationResult.Ok(LocalizationService.T("WSL2 安装命令已完成。部分 Windows 版本需要重启后继续。"));
        }

        return result;
    }

    /// <summary>
    /// Runs Get-AuthenticodeSignature in Windows PowerShell and succeeds only on exit code 0; on
    /// failure the combined output becomes the detail shown to the caller. A missing powershell.exe
    /// counts as a failed check, which sends the caller to the fallback install.
    /// </summary>
    private static async Task<OperationResult> VerifyAuthenticodeAsync(string filePath, CancellationToken cancellationToken)
    {
        if (!File.Exists(PowerShellPath))
        {
            return OperationResult.Failed(LocalizationService.T("未找到 Windows PowerShell，无法校验 WSL 安装包签名。"));
        }

        // The path sits inside a single-quoted PowerShell literal, where a quote is written by
        // doubling it; for example O'Neil\x.msi becomes O''Neil\x.msi.
        var escapedPath = filePath.Replace("'", "''", StringComparison.Ordinal);
        // PSModulePath is narrowed to the System32 module folder so that Import-Module loads the
        // built-in security module. Any status other than Valid, or a signer other than Microsoft
        // Corporation, exits 1. The printed status and signer then end up in the failure detail.
        var command = $"$env:PSModulePath = Join-Path $env:SystemRoot 'System32\\WindowsPowerShell\\v1.0\\Modules'; Import-Module Microsoft.PowerShell.Security -ErrorAction Stop; $signature = Get-AuthenticodeSignature -LiteralPath '{escapedPath}'; Write-Output $signature.Status $signature.SignerCertificate.Subject; if ($signature.Status -ne 'Valid' -or $signature.SignerCertificate.Subject -notmatch '(^|, )O=Microsoft Corporation(,|$)') {{ exit 1 }}";
        var result = await ProcessRunner.RunAsync(
            PowerShellPath,
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", command],
            cancellationToken: cancellationToken);
        return result.Success
            ? OperationResult.Ok(LocalizationService.T("WSL 安装包 Authenticode 校验通过。"))
            : OperationResult.Failed(LocalizationService.T("WSL 安装包 Authenticode 校验失败。"), result.CombinedOutput);
    }

    /// <summary>
    /// Returns the raw exit code, unlike RunPrivilegedAsync, because DISM and msiexec use 1641 and
    /// 3010 for success with a restart pending, and callers must tell those apart from real
    /// failures.
    /// </summary>
    private static async Task<int> RunPrivilegedForExitCodeAsync(string fileName, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        if (IsAdministrator())
        {
            var direct = await ProcessRunner.RunAsync(fileName, arguments, cancellationToken: cancellationToken);
            return direct.ExitCode;
        }

        return await ProcessRunner.RunElevatedAsync(fileName, BuildCommandLine(arguments), cancellationToken: cancellationToken);
    }

    private static bool IsSuccessOrRebootCode(int exitCode)
    {
        // 0: success; 1641/3010: success pending reboot.
        return exitCode is 0 or 1641 or 3010;
    }

    private static bool IsRebootCode(int exitCode)
    {
        // 1641: success, restart initiated; 3010: success, restart required.
        return exitCode is 1641 or 3010;
    }

    /// <summary>
    /// Rejects an empty location and a bare drive root, creates the folder, then runs `wsl
    /// --install -d &lt;name&gt; --location &lt;dir&gt; --no-launch`, elevated when needed.
    /// --no-launch leaves the first start, where the Linux user is created, to OpenUbuntuSetup.
    /// </summary>
    public async Task<OperationResult> InstallUbuntuAsync(string wslDistroName, string ubuntuVersion, string installLocation, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installLocation))
            {
                return OperationResult.Failed(LocalizationService.T("请选择 WSL 发行版数据目录，不能使用默认安装位置。"));
            }

            // Example: " D:\WSL\Ubuntu\ " is trimmed, made absolute and loses its trailing
            // separator, giving D:\WSL\Ubuntu. For "D:\" the root keeps its separator, but after
            // TrimEnd both sides read D:, so the comparison matches and the path is refused.
            var normalizedLocation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation.Trim()));
            if (string.Equals(Path.GetPathRoot(normalizedLocation)?.TrimEnd('\\'), normalizedLocation.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult.Failed(LocalizationService.T("不能把 WSL 直接安装到磁盘根目录，请选择子目录。"));
            }
            // CreateDirectory does nothing when the folder exists, and it runs in this process
            // before elevation, with the current user's rights.
            Directory.CreateDirectory(normalizedLocation);

            // The list overload is used so that, when unelevated, each argument is quoted by
            // BuildCommandLine and a location with spaces stays one argument.
            var arguments = new List<string> { "--install", "-d", wslDistroName, "--location", normalizedLocation, "--no-launch" };
            var result = await RunPrivilegedAsync(WslPath, arguments, LocalizationService.T("安装 Ubuntu {0}", ubuntuVersion), cancellationToken);
            if (!result.Success)
            {
                return result;
            }

            return OperationResult.Ok(LocalizationService.T("Ubuntu {0} 已安装。请点击“打开 Ubuntu 首次设置”创建 Linux 用户。", ubuntuVersion), LocalizationService.T("安装位置：{0}", normalizedLocation));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("安装 Ubuntu 失败。"), ex.Message);
        }
    }

    /// <summary>
    /// Same checks and flow as InstallUbuntuAsync, but installs from a local image with
    /// --from-file, names the distribution with --name and forces WSL version 2. The image is
    /// checked for existence before the location, so a missing image is reported first.
    /// </summary>
    public async Task<OperationResult> InstallUbuntuFromImageAsync(string wslDistroName, string ubuntuVersion, string installLocation, string imagePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installLocation))
            {
                return OperationResult.Failed(LocalizationService.T("请选择 WSL 发行版数据目录，不能使用默认安装位置。"));
            }

            if (!File.Exists(imagePath))
            {
                return OperationResult.Failed(LocalizationService.T("Ubuntu WSL 镜像文件不存在。"), imagePath);
            }

            var normalizedLocation = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installLocation.Trim()));
            if (string.Equals(Path.GetPathRoot(normalizedLocation)?.TrimEnd('\\'), normalizedLocation.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return OperationResult.Failed(LocalizationService.T("不能把 WSL 直接安装到磁盘根目录，请选择子目录。"));
            }

            Directory.CreateDirectory(normalizedLocation);
            var arguments = new List<string>
            {
                "--install",
                "--from-file", Path.GetFullPath(imagePath),
                "--location", normalizedLocation,
                "--name", wslDistroName,
                "--version", "2",
                "--no-launch"
            };
            var result = await RunPrivilegedAsync(WslPath, arguments, LocalizationService.T("安装 Ubuntu {0}", ubuntuVersion), cancellationToken);
            if (!result.Success)
            {
                return result;
            }

            return OperationResult.Ok(
                LocalizationService.T("Ubuntu {0} 已从本地校验镜像安装。请点击“打开 Ubuntu 首次设置”创建 Linux 用户。", ubuntuVersion),
                LocalizationService.T("安装位置：{0}", normalizedLocation));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("从本地镜像安装 Ubuntu 失败。"), ex.Message);
        }
    }

    /// <summary>
    /// Builds a bash script that installs the package openfoam&lt;version&gt;-default from the
    /// given repository and runs it as root inside the target distribution, fed on standard input.
    /// Success needs both a good exit code and the OF_LAUNCHER_INSTALL_OK line, which the script
    /// prints only as its last step under set -e.
    /// </summary>
    public async Task<OperationResult> InstallEsiOpenFoamAsync(string targetDistro, string openFoamVersion, string? repositoryUrl = null, Action<string>? onLine = null, CancellationToken cancellationToken = default)
    {
        var packageName = $"openfoam{openFoamVersion}-default";
        // A blank repositoryUrl uses the product default; a given one loses trailing slashes
        // before it goes into the apt line.
        var repository = string.IsNullOrWhiteSpace(repositoryUrl)
            ? ProductInfo.EsiRepositoryUrl
            : repositoryUrl.TrimEnd('/');
        // Both values are spliced into the script verbatim, so only the listed characters pass; a
        // null version becomes empty, which fails because the pattern needs at least one
        // character. Example: "2412" passes, while "2412; rm" fails on the semicolon and space.
        if (!Regex.IsMatch(openFoamVersion ?? string.Empty, "^[0-9A-Za-z._+-]+$")
            || !Regex.IsMatch(repository, "^https?://[A-Za-z0-9._~:/@%+-]+$"))
        {
            return OperationResult.Failed(LocalizationService.T("ESI OpenFOAM 安装失败。"), LocalizationService.T("OpenFOAM 版本或仓库地址包含不允许的字符。"));
        }

        // With $$ the C# placeholders are written {{...}}, so single braces and ${...} stay
        // literal bash. apt_of points apt at a temporary source list only; any failed update or
        // install through it clears use_tuna, and from then on each step reruns against the
        // distribution's default sources. The signing key and the repository line are written to
        // the system keyrings and sources.list.d so later apt runs keep seeing the repository, and
        // the same line is appended to the temporary list.
        var script = $$"""
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

. /etc/os-release
CODENAME="${UBUNTU_CODENAME:-$VERSION_CODENAME}"
if [ -z "$CODENAME" ]; then
  echo "[OFLauncher] 无法确认 Ubuntu 版本代号，安装中止。" >&2
  exit 1
fi
ARCH="$(dpkg --print-architecture)"
OF_APT_SOURCE="/tmp/of-launcher-ubuntu.list"
trap 'rm -f "$OF_APT_SOURCE"' EXIT

cat > "$OF_APT_SOURCE" <<EOF
deb https://mirrors.tuna.tsinghua.edu.cn/ubuntu/ ${CODENAME} main restricted universe multiverse
deb https://mirrors.tuna.tsinghua.edu.cn/ubuntu/ ${CODENAME}-updates main restricted universe multiverse
deb https://mirrors.tuna.tsinghua.edu.cn/ubuntu/ ${CODENAME}-security main restricted universe multiverse
EOF

apt_of() {
  apt-get \
    -o Dir::Etc::sourcelist="$OF_APT_SOURCE" \
    -o Dir::Etc::sourceparts="-" \
    -o APT::Get::List-Cleanup="0" \
    "$@"
}

use_tuna=1
echo "[OFLauncher] 更新 Ubuntu 软件索引（清华镜像）..."
if ! apt_of update; then
  echo "[OFLauncher] 清华 Ubuntu 镜像不可用，回退发行版默认源..." >&2
  use_tuna=0
fi

echo "[OFLauncher] 安装仓库依赖..."
if [ "$use_tuna" = "1" ]; then
  if ! apt_of install -y --no-install-recommends ca-certificates curl gnupg; then
    echo "[OFLauncher] 清华 Ubuntu 镜像安装依赖失败，回退发行版默认源..." >&2
    use_tuna=0
  fi
fi
if [ "$use_tuna" = "0" ]; then
  apt-get update
  apt-get install -y --no-install-recommends ca-certificates curl gnupg
fi

echo "[OFLauncher] 添加 ESI OpenFOAM 官方签名密钥..."
install -d -m 0755 /usr/share/keyrings
curl -fsSL --retry 3 https://dl.openfoam.com/pubkey.gpg -o /tmp/openfoam-pubkey.gpg
gpg --dearmor --yes -o /usr/share/keyrings/of-launcher-openfoam.gpg /tmp/openfoam-pubkey.gpg

echo "[OFLauncher] 添加 apt 仓库：${CODENAME}/${ARCH}"
ESI_SOURCE="deb [signed-by=/usr/share/keyrings/of-launcher-openfoam.gpg arch=${ARCH}] {{repository}} ${CODENAME} main"
echo "$ESI_SOURCE" > /etc/apt/sources.list.d/of-launcher-openfoam.list
echo "$ESI_SOURCE" >> "$OF_APT_SOURCE"

if [ "$use_tuna" = "1" ]; then
  echo "[OFLauncher] 刷新 Ubuntu 与 ESI 软件索引（清华镜像）..."
  if ! apt_of update; then
    echo "[OFLauncher] 清华 Ubuntu 镜像刷新失败，回退发行版默认源..." >&2
    use_tuna=0
  fi
fi
if [ "$use_tuna" = "0" ]; then
  echo "[OFLauncher] 刷新 Ubuntu 与 ESI 软件索引（默认源）..."
  apt-get update
fi

echo "[OFLauncher] 安装 ESI OpenFOAM v{{openFoamVersion}}（default 组件）..."
if [ "$use_tuna" = "1" ]; then
  if ! apt_of install -y {{packageName}}; then
    echo "[OFLauncher] 清华镜像安装未完成，回退发行版默认源继续..." >&2
    use_tuna=0
  fi
fi
if [ "$use_tuna" = "0" ]; then
  apt-get update
  apt-get install -y {{packageName}}
fi

echo "[OFLauncher] ESI OpenFOAM v{{openFoamVersion}} 安装完成。"
echo "OF_LAUNCHER_INSTALL_OK"
""";

        try
        {
            // -u root lets the script run apt without sudo; ReplaceLineEndings("\n") removes
            // Windows CR characters that bash would read as part of each command.
            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "-u", "root", "--", "bash", "-s"],
                standardInput: script.ReplaceLineEndings("\n"),
                onLine: onLine,
                cancellationToken: cancellationToken);

            if (result.Success && result.CombinedOutput.Contains("OF_LAUNCHER_INSTALL_OK", StringComparison.Ordinal))
            {
                return OperationResult.Ok(LocalizationService.T("ESI OpenFOAM v{0} 安装完成。", openFoamVersion));
            }

            return OperationResult.Failed(LocalizationService.T("ESI OpenFOAM 安装失败。"), result.CombinedOutput);
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("ESI OpenFOAM 安装失败。"), ex.Message);
        }
    }

    /// <summary>
    /// Runs as the distribution's default user, sources the OpenFOAM bashrc, copies the cavity
    /// tutorial into $FOAM_RUN/cavity and runs blockMesh there. The version reaches the script as
    /// $1 through `bash -s -- &lt;version&gt;` rather than being spliced into the text. Exit codes
    /// mark where it stopped: 5 no install directory, 6 unusable FOAM_RUN, 7 no tutorial, 4 a
    /// foreign cavity folder.
    /// </summary>
    public async Task<OperationResult> VerifyOpenFoamAsync(string targetDistro, string openFoamVersion, Action<string>? onLine = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // set +eu around sourcing the bashrc keeps an unset variable or nonzero status inside
            // it from aborting the script. The icoFoam cavity path is searched first, then any
            // cavity blockMeshDict. An existing cavity folder is reused only when it holds the
            // marker file written on first copy, or when ~/OpenFOAM/windows-cases is a symlink
            // resolving to the same place as FOAM_RUN; a reused folder is not recopied, so
            // blockMesh runs on its current contents.
            var script = """
set -euo pipefail
version="$1"
install_root="/usr/lib/openfoam/openfoam${version}"

if [ ! -d "$install_root" ]; then
  echo "[OFLauncher] 未找到 OpenFOAM 安装目录：$install_root" >&2
  exit 5
fi

set +eu
. "$install_root/etc/bashrc"
set -eu
run_dir="${FOAM_RUN:-}"
if [ -z "$run_dir" ] || [ "$run_dir" = "/" ]; then
  echo "[OFLauncher] 无法读取有效的 FOAM_RUN。" >&2
  exit 6
fi

tutorial="$(find "$install_root/tutorials" -type f -path '*/incompressible/icoFoam/cavity/cavity/system/blockMeshDict' -print -quit 2>/dev/null || true)"
if [ -z "$tutorial" ]; then
  tutorial="$(find "$install_root/tutorials" -type f -path '*/cavity/system/blockMeshDict' -print -quit 2>/dev/null || true)"
fi
if [ -z "$tutorial" ]; then
  echo "[OFLauncher] 未找到 cavity 的 blockMeshDict。" >&2
  exit 7
fi
tutorial_dir="${tutorial%/system/blockMeshDict}"

mkdir -p "$run_dir"
case_dir="$run_dir/cavity"
marker="$case_dir/.oflauncher-final-validation"
if [ -d "$case_dir" ]; then
  managed=0
  if [ -f "$marker" ]; then
    managed=1
  elif [ -L "$HOME/OpenFOAM/windows-cases" ]; then
    legacy_target="$(readlink -f "$HOME/OpenFOAM/windows-cases" 2>/dev/null || true)"
    run_target="$(readlink -f "$run_dir" 2>/dev/null || true)"
    if [ -n "$legacy_target" ] && [ "$legacy_target" = "$run_target" ]; then
      managed=1
    fi
  fi
  if [ "$managed" != "1" ]; then
    echo "[OFLauncher] $case_dir 已存在且不是 OFLauncher 验证算例，拒绝覆盖。" >&2
    exit 4
  fi
else
  mkdir -p "$case_dir"
  cp -a "$tutorial_dir/." "$case_dir/"
  touch "$marker"
  echo "[OFLauncher] 已复制 cavity 到 $case_dir"
fi

cd "$case_dir"
echo "[OFLauncher] 已在 OpenFOAM v${version} 环境中启动 blockMesh..."
blockMesh
echo "OF_LAUNCHER_RUN_DIR=$run_dir"
echo "OF_LAUNCHER_CASE_DIR=$case_dir"
echo "OF_LAUNCHER_BLOCKMESH_OK"
""";

            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "--", "bash", "-s", "--", openFoamVersion],
                standardInput: script.ReplaceLineEndings("\n"),
                onLine: onLine,
                cancellationToken: cancellationToken);

            if (!result.Success || !result.CombinedOutput.Contains("OF_LAUNCHER_BLOCKMESH_OK", StringComparison.Ordinal))
            {
                return OperationResult.Failed(LocalizationService.T("OpenFOAM 最终验证失败。"), result.CombinedOutput);
            }

            // Takes the last OF_LAUNCHER_CASE_DIR= line from standard output; for example
            // "OF_LAUNCHER_CASE_DIR=/home/user/run/cavity" yields /home/user/run/cavity. Without
            // such a line the literal text $FOAM_RUN/cavity is shown.
            var caseDir = result.StandardOutput.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.StartsWith("OF_LAUNCHER_CASE_DIR=", StringComparison.Ordinal))
                .Select(line => line["OF_LAUNCHER_CASE_DIR=".Length..])
                .LastOrDefault() ?? "$FOAM_RUN/cavity";
            return OperationResult.Ok(
                LocalizationService.T("OpenFOAM 最终验证通过。"),
                LocalizationService.T("已在默认算例目录复制 cavity 并成功运行 blockMesh。\n验证算例：{0}", caseDir));
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("OpenFOAM 最终验证失败。"), ex.Message);
        }
    }

    /// <summary>
    /// Installs the distribution's paraview package as root and succeeds only with the
    /// OF_LAUNCHER_PARAVIEW_INSTALL_OK marker, printed after paraview is found on PATH. This raw
    /// string is not interpolated, so $$ in the temporary list name is the bash process id.
    /// </summary>
    public async Task<OperationResult> InstallParaViewAsync(string targetDistro, Action<string>? onLine = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without curl the default sources are used directly. Otherwise each of the four
            // labelled mirrors is timed by fetching its Release file, with an empty or non-numeric
            // speed counted as 0. The first label is always taken and later ones replace it only
            // when strictly faster, so when every test fails official is chosen. The chosen mirror
            // is tried first and the rest follow in a fixed order, each written into the temporary
            // list read by apt_of; if all fail, the default sources are used.
            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "-u", "root", "--", "bash", "-s"],
                standardInput: """
set -u
. /etc/os-release
CODENAME="${VERSION_CODENAME:-}"
if [ -z "$CODENAME" ]; then
  echo "[OFLauncher] 无法读取 Ubuntu 代号。" >&2
  exit 10
fi

APT_SOURCE="/tmp/of-launcher-paraview-$$.list"
trap 'rm -f "$APT_SOURCE"' EXIT
export DEBIAN_FRONTEND=noninteractive

apt_of() {
  apt-get \
    -o Dir::Etc::sourcelist="$APT_SOURCE" \
    -o Dir::Etc::sourceparts="-" \
    -o APT::Get::List-Cleanup="0" \
    "$@"
}

write_source() {
  cat > "$APT_SOURCE" <<EOF
deb $1 $CODENAME main restricted universe multiverse
deb $1 $CODENAME-updates main restricted universe multiverse
deb $1 $CODENAME-security main restricted universe multiverse
EOF
}

url_for_label() {
  case "$1" in
    official) echo "https://archive.ubuntu.com/ubuntu/" ;;
    aliyun) echo "https://mirrors.aliyun.com/ubuntu/" ;;
    tsinghua) echo "https://mirrors.tuna.tsinghua.edu.cn/ubuntu/" ;;
    huawei) echo "https://mirrors.huaweicloud.com/ubuntu/" ;;
    *) return 1 ;;
  esac
}

measure_source() {
  local mirror="$1"
  local speed
  speed="$(curl -fsSL --connect-timeout 4 --max-time 10 -o /dev/null -w '%{speed_download}' "$mirror/dists/$CODENAME/Release" 2>/dev/null || true)"
  case "$speed" in
    ''|*[!0-9.]*) echo 0 ;;
    *) echo "$speed" ;;
  esac
}

if ! command -v curl >/dev/null 2>&1; then
  echo "[OFLauncher] 未找到 curl，使用系统默认源安装 ParaView..."
  apt-get update
  apt-get install -y paraview
else
  echo "[OFLauncher] 正在测速并选择 ParaView 软件源..."
  BEST_LABEL=""
  BEST_SPEED=0
  for LABEL in official aliyun tsinghua huawei; do
    MIRROR="$(url_for_label "$LABEL")"
    SPEED="$(measure_source "$MIRROR")"
    SPEED_TEXT="$(awk -v speed="$SPEED" 'BEGIN { printf "%.1f KB/s", speed / 1024 }')"
    echo "[OFLauncher] 软件源 ${LABEL} 测速：${SPEED_TEXT}"
    if [ -z "$BEST_LABEL" ] || awk -v current="$SPEED" -v best="$BEST_SPEED" 'BEGIN { exit !(current > best) }'; then
      BEST_LABEL="$LABEL"
      BEST_SPEED="$SPEED"
    fi
  done

  if [ -z "$BEST_LABEL" ]; then
    BEST_LABEL=official
  fi
  echo "[OFLauncher] 选择软件源：${BEST_LABEL}"

  ORDER=("$BEST_LABEL")
  for LABEL in aliyun tsinghua huawei official; do
    if [ "$LABEL" != "$BEST_LABEL" ]; then
      ORDER+=("$LABEL")
    fi
  done

  installed=0
  for LABEL in "${ORDER[@]}"; do
    MIRROR="$(url_for_label "$LABEL")"
    echo "[OFLauncher] 尝试软件源：${LABEL}（${MIRROR}）"
    write_source "$MIRROR"
    if apt_of update && apt_of install -y paraview; then
      installed=1
      break
    fi
    echo "[OFLauncher] 当前软件源安装失败，尝试下一个来源..." >&2
  done

  if [ "$installed" != "1" ]; then
    echo "[OFLauncher] 测速源均不可用，回退发行版默认源..." >&2
    apt-get update
    apt-get install -y paraview
  fi
fi

PARAVIEW_PATH="$(command -v paraview || true)"
if [ -z "$PARAVIEW_PATH" ]; then
  echo "[OFLauncher] 未找到 paraview 可执行文件。" >&2
  exit 11
fi
echo "[OFLauncher] ParaView 可执行文件：${PARAVIEW_PATH}"
echo "OF_LAUNCHER_PARAVIEW_INSTALL_OK"
""".ReplaceLineEndings("\n"),
                onLine: onLine,
                cancellationToken: cancellationToken);

            return result.Success && result.CombinedOutput.Contains("OF_LAUNCHER_PARAVIEW_INSTALL_OK", StringComparison.Ordinal)
                ? OperationResult.Ok(LocalizationService.T("Ubuntu ParaView 安装完成。"))
                : OperationResult.Failed(LocalizationService.T("ParaView 安装失败。"), result.CombinedOutput);
        }
        catch (Exception ex)
        {
            return OperationResult.Failed(LocalizationService.T("无法在 Ubuntu WSL 中安装 ParaView。"), ex.Message);
        }
    }

    /// <summary>
    /// Starts the distribution with no command, which is the first launch left pending by
    /// --no-launch in the Ubuntu installers.
    /// </summary>
    public void OpenUbuntuSetup(string targetDistro)
    {
        ProcessRunner.StartDetached(WslPath, $"-d {targetDistro}");
    }

    /// <summary>
    /// Runs the openfoam&lt;version&gt; command inside the distribution, first through Windows
    /// Terminal; when TryStart reports false, the same arguments go to wsl.exe directly.
    /// </summary>
    public void OpenOpenFoamTerminal(string targetDistro, string openFoamVersion)
    {
        var arguments = $"-d {targetDistro} -- openfoam{openFoamVersion}";
        if (ProcessRunner.TryStart("wt.exe", $"wsl.exe {arguments}"))
        {
            return;
        }

        ProcessRunner.StartDetached(WslPath, arguments);
    }

    /// <summary>
    /// Starts ParaView inside the distribution in the background, with the distribution name
    /// quoted.
    /// </summary>
    public void OpenParaView(string targetDistro)
    {
        ProcessRunner.StartBackground(WslPath, $"-d \"{targetDistro}\" -- paraview");
    }

    public void OpenWslHelp()
    {
        ProcessRunner.OpenUrl(ProductInfo.WslHelpUrl);
    }

    public void OpenEsiInstallHelp()
    {
        ProcessRunner.OpenUrl(ProductInfo.EsiInstallUrl);
    }

    /// <summary>
    /// When already elevated the arguments go straight to ProcessRunner.RunAsync and the failure
    /// detail is the tool's output; otherwise they are joined into one quoted command line for the
    /// elevated launch, where only the exit code is known, so the detail shows that code. Any
    /// nonzero code fails here, including 1641 and 3010.
    /// </summary>
    private static async Task<OperationResult> RunPrivilegedAsync(string fileName, IReadOnlyList<string> arguments, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            if (IsAdministrator())
            {
                var direct = await ProcessRunner.RunAsync(fileName, arguments, cancellationToken: cancellationToken);
                return direct.Success
                    ? OperationResult.Ok(LocalizationService.T("{0}已完成。", operationName))
                    : OperationResult.Failed(LocalizationService.T("{0}失败。", operationName), direct.CombinedOutput);
            }

            var exitCode = await ProcessRunner.RunElevatedAsync(fileName, BuildCommandLine(arguments), cancellationToken: cancellationToken);
            return exitCode == 0
                ? OperationResult.Ok(LocalizationService.T("{0}已完成。", operationName))
                : OperationResult.Failed(LocalizationService.T("{0}失败。", operationName), LocalizationService.T("退出代码：{0}", exitCode));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }
    }

    /// <summary>
    /// The elevated path passes the text unchanged, while the direct path splits it on spaces, so
    /// it fits only arguments without embedded spaces or quotes. Example: "--set-default-version 2"
    /// becomes two arguments.
    /// </summary>
    private static async Task<OperationResult> RunPrivilegedAsync(string fileName, string arguments, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            if (IsAdministrator())
            {
                var direct = await ProcessRunner.RunAsync(fileName, SplitArguments(arguments), cancellationToken: cancellationToken);
                return direct.Success
                    ? OperationResult.Ok(LocalizationService.T("{0}已完成。", operationName))
                    : OperationResult.Failed(LocalizationService.T("{0}失败。", operationName), direct.CombinedOutput);
            }

            var exitCode = await ProcessRunner.RunElevatedAsync(fileName, arguments, cancellationToken: cancellationToken);
            return exitCode == 0
                ? OperationResult.Ok(LocalizationService.T("{0}已完成。", operationName))
                : OperationResult.Failed(LocalizationService.T("{0}失败。", operationName), LocalizationService.T("退出代码：{0}", exitCode));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return OperationResult.Failed(LocalizationService.T("已取消管理员授权。"));
        }
    }

    /// <summary>
    /// Checks whether the current token is in the Administrators role; under UAC an unelevated
    /// token of an admin account reports false, so such users still go through the elevation
    /// prompt.
    /// </summary>
    internal static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static IReadOnlyList<string> SplitArguments(string arguments)
    {
        return arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Example: ["/i", "C:\My Files\wsl.msi", "/quiet"] becomes /i "C:\My Files\wsl.msi" /quiet.
    /// </summary>
    private static string BuildCommandLine(IEnumerable<string> arguments)
    {
        return string.Join(" ", arguments.Select(QuoteArgument));
    }

    /// <summary>
    /// Only values containing whitespace are wrapped in double quotes, with embedded double quotes
    /// written as \".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (!value.Any(char.IsWhiteSpace))
        {
            return value;
        }

        return $"\"{value.Replace("\"", "\\\"")}\"";
    }
}
