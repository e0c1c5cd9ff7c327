/*
 * Translates the installer's user-facing text between Chinese and English. A single static table
 * maps each Chinese source string to its English text, and T uses it to produce display strings. T
 * looks up a Chinese string only while the process-wide English flag is set, then fills in the
 * arguments; ToggleLanguage flips that flag. TranslateLogMessage rewrites already-formatted
 * messages in either direction. It tries an exact match first, then regex rules built lazily from
 * every table entry that has placeholders; each captured placeholder value is translated
 * recursively. Rules are tried longest-literal first, so specific templates win over generic ones.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OFLauncher.App.Services;

/// <summary>
/// All state here is static. The table and the two lazily built rule lists are only written during
/// initialization. IsEnglish is the only value that changes later, so every caller in the process
/// sees the same language at the same time.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Keys are the Chinese strings that callers pass to T, and values are their English text. The
    /// Chinese key itself is what appears when English is off, so there is no separate Chinese
    /// table. Ordinal comparison makes lookups exact to the character: a changed full-width colon,
    /// a trailing space or a different placeholder index misses the entry, and the text stays
    /// Chinese. An English value may reorder the indexes, as in the entry that puts {1} before {0}.
    /// Several keys share one English value, such as two keys for "Cannot determine", which matters
    /// for the reverse lookup.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["OFLauncher · ESI OpenFOAM 安装器"] = "OFLauncher · ESI OpenFOAM Installer",
        ["测试版 {0}"] = "Beta {0}",
        ["安装进度"] = "Installation progress",
        ["目标环境：等待选择 OpenFOAM 版本"] = "Target: waiting for an OpenFOAM version",
        ["步骤 {0} / {1}"] = "Step {0} / {1}",
        ["检测系统环境"] = "Check system environment",
        ["启用 WSL2"] = "Enable WSL2",
        ["选择 OpenFOAM 版本"] = "Choose OpenFOAM version",
        ["安装 Ubuntu"] = "Install Ubuntu",
        ["分配 WSL2 资源"] = "Allocate WSL2 resources",
        ["安装 OpenFOAM"] = "Install OpenFOAM",
        ["共享算例目录（可选）"] = "Shared case folder (optional)",
        ["快速启动与用户目录（可选）"] = "Quick launch and user folders (optional)",
        ["安装 ParaView"] = "Install ParaView",
        ["完成与验证"] = "Finish and verify",
        ["OpenFOAM 版本"] = "OpenFOAM version",
        ["Ubuntu 兼容环境"] = "Compatible Ubuntu environment",
        ["刷新目录"] = "Refresh catalog",
        ["WSL2 CPU 上限"] = "WSL2 CPU limit",
        ["WSL2 内存上限"] = "WSL2 memory limit",
        ["WSL2 Swap 上限"] = "WSL2 swap limit",
        ["{0} 核"] = "{0} cores",
        ["{0} GB"] = "{0} GB",
        ["WSL 发行版安装位置（必选）"] = "WSL distribution location (required)",
        ["选择目录"] = "Choose folder",
        ["将当前版本的 $FOAM_RUN 指向 Windows 目录（可选）"] = "Point this version's $FOAM_RUN to a Windows folder (optional)",
        ["算例目录与快速启动指令（可选）"] = "Case folders and quick launch commands (optional)",
        ["快速启动指令（可编辑）"] = "Quick launch commands (editable)",
        ["安装与检测日志"] = "Installation and detection log",
        ["日志：{0}"] = "Log: {0}",
        ["打开日志目录"] = "Open log folder",
        ["无法打开日志目录"] = "Could not open the log folder",
        ["日志写入失败：{0}"] = "Log write failed: {0}",
        ["上一步"] = "Back",
        ["下一步"] = "Next",
        ["完成"] = "Finish",
        ["切换至英文界面"] = "Switch to English",
        ["切换到中文界面"] = "Switch to Chinese",
        ["等待检测"] = "Waiting for check",
        ["等待启用"] = "Waiting for enablement",
        ["版本目录加载失败"] = "Catalog load failed",
        ["等待选择"] = "Waiting for selection",
        ["等待版本目录"] = "Waiting for catalog",
        ["等待验证"] = "Waiting for verification",
        ["Windows 与硬件状态"] = "Windows and hardware status",
        ["WSL2 已就绪"] = "WSL2 is ready",
        ["Ubuntu 环境匹配"] = "Ubuntu environment matches",
        ["环境不匹配"] = "Environment mismatch",
        ["等待安装"] = "Waiting for installation",
        ["自动分配"] = "Automatic allocation",
        ["等待确认"] = "Waiting for confirmation",
        ["v{0} 已安装"] = "v{0} installed",
        ["共享目录已配置"] = "Shared folder configured",
        ["已跳过（可选）"] = "Skipped (optional)",
        ["可选，可直接跳过"] = "Optional; you can skip it",
        ["已配置 {0}"] = "Configured {0}",
        ["ParaView 已安装"] = "ParaView installed",
        ["全部完成"] = "All complete",
        ["等待 blockMesh 验证"] = "Waiting for blockMesh verification",
        ["当前步骤"] = "Current step",
        ["待处理"] = "Pending",
        ["OFLauncher {0} 已启动。版本目录和系统环境只会在启动时读取，不会自动安装组件。"] = "OFLauncher {0} started. The catalog and system state are only read at startup; nothing is installed automatically.",
        ["正在联网加载 ESI 版本目录…"] = "Loading the ESI version catalog from the internet...",
        ["版本目录加载失败：{0}"] = "Version catalog load failed: {0}",
        ["默认选择最新 ESI OpenFOAM v{0}；当前 Ubuntu 目标：{1}；可用环境：{2}。"] = "Selected the latest ESI OpenFOAM v{0}; Ubuntu target: {1}; available environments: {2}.",
        ["无"] = "none",
        ["目标环境：OpenFOAM v{0} + Ubuntu {1}\nWSL 发行版：{2}"] = "Target: OpenFOAM v{0} + Ubuntu {1}\nWSL distribution: {2}",
        ["正在检测 {0} 与 OpenFOAM v{1}…"] = "Checking {0} and OpenFOAM v{1}...",
        ["环境检测失败：{0}"] = "Environment check failed: {0}",
        ["环境检测失败"] = "Environment check failed",
        ["读取 Windows、WSL2、Ubuntu 与所选 OpenFOAM 版本状态。"] = "Read the status of Windows, WSL2, Ubuntu, and the selected OpenFOAM version.",
        ["正在读取本机状态"] = "Reading local system state",
        ["请稍候。"] = "Please wait.",
        ["无法加载 OpenFOAM 版本列表，请检查网络后重试。"] = "The OpenFOAM version list could not be loaded. Check your network and try again.",
        ["无法判断"] = "Cannot determine",
        ["需要联网加载版本目录"] = "An online catalog is required",
        ["请检查网络连接。"] = "Check your network connection.",
        ["重试联网加载"] = "Retry online load",
        ["OpenFOAM 官网"] = "OpenFOAM website",
        ["系统环境检测"] = "System environment check",
        ["先确认 Windows 版本、虚拟化、磁盘和组件状态，再分析所选 OpenFOAM 版本与 Ubuntu 的兼容性。"] = "First confirm Windows, virtualization, disk, and component status, then check the selected OpenFOAM and Ubuntu compatibility.",
        ["已开启"] = "Enabled",
        ["可能未开启"] = "May be disabled",
        ["无法确认"] = "Cannot determine",
        ["检测完成"] = "Check complete",
        ["管理员权限：{0}  ·  虚拟化：{1}"] = "Administrator: {0}  ·  Virtualization: {1}",
        ["是"] = "Yes",
        ["否，需要时会请求提权"] = "No; elevation will be requested when needed",
        ["内存：{0}  ·  系统盘：{1}"] = "Memory: {0}  ·  System drive: {1}",
        ["WSL：{0}"] = "WSL: {0}",
        ["已启用，版本 {0}"] = "Enabled, version {0}",
        ["未启用"] = "Not enabled",
        ["目标：{0} · OpenFOAM v{1} · {2}"] = "Target: {0} · OpenFOAM v{1} · {2}",
        ["重新检测"] = "Check again",
        ["WSL2 已准备就绪"] = "WSL2 is ready",
        ["WSL2 已启用并作为默认版本。下一步选择 OpenFOAM 版本以及对应的 Ubuntu 环境。"] = "WSL2 is enabled and set as the default version. Next, choose OpenFOAM and its Ubuntu environment.",
        ["WSL {0} 可用"] = "WSL {0} is available",
        ["默认 WSL 版本：2\nWSLg：{0}\n已安装发行版：{1}"] = "Default WSL version: 2\nWSLg: {0}\nInstalled distributions: {1}",
        ["可用"] = "Available",
        ["未检测到"] = "Not detected",
        ["将 WSL 切换为 WSL2"] = "Switch WSL to version 2",
        ["检测到 WSL 命令，但默认版本不是 WSL2。将更新 WSL 并设置默认版本为 2。"] = "WSL is present, but the default version is not WSL2. WSL will be updated and version 2 will be set as default.",
        ["Windows 需要启用 Linux 子系统和虚拟机平台。此操作需要管理员权限，部分系统需要重启。"] = "Windows must enable the Linux subsystem and virtual machine platform. This requires administrator rights and may require a restart.",
        ["需要 Windows 授权"] = "Windows authorization required",
        ["当前 WSL 版本：{0}\n默认版本：{1}"] = "Current WSL version: {0}\nDefault version: {1}",
        ["未知"] = "Unknown",
        ["将调用 Windows 官方 wsl.exe 完成启用。\n如果系统要求重启，请重启后重新打开 OFLauncher。"] = "Windows wsl.exe will be used. If Windows requires a restart, restart and open OFLauncher again.",
        ["更新并切换 WSL2"] = "Update and switch to WSL2",
        ["WSL 文档"] = "WSL documentation",
        ["选择 OpenFOAM 与 Ubuntu"] = "Choose OpenFOAM and Ubuntu",
        ["切换 OpenFOAM 版本或 Ubuntu 环境后，程序会重新判断两者是否兼容。"] = "Changing OpenFOAM or Ubuntu triggers a new compatibility check.",
        ["不兼容"] = "Incompatible",
        ["兼容"] = "Compatible",
        ["重新检测兼容性"] = "Check compatibility again",
        ["刷新在线目录"] = "Refresh online catalog",
        ["未确认"] = "Unconfirmed",
        ["请选择 WSL 发行版数据目录。建议使用非系统盘，并预留至少 15 GB。"] = "Choose a data folder for the WSL distribution. A non-system drive with at least 15 GB free is recommended.",
        ["将安装到：{0}"] = "Will install to: {0}",
        ["现有 Ubuntu 环境冲突"] = "Existing Ubuntu environment conflict",
        ["目标 WSL 发行版的实际 Ubuntu 版本与所选 OpenFOAM 包不匹配，不能继续安装。"] = "The installed Ubuntu version does not match the selected OpenFOAM package, so installation cannot continue.",
        ["版本冲突，安装已阻止"] = "Version conflict; installation blocked",
        ["要求：Ubuntu {0}（{1}）\n现有：{2}\n请返回版本选择，换成对应 Ubuntu 环境，或选择支持现有 Ubuntu 的 OpenFOAM 版本。"] = "Required: Ubuntu {0} ({1})\nInstalled: {2}\nGo back to version selection and choose a matching Ubuntu environment or an OpenFOAM version that supports the installed Ubuntu.",
        ["无法确认 Ubuntu 版本"] = "Ubuntu version could not be confirmed",
        ["WSL 发行版已存在，但无法读取实际 Ubuntu 版本，不能安全判断 OpenFOAM 包兼容性。"] = "The WSL distribution exists, but its Ubuntu version could not be read, so package compatibility cannot be checked safely.",
        ["Ubuntu 版本检测失败"] = "Ubuntu version check failed",
        ["请点击“重新检测”。如果问题持续，请打开 Ubuntu 终端检查 /etc/os-release。"] = "Click \"Check again\". If the problem persists, open the Ubuntu terminal and inspect /etc/os-release.",
        ["打开 Ubuntu 终端"] = "Open Ubuntu terminal",
        ["Ubuntu {0} 已就绪"] = "Ubuntu {0} is ready",
        ["Ubuntu {0} 等待首次设置"] = "Ubuntu {0} needs first-time setup",
        ["首次使用 Ubuntu 需要设置 Linux 用户名和密码。OFLauncher 不保存这些凭据。"] = "Ubuntu requires a Linux username and password on first use. OFLauncher does not store these credentials.",
        ["{0} 可用"] = "{0} is available",
        ["Ubuntu 已安装，但尚未创建 Linux 用户"] = "Ubuntu is installed, but no Linux user has been created",
        ["实际 Ubuntu：{0}\nWSL 版本：{1}\n安装位置：{2}"] = "Ubuntu: {0}\nWSL version: {1}\nInstall location: {2}",
        ["当前安装位置：{0}\n点击“打开 Ubuntu 首次设置”完成用户名和密码设置，完成后程序会自动继续。"] = "Current location: {0}\nClick \"Open Ubuntu setup\" to create a username and password. The wizard will continue automatically when setup completes.",
        ["WSL 默认位置"] = "WSL default location",
        ["打开 Ubuntu 首次设置"] = "Open Ubuntu setup",
        ["安装 Ubuntu {0} LTS"] = "Install Ubuntu {0} LTS",
        ["OpenFOAM v{0} 的 ESI 官方包要求 Ubuntu {1}。将创建独立 WSL 发行版；安装前必须选择数据目录，OFLauncher 不会默认安装到 C 盘。"] = "The ESI package for OpenFOAM v{0} requires Ubuntu {1}. A separate WSL distribution will be created; a data folder is required, and OFLauncher will not install to C: by default.",
        ["安装 Ubuntu {0}"] = "Install Ubuntu {0}",
        ["这里设置的是整个 WSL2 虚拟机的 CPU、内存和 Swap 上限，不是单个 Ubuntu 发行版的独占资源。应用后会执行 wsl --shutdown。"] = "This sets CPU, memory, and swap limits for the entire WSL2 VM, not dedicated resources for one Ubuntu distribution. Applying it runs wsl --shutdown.",
        ["当前配置：CPU {0} 核，内存 {1} GB，Swap {2} GB。宿主：{3} 个逻辑处理器、{4:0.#} GB 内存。"] = "Current: CPU {0} cores, memory {1} GB, swap {2} GB. Host: {3} logical processors and {4:0.#} GB memory.",
        ["建议使用 CPU {0} 核、内存 {1} GB、Swap {2} GB。请为 Windows 至少保留约 4 GB 内存；应用后会执行 wsl --shutdown。"] = "Suggested: CPU {0} cores, memory {1} GB, swap {2} GB. Keep at least about 4 GB of memory for Windows; applying runs wsl --shutdown.",
        ["请先启用 WSL2"] = "Enable WSL2 first",
        ["WSL2 资源配置已确认"] = "WSL2 resource configuration confirmed",
        ["等待确认 WSL2 资源配置"] = "Waiting for WSL2 resource confirmation",
        ["逻辑处理器：{0}\n宿主内存：{1:0.#} GB\n当前设置：{2}\n配置文件：%USERPROFILE%\\.wslconfig\n{3}"] = "Logical processors: {0}\nHost memory: {1:0.#} GB\nCurrent setting: {2}\nConfiguration file: %USERPROFILE%\\.wslconfig\n{3}",
        ["本步骤已完成。"] = "This step is complete.",
        ["选择资源后，点击“确认并应用 WSL2 资源”，成功应用后本步骤才会标记为完成。"] = "Choose the resources, then click \"Confirm and apply WSL2 resources\". This step completes only after they are applied.",
        ["确认并应用 WSL2 资源"] = "Confirm and apply WSL2 resources",
        ["恢复自动配置"] = "Restore automatic configuration",
        ["CPU {0} 核 · 内存 {1} GB · Swap {2} GB"] = "CPU {0} cores · memory {1} GB · swap {2} GB",
        ["ESI OpenFOAM v{0} 已安装"] = "ESI OpenFOAM v{0} is installed",
        ["OpenFOAM 已安装到 {0}，可以通过 {1} 命令进入专用 shell。"] = "OpenFOAM is installed in {0}. Use {1} to enter its dedicated shell.",
        ["OpenFOAM v{0} 可用"] = "OpenFOAM v{0} is available",
        ["Ubuntu：{0}（{1}）\n安装位置：{2}\n启动命令：{3}"] = "Ubuntu: {0} ({1})\nInstall location: {2}\nLaunch command: {3}",
        ["启动 OpenFOAM 终端"] = "Open OpenFOAM terminal",
        ["版本冲突，无法安装"] = "Version conflict; installation unavailable",
        ["所选 OpenFOAM 包与目标 WSL Ubuntu 环境不匹配。"] = "The selected OpenFOAM package does not match the target WSL Ubuntu environment.",
        ["请先解决版本冲突"] = "Resolve the version conflict first",
        ["重新选择版本"] = "Choose another version",
        ["查看 Ubuntu 环境"] = "View Ubuntu environment",
        ["安装 ESI OpenFOAM v{0}"] = "Install ESI OpenFOAM v{0}",
        ["将向 {0} 添加 ESI 官方 apt 仓库并安装 {1}。该 default 包包含运行程序、开发工具与教程。"] = "The official ESI apt repository will be added to {0}, then {1} will be installed. The default package includes solvers, development tools, and tutorials.",
        ["Ubuntu 已就绪"] = "Ubuntu is ready",
        ["请先安装并初始化兼容 Ubuntu"] = "Install and initialize a compatible Ubuntu first",
        ["Ubuntu {0} 与所选包兼容。\n在线包版本：{1} · 元包大小：{2}\n安装期间会由 apt 下载完整依赖，并显示实时日志。"] = "Ubuntu {0} is compatible with the selected package.\nPackage version: {1} · Metapackage size: {2}\napt will download all dependencies and stream the log during installation.",
        ["目标 Ubuntu 尚未准备完成，不能安装 OpenFOAM。"] = "The target Ubuntu environment is not ready; OpenFOAM cannot be installed yet.",
        ["开始安装 ESI OpenFOAM"] = "Install ESI OpenFOAM",
        ["将复制 OpenFOAM 教程算例 cavity，并把当前版本的 $FOAM_RUN 指向所选 Windows 目录。共享目录适合交换文件；大规模计算建议复制到 WSL ext4 家目录。"] = "The OpenFOAM cavity tutorial will be copied, and this version's $FOAM_RUN will point to the selected Windows folder. Shared folders are good for exchanging files; copy large runs into the WSL ext4 home directory.",
        [" 当前已取消勾选，可直接点击“下一步”跳过。"] = " Unchecked; click Next to skip this optional step.",
        ["需要先完成所选 OpenFOAM 版本安装，才能创建示例算例和 WSL 链接。"] = "Install the selected OpenFOAM version before creating the sample case and WSL link.",
        ["OpenFOAM 尚未准备好"] = "OpenFOAM is not ready",
        ["请返回“安装 OpenFOAM”步骤完成安装，再重新进入此步骤。"] = "Return to the Install OpenFOAM step, finish installation, and open this step again.",
        ["Windows 共享算例目录已配置"] = "Windows shared case folder configured",
        ["Windows 中的算例文件会直接作为当前版本的 $FOAM_RUN 出现在 OpenFOAM 环境中。"] = "Case files in Windows appear directly as this version's $FOAM_RUN in the OpenFOAM environment.",
        ["Windows ↔ $FOAM_RUN 已就绪"] = "Windows ↔ $FOAM_RUN is ready",
        ["Windows：{0}\nWSL：{1}\n实际路径：{2}\n示例算例：{3}"] = "Windows: {0}\nWSL: {1}\nResolved path: {2}\nSample case: {3}",
        ["cavity 可用"] = "cavity is available",
        ["尚未检测到 cavity"] = "cavity not detected",
        ["重新检查并创建"] = "Check and create again",
        ["打开 Windows 文件夹"] = "Open Windows folder",
        ["创建 Windows 共享算例目录"] = "Create Windows shared case folder",
        ["在 Windows 文件夹中放入算例后，它会成为 {0} 环境的 $FOAM_RUN。此步骤可选，可直接跳过。"] = "Cases placed in the Windows folder become $FOAM_RUN for the {0} environment. This step is optional and can be skipped.",
        ["已选择跳过共享目录（可选）"] = "Shared folder skipped (optional)",
        ["可以创建共享目录"] = "Shared folder can be created",
        ["已取消勾选，可直接跳过"] = "Unchecked; you can skip this step",
        ["共享目录未配置。之后仍可返回此步骤重新创建。"] = "The shared folder is not configured. You can return to this step later.",
        ["Windows 目录：{0}\n创建后会自动复制 cavity 教程算例，并把当前版本的 $FOAM_RUN 指向该目录。"] = "Windows folder: {0}\nThe cavity tutorial will be copied and this version's $FOAM_RUN will point to it.",
        ["不创建共享目录不会影响 OpenFOAM、ParaView 和其他必需步骤。"] = "Skipping the shared folder does not affect OpenFOAM, ParaView, or required steps.",
        ["创建共享算例目录"] = "Create shared case folder",
        ["默认指令为 of + 版本号，创建前可以在这里修改。"] = "The default command is of plus the version number; you can edit it here before creation.",
        ["默认指令为 of + 版本号，可直接修改；每个版本的指令不能重复。"] = "The default command is of plus the version number and can be edited; commands must be unique.",
        ["算例目录与快速启动（可选）"] = "Case folders and quick launch (optional)",
        ["安装 OpenFOAM 后，可以自动创建算例目录和快速启动指令。"] = "After OpenFOAM is installed, case folders and quick launch commands can be created automatically.",
        ["请先完成 OpenFOAM 安装。"] = "Complete the OpenFOAM installation first.",
        ["暂未检测到已安装的 OpenFOAM 版本。"] = "No installed OpenFOAM version was detected.",
        ["未检测到 OpenFOAM"] = "OpenFOAM not detected",
        ["请完成安装后重新检测。"] = "Complete installation, then check again.",
        ["算例目录与快速启动已创建"] = "Case folders and quick launch created",
        ["算例目录和快速启动指令已经可以使用。"] = "Case folders and quick launch commands are ready.",
        ["已创建并验证"] = "Created and verified",
        ["已创建，等待验证"] = "Created; waiting for verification",
        ["算例目录：$FOAM_RUN 和 src\n快速启动：{0}\n在 Ubuntu 终端输入对应指令即可启动。"] = "Case folders: $FOAM_RUN and src\nQuick launch: {0}\nEnter the command in an Ubuntu terminal to start.",
        ["重新创建"] = "Recreate",
        ["自动创建算例目录和快速启动"] = "Create case folders and quick launch automatically",
        ["将为每个已安装版本创建算例目录和一条快速启动指令。此步骤可选，可点击“下一步”跳过。"] = "A case folder and quick launch command will be created for each installed version. This optional step can be skipped with Next.",
        ["已选择跳过（可选）"] = "Skipped (optional)",
        ["可以自动创建"] = "Ready to create automatically",
        ["尚未创建。之后仍可返回此步骤。"] = "Not created yet. You can return to this step later.",
        ["算例目录：$FOAM_RUN 和 src\n快速启动：{0}\n默认使用 of + 版本号，可在上方修改。"] = "Case folders: $FOAM_RUN and src\nQuick launch: {0}\nDefaults to of plus the version number and can be edited above.",
        ["自动创建"] = "Create automatically",
        ["ESI 包不包含图形化后处理组件。OFLauncher 将在 OpenFOAM 所在的 Ubuntu WSL 中安装 ParaView，并通过 WSLg 显示图形界面。"] = "ESI packages do not include a graphical post-processor. OFLauncher installs ParaView in the Ubuntu WSL instance that hosts OpenFOAM and displays it through WSLg.",
        ["Ubuntu WSL 中的 ParaView 可用"] = "ParaView is available in Ubuntu WSL",
        ["已检测到 ParaView"] = "ParaView detected",
        ["安装 Ubuntu WSL ParaView"] = "Install Ubuntu WSL ParaView",
        ["这是必装步骤。ParaView 将和 OpenFOAM 安装在同一个 Ubuntu WSL 中，并通过 WSLg 在 Windows 桌面显示。"] = "This required step installs ParaView in the same Ubuntu WSL instance as OpenFOAM and displays it on the Windows desktop through WSLg.",
        ["需要先完成 Ubuntu 安装"] = "Complete Ubuntu setup first",
        ["ParaView 将安装到 OpenFOAM 所在的 WSL；请先完成 Ubuntu 环境。"] = "ParaView will be installed in the WSL instance that hosts OpenFOAM. Complete the Ubuntu environment first.",
        ["WSLg 未检测到"] = "WSLg was not detected",
        ["Ubuntu apt 安装仍可继续，但当前无法确认 Linux ParaView 图形窗口能正常显示。"] = "The Ubuntu apt installation can continue, but Linux ParaView graphics cannot currently be confirmed to display correctly.",
        ["可以下载"] = "Ready to download",
        ["ParaView 将安装到 OpenFOAM 所在的同一个 WSL；安装路径由 apt 管理，通常为 /usr/bin/paraview。"] = "ParaView will be installed in the same WSL instance as OpenFOAM. apt manages the installation path, normally /usr/bin/paraview.",
        ["安装路径：{0}\n与 OpenFOAM 位于同一个 WSL。"] = "Install path: {0}\nLocated in the same WSL instance as OpenFOAM.",
        ["下载"] = "Download",
        ["打开 ParaView"] = "Open ParaView",
        ["打开 OpenFOAM 终端"] = "Open OpenFOAM terminal",
        ["将在 {0} 中下载并安装 ParaView。\n软件源：安装前自动测速；官方源较快时使用 Ubuntu 官方源，国内镜像较快时使用阿里云/清华/华为云；失败时自动回退\n安装路径：/usr/bin/paraview（与 OpenFOAM 位于同一 WSL）\n将下载并安装 Linux 依赖，可能需要数分钟。\n\n是否继续？"] = "ParaView will be downloaded and installed in {0}.\nSources: an automatic speed test chooses between the official Ubuntu source and Aliyun, Tsinghua, or Huawei Cloud Ubuntu mirrors, with automatic fallback\nInstall path: /usr/bin/paraview (same WSL instance as OpenFOAM)\nLinux dependencies will be downloaded and installed; this may take several minutes.\n\nContinue?",
        ["正在下载并安装 Ubuntu ParaView…"] = "Downloading and installing Ubuntu ParaView...",
        ["Ubuntu ParaView 安装完成。"] = "Ubuntu ParaView installation completed.",
        ["无法在 Ubuntu WSL 中安装 ParaView。"] = "Could not install ParaView in Ubuntu WSL.",
        ["最终验证通过"] = "Final verification passed",
        ["运行最终验证"] = "Run final verification",
        ["完成前检查"] = "Pre-completion check",
        ["OpenFOAM v{0} 已成功在默认算例目录运行 blockMesh。"] = "OpenFOAM v{0} ran blockMesh successfully in the default case folder.",
        ["将把 cavity 教程复制到默认算例目录，并在所选 OpenFOAM 环境中运行 blockMesh。"] = "The cavity tutorial will be copied to the default case folder and blockMesh will run in the selected OpenFOAM environment.",
        ["还有步骤尚未完成。可以重新检测，或返回未完成的步骤继续操作。"] = "Some steps are incomplete. Check again or return to the incomplete step to continue.",
        ["共享目录：{0} → {1}"] = "Shared folder: {0} → {1}",
        ["共享目录：未配置（可选）"] = "Shared folder: not configured (optional)",
        ["快速启动：{0}；用户目录：{1}"] = "Quick launch: {0}; user folders: {1}",
        ["快速启动：未配置（可选）"] = "Quick launch: not configured (optional)",
        ["ParaView：必装步骤已完成。"] = "ParaView: required step complete.",
        ["验证算例：$FOAM_RUN/cavity\n首次验证会复制 ESI cavity 教程；之后重复验证会重新运行 blockMesh。\n如果 cavity 已存在且不是 OFLauncher 创建，将停止操作以保护已有算例。\n\n{0}\n{1}\nParaView：必装步骤已完成。"] = "Validation case: $FOAM_RUN/cavity\nThe first validation copies the ESI cavity tutorial; later runs execute blockMesh again.\nIf cavity exists and was not created by OFLauncher, the operation stops to protect existing cases.\n\n{0}\n{1}\nParaView: required step complete.",
        ["待完成：{0}"] = "To complete: {0}",
        ["blockMesh 验证通过"] = "blockMesh verification passed",
        ["等待运行 blockMesh"] = "Waiting to run blockMesh",
        ["仍有待完成步骤"] = "Steps remain incomplete",
        ["重新运行最终验证"] = "Run final verification again",
        ["复制 cavity 并运行 blockMesh"] = "Copy cavity and run blockMesh",
        ["启动 OpenFOAM"] = "Launch OpenFOAM",
        ["已打开 {0} 首次设置。完成后将自动继续。"] = "Opened {0} first-time setup. The wizard will continue automatically when setup completes.",
        ["已打开 {0} 终端。"] = "Opened the {0} terminal.",
        ["检测到 {0} 首次设置已完成，正在刷新环境…"] = "Detected that {0} first-time setup is complete. Refreshing the environment...",
        ["等待 Ubuntu 首次设置自动检测超时。请点击“重新检测”。"] = "Timed out while waiting for Ubuntu first-time setup. Click \"Check again\".",
        ["自动检测 Ubuntu 首次设置失败：{0}"] = "Automatic Ubuntu first-time setup detection failed: {0}",
        ["无法打开 Ubuntu 终端"] = "Could not open the Ubuntu terminal",
        ["已请求启动 OpenFOAM v{0} 终端。"] = "Requested launch of the OpenFOAM v{0} terminal.",
        ["无法启动 OpenFOAM 终端"] = "Could not launch the OpenFOAM terminal",
        ["已请求打开 ParaView。"] = "Requested to open ParaView.",
        ["启用或更新 WSL2"] = "Enable or update WSL2",
        ["此操作需要 Windows 管理员权限，可能还需要重启电脑。\n\n是否继续？"] = "This operation requires Windows administrator rights and may require a restart.\n\nContinue?",
        ["正在启用或更新 WSL2…"] = "Enabling or updating WSL2...",
        ["WSL2 操作已完成。"] = "The WSL2 operation completed.",
        ["请选择 WSL 安装位置"] = "Choose a WSL installation location",
        ["必须选择一个数据目录，OFLauncher 不会使用 WSL 的 C 盘默认位置。"] = "A data folder is required. OFLauncher will not use the default WSL location on C:.",
        ["将从 Microsoft 官方源安装 {0}。\n\n安装位置：{1}\n\n是否继续？"] = "{0} will be installed from Microsoft's official source.\n\nInstall location: {1}\n\nContinue?",
        ["正在安装 {0}…"] = "Installing {0}...",
        ["Ubuntu {0} 安装命令已完成。下一步请打开 Ubuntu 完成首次设置。"] = "The Ubuntu {0} installation command completed. Next, open Ubuntu and complete first-time setup.",
        ["将在 {0} 中安装 {1}。\napt 会联网下载完整运行包和依赖，耗时取决于网络。\n\n是否继续？"] = "{1} will be installed in {0}.\napt will download packages and dependencies; the time depends on your network.\n\nContinue?",
        ["正在安装 ESI OpenFOAM v{0}，请保持网络连接…"] = "Installing ESI OpenFOAM v{0}; keep the network connection active...",
        ["ESI OpenFOAM v{0} 安装完成。"] = "ESI OpenFOAM v{0} installation completed.",
        ["未启用共享目录"] = "Shared folder is not enabled",
        ["请先勾选“创建 Windows ↔ WSL 共享算例目录”。"] = "Select \"Point this version's $FOAM_RUN to a Windows folder\" first.",
        ["共享目录不能为空"] = "Shared folder path is empty",
        ["请选择一个 Windows 文件夹。"] = "Choose a Windows folder.",
        ["将在 Windows 创建：\n{0}\n\n并把当前版本的 WSL 运行目录指向它：\n{1}\n\n同时复制 OpenFOAM 教程算例 cavity。如果 run 已存在且非空，将停止操作以保护已有算例。是否继续？"] = "The following Windows folder will be created:\n{0}\n\nThe current WSL run directory will point to it:\n{1}\n\nThe OpenFOAM cavity tutorial will also be copied. If run already exists and is not empty, the operation stops to protect existing cases. Continue?",
        ["正在创建 Windows 共享算例目录…"] = "Creating the Windows shared case folder...",
        ["Windows 共享算例目录已创建。"] = "The Windows shared case folder was created.",
        ["已打开共享算例目录：{0}"] = "Opened shared case folder: {0}",
        ["无法打开共享算例目录"] = "Could not open the shared case folder",
        ["请先完成 OpenFOAM 安装并重新检测。"] = "Complete OpenFOAM installation and check again first.",
        ["创建算例目录和快速启动指令"] = "Create case folders and quick launch commands",
        ["将自动创建 $FOAM_RUN 和 src 目录。\n\n快速启动指令：\n{0}\n\n是否继续？"] = "$FOAM_RUN and src folders will be created.\n\nQuick launch commands:\n{0}\n\nContinue?",
        ["正在创建算例目录和快速启动指令…"] = "Creating case folders and quick launch commands...",
        ["算例目录和快速启动指令已创建。"] = "Case folders and quick launch commands were created.",
        ["快速启动指令无效"] = "Invalid quick launch command",
        ["“{0}”无效。只能使用英文字母、数字和下划线，且不能以数字开头。"] = "\"{0}\" is invalid. Use only English letters, digits, and underscores, and do not start with a digit.",
        ["快速启动指令重复"] = "Duplicate quick launch command",
        ["“{0}”已被其他版本使用，请修改后再创建。"] = "\"{0}\" is already used by another version. Change it and try again.",
        ["没有可创建的指令"] = "No commands to create",
        ["请先检测已安装的 OpenFOAM 版本。"] = "Detect installed OpenFOAM versions first.",
        ["最终验证条件未满足"] = "Final verification prerequisites are incomplete",
        ["请先完成 WSL2、Ubuntu、OpenFOAM 和 ParaView 的全部必装步骤。"] = "Complete all required WSL2, Ubuntu, OpenFOAM, and ParaView steps first.",
        ["运行 OpenFOAM 最终验证"] = "Run final OpenFOAM verification",
        ["将把 cavity 教程复制到默认算例目录：\n$FOAM_RUN/cavity\n\n随后在 {0} 中加载 OpenFOAM v{1} 并运行 blockMesh。\n如果 cavity 已存在且不是 OFLauncher 创建，将停止操作以保护已有算例。\n\n是否继续？"] = "The cavity tutorial will be copied to the default case folder:\n$FOAM_RUN/cavity\n\nOpenFOAM v{1} will then be loaded in {0} and blockMesh will run.\nIf cavity exists and was not created by OFLauncher, the operation stops to protect existing cases.\n\nContinue?",
        ["正在复制 cavity 并运行 blockMesh…"] = "Copying cavity and running blockMesh...",
        ["OpenFOAM 最终验证失败。"] = "Final OpenFOAM verification failed.",
        ["开始最终验证：复制 cavity 到 $FOAM_RUN/cavity，并运行 OpenFOAM v{0} blockMesh。"] = "Starting final verification: copy cavity to $FOAM_RUN/cavity and run OpenFOAM v{0} blockMesh.",
        ["OpenFOAM 最终验证通过：cavity 已准备，blockMesh 执行成功。"] = "Final OpenFOAM verification passed: cavity is ready and blockMesh succeeded.",
        ["操作失败。"] = "Operation failed.",
        ["将删除 .wslconfig 中的 processors、memory 和 swap 设置，让 WSL 自动分配资源。"] = "The processors, memory, and swap settings will be removed from .wslconfig so WSL can allocate resources automatically.",
        ["将把 WSL2 资源上限设置为：CPU {0} 核、内存 {1} GB、Swap {2} GB。"] = "WSL2 resource limits will be set to CPU {0} cores, memory {1} GB, and swap {2} GB.",
        ["恢复自动资源配置"] = "Restore automatic resource configuration",
        ["应用 WSL2 资源配置"] = "Apply WSL2 resource configuration",
        ["{0}\n\n这会执行 wsl --shutdown，关闭所有正在运行的 WSL 实例。\n是否继续？"] = "{0}\n\nThis runs wsl --shutdown and closes all running WSL instances.\nContinue?",
        ["正在更新 .wslconfig 并关闭 WSL…"] = "Updating .wslconfig and shutting down WSL...",
        ["已更新 .wslconfig。"] = "Updated .wslconfig.",
        ["已更新 .wslconfig，原文件备份到：{0}"] = "Updated .wslconfig; the original was backed up to: {0}",
        ["资源配置已写入，但 WSL 重启失败"] = "Resource configuration was written, but WSL restart failed",
        ["已恢复自动资源配置。WSL 将在下次启动时采用自动配置。"] = "Automatic resource configuration restored. WSL will use it the next time it starts.",
        ["已设置 WSL2 资源：CPU {0} 核、内存 {1} GB、Swap {2} GB。"] = "WSL2 resources set to CPU {0} cores, memory {1} GB, and swap {2} GB.",
        ["已检测到 WSL2 资源配置：CPU {0} 核、内存 {1} GB、Swap {2} GB。"] = "Detected WSL2 resources: CPU {0} cores, memory {1} GB, and swap {2} GB.",
        ["更新 WSL2 资源配置失败"] = "Could not update WSL2 resource configuration",
        ["WSL2 内存设置无效"] = "Invalid WSL2 memory setting",
        ["内存上限必须在 1 到 {0} GB 之间，并为 Windows 保留至少约 2 GB。"] = "The memory limit must be between 1 and {0} GB, leaving at least about 2 GB for Windows.",
        ["WSL2 Swap 设置无效"] = "Invalid WSL2 swap setting",
        ["Swap 上限不能为负数。"] = "The swap limit cannot be negative.",
        ["WSL2 内存必须至少为 1 GB。"] = "WSL2 memory must be at least 1 GB.",
        ["WSL2 Swap 不能为负数。"] = "WSL2 swap cannot be negative.",
        ["已选择 CPU 上限 {0} 核。"] = "Selected a CPU limit of {0} cores.",
        ["已选择内存上限 {0} GB。"] = "Selected a memory limit of {0} GB.",
        ["已选择 Swap 上限 {0} GB。"] = "Selected a swap limit of {0} GB.",
        ["{0} 请点击“确认并应用 WSL2 资源”，成功应用后本步骤才会标记为完成。"] = "{0} Click \"Confirm and apply WSL2 resources\"; this step completes only after they are applied.",
        ["ParaView 尚未安装"] = "ParaView is not installed",
        ["ParaView 是必装步骤，完成安装后才能进入最终验证。"] = "ParaView is required; install it before final verification.",
        ["ParaView 是必装步骤，不能跳过。请完成安装并重新检测。"] = "ParaView is required and cannot be skipped. Install it and check again.",
        ["选择 WSL 发行版数据目录"] = "Choose WSL distribution data folder",
        ["选择 Windows 共享算例目录"] = "Choose Windows shared case folder",
        ["尚未选择（必须选择）"] = "Not selected (required)",
        ["请先完成 WSL2 启用"] = "Complete WSL2 enablement first",
        ["将安装 {0}。\n安装位置：{1}\n下载时间取决于网络，完成后还需创建 Linux 用户。"] = "{0} will be installed.\nInstall location: {1}\nDownload time depends on your network. A Linux user must be created afterward.",
        ["将安装 {0}。\n安装位置：{1}\n请先选择安装位置；未选择时不会开始安装，也不会使用 C 盘默认位置。"] = "{0} will be installed.\nInstall location: {1}\nChoose a location first; installation will not start or fall back to C:.",
        ["当前步骤的前置条件尚未满足。请返回上一步启用 WSL2，必要时重启 Windows。"] = "Prerequisites for this step are incomplete. Return to the previous step to enable WSL2 and restart Windows if needed.",
        ["WSL2 尚未就绪，需要先完成 WSL2 启用。"] = "WSL2 is not ready; complete WSL2 enablement first.",
        ["目标 {0} 尚未安装；将按 Ubuntu {1}（{2}）创建环境。"] = "Target {0} is not installed; the environment will be created as Ubuntu {1} ({2}).",
        ["{0} 已存在，但还没有完成 Linux 首次用户设置。"] = "{0} exists, but Linux first-time user setup is incomplete.",
        ["无法确认现有 WSL 发行版的实际 Ubuntu 代号，安装前必须重新检测。"] = "The installed WSL distribution's Ubuntu codename cannot be confirmed; run the check again before installing.",
        ["该版本在 {0} 中也提供包，请切换到对应 Ubuntu 环境。"] = "This version is also available for {0}; switch to the matching Ubuntu environment.",
        ["该版本没有为现有 Ubuntu 代号提供官方包，请选择其他版本或其他 Ubuntu 环境。"] = "This version has no official package for the installed Ubuntu codename. Choose another version or Ubuntu environment.",
        ["版本与现有 Ubuntu 环境冲突"] = "Version conflicts with the installed Ubuntu environment",
        ["所选包要求 Ubuntu {0}（{1}）。"] = "The selected package requires Ubuntu {0} ({1}).",
        ["现有 {0} 实际为 Ubuntu {1}（{2}）。"] = "The installed {0} is actually Ubuntu {1} ({2}).",
        ["OpenFOAM v{0} 已安装，无需重复安装。"] = "OpenFOAM v{0} is already installed; no reinstall is needed.",
        ["目标环境还安装了 OpenFOAM v{0}。ESI 包使用独立目录，可与当前选择并存。"] = "The target also has OpenFOAM v{0}. ESI packages use separate directories and can coexist with the current selection.",
        ["现有 Ubuntu {0} 与所选包匹配。"] = "Installed Ubuntu {0} matches the selected package.",
        ["版本与 Ubuntu 环境兼容"] = "Version is compatible with the Ubuntu environment",
        ["兼容，但仍有前置条件"] = "Compatible, with remaining prerequisites",
        ["存在版本冲突"] = "Version conflict exists",
        ["ESI 官方仓库中存在对应 Ubuntu 的安装包。"] = "The official ESI repository contains a package for this Ubuntu version.",
        ["开始检测 Windows、WSL 和 OpenFOAM v{0} 的目标环境。"] = "Checking the target environment for Windows, WSL, and OpenFOAM v{0}.",
        ["未找到 wsl.exe。"] = "wsl.exe was not found.",
        ["无法在目标 Ubuntu 中完成环境检测，可能需要先完成 Ubuntu 首次设置。"] = "The target Ubuntu environment could not be checked completely; first-time Ubuntu setup may be required.",
        ["WSL2 尚未启用。需要管理员权限，部分系统需要重启。"] = "WSL2 is not enabled. Administrator rights may be required, and some systems need a restart.",
        ["BIOS/UEFI 虚拟化可能未开启，启用 WSL2 前请在固件设置中开启虚拟化。"] = "BIOS/UEFI virtualization may be disabled. Enable virtualization in firmware settings before enabling WSL2.",
        ["Windows 正在等待重启。请先重启，再继续 WSL 配置。"] = "Windows is pending a restart. Restart before continuing WSL configuration.",
        ["系统盘可用空间不足 15 GB，OpenFOAM 与 ParaView 安装可能失败。"] = "The system drive has less than 15 GB free; OpenFOAM and ParaView installation may fail.",
        ["{0} 尚未完成首次 Linux 用户设置。"] = "{0} has not completed first-time Linux user setup.",
        ["检测完成：WSL={0}，{1}={2}，OpenFOAM v{3}={4}。"] = "Check complete: WSL={0}, {1}={2}, OpenFOAM v{3}={4}.",
        ["已安装"] = "Installed",
        ["未安装"] = "Not installed",
        ["检测失败"] = "Check failed",
        ["检测超时"] = "Check timed out",
        ["未检测"] = "Not checked",
        ["大小未知"] = "Size unknown",
        ["在线目录 · {0}"] = "Online catalog · {0}",
        ["本地缓存 · {0}"] = "Local cache · {0}",
        ["WSL 已更新，并已设置为 WSL2。"] = "WSL was updated and set to WSL2.",
        ["WSL2 安装命令已完成。部分 Windows 版本需要重启后继续。"] = "The WSL2 installation command completed. Some Windows versions require a restart.",
        ["WSL2 所需 Windows 功能已启用，请重启 Windows 后继续。"] = "The Windows features required by WSL2 were enabled. Restart Windows to continue.",
        ["已取消管理员授权。"] = "Administrator authorization was cancelled.",
        ["启用 WSL2 失败。"] = "Failed to enable WSL2.",
        ["请选择 WSL 发行版数据目录，不能使用默认安装位置。"] = "Choose a WSL distribution data folder; the default location cannot be used.",
        ["不能把 WSL 直接安装到磁盘根目录，请选择子目录。"] = "WSL cannot be installed directly at a drive root; choose a subfolder.",
        ["Ubuntu {0} 已安装。请点击“打开 Ubuntu 首次设置”创建 Linux 用户。"] = "Ubuntu {0} was installed. Click \"Open Ubuntu setup\" to create a Linux user.",
        ["安装位置：{0}"] = "Install location: {0}",
        ["安装 Ubuntu 失败。"] = "Ubuntu installation failed.",
        ["ESI OpenFOAM 安装失败。"] = "ESI OpenFOAM installation failed.",
        ["OpenFOAM 最终验证通过。"] = "Final OpenFOAM verification passed.",
        ["已在默认算例目录复制 cavity 并成功运行 blockMesh。\n验证算例：{0}"] = "The cavity tutorial was copied to the default case folder and blockMesh succeeded.\nValidation case: {0}",
        ["ParaView 安装失败。"] = "ParaView installation failed.",
        ["{0}已完成。"] = "{0} completed.",
        ["{0}失败。"] = "{0} failed.",
        ["退出代码：{0}"] = "Exit code: {0}",
        ["更新 WSL"] = "Update WSL",
        ["设置 WSL2 为默认版本"] = "Set WSL2 as default",
        ["安装 WSL2"] = "Install WSL2",
        ["启用 Linux 子系统"] = "Enable Linux subsystem",
        ["启用虚拟机平台"] = "Enable virtual machine platform",
        ["未找到 wsl.exe，无法创建共享目录。"] = "wsl.exe was not found; the shared folder cannot be created.",
        ["不能把共享目录直接设为磁盘根目录，请选择子目录。"] = "The shared folder cannot be a drive root; choose a subfolder.",
        ["无法创建 Windows 共享目录。"] = "Could not create the Windows shared folder.",
        ["无法转换为 WSL 路径。"] = "Could not convert the path to WSL format.",
        ["创建 WSL 共享目录失败。"] = "Could not create the WSL shared folder.",
        ["共享目录已可用，但 README.txt 写入失败：{0}"] = "The shared folder is available, but README.txt could not be written: {0}",
        ["Windows：{0}\nWSL：{1}\n当前版本的 run 已指向 Windows 共享目录，并已创建或保留示例算例 cavity。\n\n大规模计算建议复制到 WSL ext4 目录。"] = "Windows: {0}\nWSL: {1}\nThis version's run directory points to the Windows shared folder, and the cavity sample case was created or preserved.\n\nCopy large runs to a WSL ext4 directory.",
        ["创建算例目录和快速启动指令失败。"] = "Could not create case folders and quick launch commands.",
        ["已创建各版本的 $FOAM_RUN 和 src 目录。请重新打开 Ubuntu 终端后使用自定义指令启动。"] = "Created $FOAM_RUN and src folders for each version. Reopen the Ubuntu terminal and use the custom command.",
        ["已创建各版本的 $FOAM_RUN 和 src 目录。\n{0}"] = "Created $FOAM_RUN and src folders for each version.\n{0}",
        ["OpenFOAM 版本“{0}”无效。"] = "OpenFOAM version \"{0}\" is invalid.",
        ["快速启动指令“{0}”无效，只能使用英文字母、数字和下划线，且不能以数字开头。"] = "Quick launch command \"{0}\" is invalid. Use only English letters, digits, and underscores, and do not start with a digit.",
        ["快速启动指令“{0}”重复，请为每个版本使用不同名称。"] = "Quick launch command \"{0}\" is duplicated; use a unique name for each version.",
        ["未找到 wsl.exe，无法创建快速启动指令。"] = "wsl.exe was not found; quick launch commands cannot be created.",
        ["快速启动指令无效。"] = "Invalid quick launch command.",
        ["没有可创建的快速启动指令。"] = "There are no quick launch commands to create.",
        ["CPU 数量必须在 1 到 {0} 之间。"] = "CPU count must be between 1 and {0}.",
        ["无法启动进程：{0}"] = "Could not start process: {0}",
        ["无法启动提权进程：{0}"] = "Could not start elevated process: {0}",
        ["OFLauncher Windows / WSL OpenFOAM 共享算例目录"] = "OFLauncher Windows / WSL OpenFOAM shared case folder",
        ["Windows 路径：{0}"] = "Windows path: {0}",
        ["WSL 路径：{0}（实际为各版本的 FOAM_RUN）"] = "WSL path: {0} (the actual FOAM_RUN for each version)",
        ["启动 OpenFOAM：wsl -d {0} -- openfoam{1}"] = "Start OpenFOAM: wsl -d {0} -- openfoam{1}",
        ["进入示例：cd $FOAM_RUN/cavity"] = "Open the sample: cd $FOAM_RUN/cavity",
        ["运行示例：icoFoam"] = "Run the sample: icoFoam",
        ["说明：/mnt 共享目录适合交换算例和结果。大规模计算建议复制到 WSL ext4 家目录，以获得更好的文件系统性能。"] = "Note: /mnt shared folders are suitable for exchanging cases and results. Copy large runs into the WSL ext4 home directory for better file-system performance.",
        ["正在联网读取 ESI 官方 Ubuntu 包索引…"] = "Reading the official ESI Ubuntu package index...",
        ["Ubuntu 目标发现：{0}。"] = "Ubuntu targets discovered: {0}.",
        ["Ubuntu {0}（{1}）"] = "Ubuntu {0} ({1})",
        ["Ubuntu 目标发现失败：{0}"] = "Ubuntu target discovery failed: {0}",
        ["已加载 Ubuntu {0}（{1}）索引，发现 {2} 个 ESI 版本。"] = "Loaded the Ubuntu {0} ({1}) index and found {2} ESI versions.",
        ["Ubuntu {0} 索引加载失败：{1}"] = "Failed to load the Ubuntu {0} index: {1}",
        ["在线版本目录不可用，尝试读取本地缓存。"] = "The online catalog is unavailable; trying the local cache.",
        ["已读取本地版本缓存：{0} 个版本。"] = "Loaded the local version cache: {0} versions.",
        ["无法连接 ESI 官方包仓库，且没有可用的本地缓存。"] = "Could not connect to the official ESI package repository, and no local cache is available.",
        ["没有找到同时存在于 ESI 仓库、Ubuntu 官方版本目录和 WSL 在线列表中的 Ubuntu 环境。"] = "No Ubuntu environment was found in the ESI repository, official Ubuntu version catalog, and online WSL list at the same time.",
        ["Microsoft 官方 WSL 发行版清单中未找到可安装的 Ubuntu 发行版。"] = "No installable Ubuntu distribution was found in Microsoft's official WSL distribution list.",
        ["[OFLauncher] 更新 Ubuntu 软件索引..."] = "[OFLauncher] Updating Ubuntu package indexes...",
        ["[OFLauncher] 安装仓库依赖..."] = "[OFLauncher] Installing repository dependencies...",
        ["[OFLauncher] 添加 ESI OpenFOAM 官方签名密钥..."] = "[OFLauncher] Adding the official ESI OpenFOAM signing key...",
        ["[OFLauncher] 无法确认 Ubuntu 版本代号，安装中止。"] = "[OFLauncher] Could not determine the Ubuntu codename; installation aborted.",
        ["[OFLauncher] 添加 apt 仓库：{0}/{1}"] = "[OFLauncher] Adding apt repository: {0}/{1}",
        ["[OFLauncher] 刷新 ESI 软件索引..."] = "[OFLauncher] Refreshing the ESI package index...",
        ["[OFLauncher] 安装 ESI OpenFOAM v{0}（default 组件）..."] = "[OFLauncher] Installing ESI OpenFOAM v{0} (default components)...",
        ["[OFLauncher] ESI OpenFOAM v{0} 安装完成。"] = "[OFLauncher] ESI OpenFOAM v{0} installation completed.",
        ["[OFLauncher] 未找到 OpenFOAM 安装目录：{0}"] = "[OFLauncher] OpenFOAM installation folder not found: {0}",
        ["[OFLauncher] 无法读取有效的 FOAM_RUN。"] = "[OFLauncher] Could not read a valid FOAM_RUN.",
        ["[OFLauncher] 未找到 cavity 的 blockMeshDict。"] = "[OFLauncher] Could not find the cavity blockMeshDict.",
        ["[OFLauncher] {0} 已存在且不是 OFLauncher 验证算例，拒绝覆盖。"] = "[OFLauncher] {0} already exists and is not an OFLauncher verification case; refusing to overwrite it.",
        ["[OFLauncher] 已复制 cavity 到 {0}"] = "[OFLauncher] Copied cavity to {0}",
        ["[OFLauncher] 已在 OpenFOAM v{0} 环境中启动 blockMesh..."] = "[OFLauncher] Started blockMesh in the OpenFOAM v{0} environment...",
        ["[OFLauncher] 未检测到已安装的 ESI OpenFOAM。"] = "[OFLauncher] No installed ESI OpenFOAM was detected.",
        ["[OFLauncher] 操作失败，已恢复 .bashrc。"] = "[OFLauncher] The operation failed; .bashrc was restored.",
        ["[OFLauncher] 已备份 .bashrc：{0}"] = "[OFLauncher] Backed up .bashrc to {0}",
        ["[OFLauncher] 版本 v{0} 缺少快速启动指令。"] = "[OFLauncher] Version v{0} is missing its quick-launch command.",
        ["[OFLauncher] 创建快速启动指令：{0} → v{1}"] = "[OFLauncher] Creating quick-launch command: {0} → v{1}",
        ["[OFLauncher] 无法读取 OpenFOAM v{0} 的用户目录配置。"] = "[OFLauncher] Could not read the user-directory configuration for OpenFOAM v{0}.",
        ["[OFLauncher] 已创建 v{0} 算例目录和 src 目录。"] = "[OFLauncher] Created the run and src folders for v{0}.",
        ["[OFLauncher] 验证失败：{0} 的 foamVersion 输出为 {1}"] = "[OFLauncher] Verification failed: foamVersion for {0} returned {1}",
        ["[OFLauncher] {0} 已指向其他目录：{1}"] = "[OFLauncher] {0} already points to another folder: {1}",
        ["[OFLauncher] {0} 已存在且不是目录，拒绝覆盖。"] = "[OFLauncher] {0} already exists and is not a folder; refusing to overwrite it.",
        ["[OFLauncher] {0} 已存在且包含文件；为避免覆盖算例，未改为共享目录。"] = "[OFLauncher] {0} already exists and contains files; it was not changed to a shared folder to avoid overwriting cases.",
        ["[OFLauncher] 已将空 run 目录改为共享链接：{0}"] = "[OFLauncher] Converted the empty run folder to a shared link: {0}",
        ["[OFLauncher] 已创建 WSL 共享链接：{0}"] = "[OFLauncher] Created the WSL shared link: {0}",
        ["[OFLauncher] 已复制教程算例到 {0}/cavity"] = "[OFLauncher] Copied the tutorial case to {0}/cavity",
        ["[OFLauncher] 未找到可复制教程，仅创建共享目录。"] = "[OFLauncher] No tutorial case was found to copy; only the shared folder was created.",
        ["[OFLauncher] Windows 共享目录：{0}"] = "[OFLauncher] Windows shared folder: {0}",
        ["[OFLauncher] WSL 运行目录：{0}"] = "[OFLauncher] WSL run folder: {0}",
        ["读取本地版本缓存失败：{0}"] = "Could not read the local version cache: {0}",
        ["已优先读取本地版本缓存（{0}），正在后台检查更新。"] = "Loaded the local version cache ({0}); checking for updates in the background.",
        ["在线目录暂不可用，继续使用当前本地目录。"] = "The online catalog is temporarily unavailable; continuing with the current local catalog.",
        ["正在后台刷新 ESI 版本目录…"] = "Refreshing the ESI version catalog in the background...",
        ["后台刷新未获得新目录，继续使用本地缓存。"] = "The background refresh did not download a new catalog; continuing with the local cache.",
        ["版本目录后台刷新完成。"] = "Background catalog refresh completed.",
        ["版本目录后台刷新失败，继续使用本地缓存：{0}"] = "Background catalog refresh failed; continuing with the local cache: {0}",
        ["当前选择 ESI OpenFOAM v{0}；当前 Ubuntu 目标：{1}；可用环境：{2}。"] = "Selected ESI OpenFOAM v{0}; Ubuntu target: {1}; available environments: {2}.",
        ["检测到 WSL 命令，但默认版本不是 WSL2。将只切换默认版本，不会重复下载 WSL 更新。"] = "WSL is present, but the default version is not WSL2. Only the default version will be switched; WSL will not be downloaded again.",
        ["切换为 WSL2"] = "Switch to WSL2",
        ["正在检查共享目录"] = "Checking the shared folder",
        ["检测只在进入此步骤时执行，不影响启动速度。"] = "This check runs only when you enter this step and does not delay startup.",
        ["正在检查已安装版本"] = "Checking installed versions",
        ["正在全面检测共享目录和快速启动状态…"] = "Running a full check of shared folders and quick-launch configuration...",
        ["正在检查共享算例目录…"] = "Checking the shared case folder...",
        ["共享目录检查失败：{0}"] = "Shared folder check failed: {0}",
        ["正在检查 OpenFOAM 快速启动配置…"] = "Checking the OpenFOAM quick-launch configuration...",
        ["快速启动检查失败：{0}"] = "Quick-launch check failed: {0}",
        ["共享目录已创建，但立即重新检测失败：{0}"] = "The shared folder was created, but the immediate re-check failed: {0}",
        ["快速启动已创建，但立即重新检测失败：{0}"] = "Quick launch was created, but the immediate re-check failed: {0}",
        ["OpenFOAM 版本或仓库地址包含不允许的字符。"] = "The OpenFOAM version or repository address contains characters that are not allowed.",
        ["启用或切换 WSL2"] = "Enable or switch WSL2",
        ["此操作需要 Windows 管理员权限，可能还需要重启电脑。已可用的 WSL 不会重复下载更新。\n\n是否继续？"] = "This requires Windows administrator rights and may require a restart. An available WSL installation will not be downloaded again.\n\nContinue?",
        ["正在启用或切换 WSL2…"] = "Enabling or switching WSL2...",
        ["网络请求超时。"] = "The network request timed out.",
        ["Ubuntu {0} 索引加载超时。"] = "Loading the Ubuntu {0} package index timed out.",
        ["命令执行超时：{0}"] = "Command timed out: {0}",
        ["WSL 已可用，并已确认 WSL2 为默认版本。"] = "WSL is available and WSL2 is confirmed as the default version.",
        ["WSL 安装位置无效"] = "Invalid WSL installation location",
        ["将从 Ubuntu 官方或国内镜像下载官方 .wsl 镜像，校验 SHA256 后安装 {0}。\n如果镜像下载失败，将回退到 Microsoft Store 下载。\n\n安装位置：{1}\n\n是否继续？"] = "The official .wsl image will be downloaded from Ubuntu or a domestic mirror, verified with SHA256, and then used to install {0}.\nIf the mirror download fails, OFLauncher will fall back to Microsoft Store.\n\nInstall location: {1}\n\nContinue?",
        ["正在下载并安装 {0}…"] = "Downloading and installing {0}...",
        ["正在读取微软官方 WSL 发行版清单…"] = "Reading Microsoft's official WSL distribution manifest...",
        ["已找到官方 WSL 镜像：{0}，SHA256：{1}"] = "Official WSL image found: {0}; SHA256: {1}",
        ["Ubuntu WSL 镜像下载进度：{0}%（{1:0.0} MB / {2:0.0} MB）"] = "Ubuntu WSL image download: {0}% ({1:0.0} MB / {2:0.0} MB)",
        ["Ubuntu WSL 镜像已下载 {0:0.0} MB"] = "Ubuntu WSL image downloaded: {0:0.0} MB",
        ["镜像下载失败，回退到 Microsoft Store 安装路径。"] = "The image download failed; falling back to Microsoft Store installation.",
        ["镜像校验通过，正在通过 wsl --install --from-file 安装…"] = "Image verification passed; installing with wsl --install --from-file...",
        ["本地镜像安装准备失败：{0}"] = "Local image installation setup failed: {0}",
        ["回退到 Microsoft Store 安装路径。"] = "Falling back to Microsoft Store installation.",
        ["无法删除已校验的临时镜像：{0}"] = "Could not delete the verified temporary image: {0}",
        ["微软 WSL 发行版清单格式无效。"] = "Microsoft's WSL distribution manifest has an invalid format.",
        ["微软官方清单中没有找到 {0} 的 amd64 WSL 镜像。"] = "Microsoft's official manifest does not contain an amd64 WSL image for {0}.",
        ["Ubuntu WSL 镜像已下载并通过 SHA256 校验。"] = "The Ubuntu WSL image is already downloaded and passed SHA256 verification.",
        ["正在从 {0} 下载 Ubuntu WSL 镜像…"] = "Downloading the Ubuntu WSL image from {0}...",
        ["{0} 返回的文件 SHA256 不匹配。"] = "The file returned by {0} has a mismatched SHA256.",
        ["Ubuntu WSL 镜像下载完成，SHA256 校验通过。"] = "Ubuntu WSL image download completed and passed SHA256 verification.",
        ["{0} 下载超时。"] = "Download from {0} timed out.",
        ["{0} 下载失败：{1}"] = "Download from {0} failed: {1}",
        ["Ubuntu WSL 镜像下载失败。"] = "Ubuntu WSL image download failed.",
        ["读取微软 WSL 发行版清单超时，尝试使用本地缓存。"] = "Reading Microsoft's WSL distribution manifest timed out; trying the local cache.",
        ["读取微软 WSL 发行版清单失败，尝试使用本地缓存：{0}"] = "Reading Microsoft's WSL distribution manifest failed; trying the local cache: {0}",
        ["无法读取微软 WSL 发行版清单。"] = "Could not read Microsoft's WSL distribution manifest.",
        ["已选择响应最快的 Ubuntu 镜像：{0}"] = "Selected the fastest-responding Ubuntu mirror: {0}",
        ["已优先选择国内 Ubuntu 镜像：{0}"] = "Selected the preferred domestic Ubuntu mirror: {0}",
        ["国内 Ubuntu 镜像不可用，回退响应最快的其他镜像：{0}"] = "Domestic Ubuntu mirrors are unavailable; falling back to the fastest other mirror: {0}",
        ["Ubuntu WSL 镜像文件不存在。"] = "The Ubuntu WSL image file does not exist.",
        ["Ubuntu {0} 已从本地校验镜像安装。请点击“打开 Ubuntu 首次设置”创建 Linux 用户。"] = "Ubuntu {0} was installed from a verified local image. Click 'Open Ubuntu setup' to create a Linux user.",
        ["从本地镜像安装 Ubuntu 失败。"] = "Ubuntu installation from the local image failed.",
        ["正在读取当前 OpenFOAM 版本的 WSL 运行目录配置。"] = "Reading the WSL run-folder configuration for the selected OpenFOAM version.",
        ["正在读取 WSL 中已安装的 OpenFOAM 版本和快速启动配置。"] = "Reading installed OpenFOAM versions and quick-launch configuration from WSL.",
        ["无法写入 WSL 发行版清单缓存：{0}"] = "Could not write the WSL distribution manifest cache: {0}",
        ["BRASAVAN 加速清单"] = "BRASAVAN accelerated manifest",
        ["微软官方清单"] = "official Microsoft manifest",
        ["已从{0}读取 Ubuntu WSL 镜像信息。"] = "Loaded Ubuntu WSL image information from {0}.",
        ["{0}请求超时。"] = "Request to {0} timed out.",
        ["读取{0}失败：{1}"] = "Could not read {0}: {1}",
        ["在线 Ubuntu WSL 清单不可用，尝试使用本地缓存。"] = "The online Ubuntu WSL manifest is unavailable; trying the local cache.",
        ["无法读取 Ubuntu WSL 发行版清单。"] = "Could not read the Ubuntu WSL distribution manifest.",
        ["WSL2 配置流程结束，请查看结果。"] = "The WSL2 configuration step finished; review the result.",
        ["Windows 功能已启用，但必须重启电脑后才能继续安装 WSL2。"] = "The Windows features are enabled, but Windows must be restarted before WSL2 installation can continue.",
        ["WSL2 所需 Windows 功能已启用，但操作尚未完成。"] = "The Windows features required by WSL2 are enabled, but the operation is not complete yet.",
        ["请重启 Windows 后重新打开 OFLauncher，再继续安装 WSL2。"] = "Restart Windows, reopen OFLauncher, and continue installing WSL2.",
        ["WSL 运行时已安装，但必须重启电脑后才能继续。"] = "The WSL runtime is installed, but Windows must be restarted before continuing.",
        ["WSL 运行时安装完成，但操作尚未全部完成。"] = "The WSL runtime installation completed, but the full operation is not complete yet.",
        ["请重启 Windows 后重新打开 OFLauncher，再继续设置 WSL2。"] = "Restart Windows, reopen OFLauncher, and continue setting up WSL2.",
        ["{0}\n\n{1}\n\n是否立即重启 Windows？重启后请重新打开 OFLauncher。"] = "{0}\n\n{1}\n\nRestart Windows now? Reopen OFLauncher after the restart.",
        ["需要重启 Windows"] = "Windows restart required",
        ["电脑将在 5 秒内重启。"] = "The computer will restart in 5 seconds.",
        ["正在联网检查 OpenFOAM 版本目录…"] = "Checking the OpenFOAM version catalog online...",
        ["BRASAVAN 加速目录不可用，尝试官方 ESI 源…"] = "The BRASAVAN accelerated catalog is unavailable; trying the official ESI sources...",
        ["BRASAVAN 加速目录格式无效。"] = "The BRASAVAN accelerated catalog has an invalid format.",
        ["已从 BRASAVAN 加速目录加载 {0} 个 OpenFOAM 版本。"] = "Loaded {0} OpenFOAM versions from the BRASAVAN accelerated catalog.",
        ["读取 BRASAVAN 加速目录失败：{0}"] = "Could not read the BRASAVAN accelerated catalog: {0}",
        ["WSL 安装包 Authenticode 校验失败，回退 Windows 官方安装命令：{0}"] = "WSL package Authenticode verification failed; falling back to the official Windows install command: {0}",
        ["WSL 安装包 Authenticode 校验通过。"] = "WSL package Authenticode verification passed.",
        ["未找到 Windows PowerShell，无法校验 WSL 安装包签名。"] = "Windows PowerShell was not found, so the WSL package signature cannot be verified.",
        ["WSL 安装包 Authenticode 校验失败。"] = "WSL package Authenticode verification failed.",
        ["正在通过自有 OpenFOAM 镜像安装 v{0}…"] = "Installing OpenFOAM v{0} from the BRASAVAN mirror...",
        ["自有 OpenFOAM 镜像安装失败，回退官方 ESI 源：{0}"] = "Installation from the BRASAVAN OpenFOAM mirror failed; falling back to the official ESI source: {0}",
        ["正在启用 WSL2 所需的 Windows 功能…"] = "Enabling the Windows features required by WSL2...",
        ["启用 Linux 子系统失败。"] = "Failed to enable the Linux subsystem.",
        ["启用虚拟机平台失败。"] = "Failed to enable the virtual machine platform.",
        ["正在检测国内 WSL 镜像可用性…"] = "Checking domestic WSL mirror availability...",
        ["正在安装 WSL 运行时…"] = "Installing the WSL runtime...",
        ["WSL 运行时下载进度：{0}%（{1:0.0} MB / {2:0.0} MB）"] = "WSL runtime download: {0}% ({1:0.0} MB / {2:0.0} MB)",
        ["WSL 运行时安装完成，请重启 Windows 后继续。"] = "The WSL runtime installation completed. Restart Windows to continue.",
        ["WSL 运行时已安装，并已设置 WSL2 为默认版本。"] = "The WSL runtime is installed and WSL2 is now the default version.",
        ["WSL MSI 安装失败（退出代码 {0}），回退 Windows 官方安装命令。"] = "WSL MSI installation failed (exit code {0}); falling back to the official Windows install command.",
        ["WSL 运行时下载失败，回退 Windows 官方安装命令：{0}"] = "WSL runtime download failed; falling back to the official Windows install command: {0}",
        ["WSL 镜像不可用，回退 Windows 官方安装命令。"] = "The WSL mirror is unavailable; falling back to the official Windows install command.",
        ["WSL 镜像清单格式无效。"] = "The WSL mirror manifest has an invalid format.",
        ["自有 CDN"] = "BRASAVAN CDN",
        ["官方 GitHub"] = "Official GitHub",
        ["WSL 镜像和官方 GitHub 均无法测速。"] = "Neither the BRASAVAN mirror nor official GitHub could be speed-tested.",
        ["WSL 下载线路：{0}。"] = "Selected WSL download route: {0}.",
        ["WSL 下载线路：官方 GitHub（优先节省服务器流量）。"] = "Selected WSL download route: official GitHub (server traffic preferred to be saved).",
        ["官方 GitHub 不可用，回退国内 WSL 镜像。"] = "Official GitHub is unavailable; falling back to the domestic WSL mirror.",
        ["WSL 下载线路：自有 CDN（官方源失败回退）。"] = "Selected WSL download route: BRASAVAN CDN (fallback after official source failure).",
        ["优先使用 CFDEM 国内镜像安装 OpenFOAM v{0}…"] = "Installing OpenFOAM v{0} from the CFDEM domestic mirror first...",
        ["CFDEM 国内镜像安装失败，尝试 ESI 官方源：{0}"] = "CFDEM domestic mirror installation failed; trying the official ESI source: {0}",
        ["ESI 官方源安装失败，尝试 BRASAVAN 自建镜像：{0}"] = "Official ESI installation failed; trying the BRASAVAN self-hosted mirror: {0}",
        ["BRASAVAN 国内镜像安装失败：{0}"] = "BRASAVAN domestic mirror installation failed: {0}",
        ["自有 OpenFOAM CDN"] = "BRASAVAN OpenFOAM CDN",
        ["官方 SourceForge"] = "Official SourceForge",
        ["自有 OpenFOAM 镜像没有 {0} / v{1}，使用官方 ESI 源。"] = "The BRASAVAN OpenFOAM mirror does not contain {0} / v{1}; using the official ESI source.",
        ["OpenFOAM 镜像清单缺少必需包 openfoam-selector，使用官方 ESI 源。"] = "The OpenFOAM mirror manifest is missing the required openfoam-selector package; using the official ESI source.",
        ["OpenFOAM 镜像文件缺失：{0}。使用官方 ESI 源。"] = "OpenFOAM mirror files are missing: {0}. Using the official ESI source.",
        ["OpenFOAM 镜像完整性校验通过，共 {0} 个包。"] = "OpenFOAM mirror integrity check passed for {0} packages.",
        ["OpenFOAM 镜像和官方源均无法测速，使用官方 ESI 源。"] = "Neither the OpenFOAM mirror nor the official source could be speed-tested; using the official ESI source.",
        ["OpenFOAM 下载线路：{0}。"] = "Selected OpenFOAM download route: {0}.",
        ["OpenFOAM 下载线路：自有 CDN（国内源优先）。"] = "Selected OpenFOAM download route: BRASAVAN CDN (domestic source preferred).",
        ["国内 OpenFOAM 镜像不可用，使用官方 ESI 源。"] = "The domestic OpenFOAM mirror is unavailable; using the official ESI source.",
        ["WSL 运行时安装包已缓存并通过校验。"] = "The WSL runtime package is cached and verified.",
        ["正在从 {0} 下载 WSL 运行时…"] = "Downloading the WSL runtime from {0}...",
        ["{0} 返回的 WSL 文件 SHA256 不匹配。"] = "The WSL file returned by {0} has a mismatched SHA256.",
        ["WSL 运行时安装包下载完成，SHA256 校验通过。"] = "WSL runtime download completed and passed SHA256 verification.",
        ["{0} 下载 WSL 运行时超时。"] = "WSL runtime download from {0} timed out.",
        ["{0} 下载 WSL 运行时失败：{1}"] = "WSL runtime download from {0} failed: {1}",
        ["WSL 运行时安装包下载失败。"] = "WSL runtime package download failed.",
        ["{0} 测速失败：HTTP {1}"] = "Speed test failed for {0}: HTTP {1}",
        ["{0} 测速失败：没有收到数据。"] = "Speed test failed for {0}: no data received.",
        ["{0} 测速：{1:0.0} MB/s，耗时 {2:0} ms。"] = "Speed test for {0}: {1:0.0} MB/s in {2:0} ms.",
        ["{0} 测速失败：{1}"] = "Speed test failed for {0}: {1}",
        ["WSL 安装包大小不匹配：应为 {0}，实际为 {1}。"] = "WSL package size mismatch: expected {0}, got {1}.",
        ["镜像清单内容为空。"] = "The mirror manifest is empty.",
        ["读取 WSL 镜像清单失败：{0}"] = "Could not read the WSL mirror manifest: {0}",
        ["读取 OpenFOAM 镜像清单失败：{0}"] = "Could not read the OpenFOAM mirror manifest: {0}",
        ["[OFLauncher] 更新 Ubuntu 软件索引（清华镜像）..."] = "[OFLauncher] Updating Ubuntu package indexes (Tsinghua mirror)...",
        ["[OFLauncher] 刷新 Ubuntu 与 ESI 软件索引（清华镜像）..."] = "[OFLauncher] Refreshing Ubuntu and ESI package indexes (Tsinghua mirror)...",
        ["[OFLauncher] 刷新 Ubuntu 与 ESI 软件索引（默认源）..."] = "[OFLauncher] Refreshing Ubuntu and ESI package indexes (default sources)...",
        ["[OFLauncher] 清华 Ubuntu 镜像不可用，回退发行版默认源..."] = "[OFLauncher] The Tsinghua Ubuntu mirror is unavailable; falling back to the distribution's default sources...",
        ["[OFLauncher] 清华 Ubuntu 镜像安装依赖失败，回退发行版默认源..."] = "[OFLauncher] Installing dependencies from the Tsinghua Ubuntu mirror failed; falling back to the distribution's default sources...",
        ["[OFLauncher] 清华 Ubuntu 镜像刷新失败，回退发行版默认源..."] = "[OFLauncher] Refreshing the Tsinghua Ubuntu mirror failed; falling back to the distribution's default sources...",
        ["[OFLauncher] 清华镜像安装未完成，回退发行版默认源继续..."] = "[OFLauncher] The Tsinghua mirror installation did not complete; continuing with the distribution's default sources..."
    };
    /// <summary>
    /// Matches placeholders made of digits in braces, such as {0} or {12}, with any alignment or
    /// format suffix, such as {1:0.#}. The group holds the index alone.
    /// </summary>
    private static readonly Regex PlaceholderPattern = new("\\{(\\d+)(?:[,:][^}]*)?\\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Holds one compiled template. Pattern matches a whole formatted message in the source
    /// language, naming each placeholder's capture "p" plus its index. PlaceholderIndexes lists
    /// each distinct index once, in first-seen order. TargetTemplate is the other language's string
    /// from the same table pair and keeps its own format suffixes. LiteralLength counts the source
    /// characters outside placeholders and only decides the order in which rules are tried.
    /// </summary>
    private sealed record TranslationRule(
        Regex Pattern,
        int[] PlaceholderIndexes,
        string TargetTemplate,
        int LiteralLength);

    /// <summary>
    /// Chinese-to-English rules, built on the first TranslateLogMessage call that needs them,
    /// because building compiles one Regex per table pair with a placeholder and T never uses them.
    /// Lazy's default mode runs the factory only once, even if several threads make the first call
    /// together. The table is not written after initialization, so the built list stays in step
    /// with it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TranslationRule>> ChineseToEnglishRules =
        new(() => BuildTranslationRules(fromEnglish: false));

    /// <summary>
    /// English-to-Chinese counterpart of the list above, with its own Lazy. Translating in one
    /// direction never builds the other direction's regexes.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TranslationRule>> EnglishToChineseRules =
        new(() => BuildTranslationRules(fromEnglish: true));

    /// <summary>
    /// Display language for T. It starts false, so T returns the Chinese source until
    /// ToggleLanguage runs. T reads it on every call, so strings formatted before a toggle keep
    /// their old language until they are produced again. TranslateLogMessage ignores this flag and
    /// takes its direction from its own parameter.
    /// </summary>
    public static bool IsEnglish { get; private set; }

    /// <summary>
    /// Produces display text from a Chinese source string. With English on, an exact table entry
    /// replaces the source; with English off, or when no entry exists, the Chinese text is used as
    /// is. Arguments are then inserted with the current culture. Example: with English on, T("{0}
    /// 核", 8) finds "{0} cores" and returns "8 cores"; with English off it returns "8 核". A
    /// template index at or past args.Length throws FormatException out of this method, since
    /// nothing here catches it.
    /// </summary>
    public static string T(string sourceText, params object[] args)
    {
        // Defaulting to the source means a missing entry shows the Chinese text rather than an
        // empty or null string.
        var translated = sourceText;
        if (IsEnglish
            && English.TryGetValue(sourceText, out var englishText))
        {
            translated = englishText;
        }
        else if (IsEnglish
                 && sourceText.EndsWith(" 尚未完成首次 Linux 用户设置。", StringComparison.Ordinal))
        {
            // Handles a source in which the name was filled in before the call, so the whole
            // string is no longer a table key. The text before the suffix is kept unchanged.
            // Example: "Foo 尚未完成首次 Linux 用户设置。" becomes "Foo has not completed first-time Linux
            // user setup.". The EndsWith test guarantees the suffix is present, so the ^Length
            // slice removes exactly it.
            translated = sourceText[..^" 尚未完成首次 Linux 用户设置。".Length]
                         + " has not completed first-time Linux user setup.";
        }

        // With no arguments, the text skips string.Format, so its braces are never parsed and a
        // template called without args comes back with "{0}" still visible. With arguments,
        // CurrentCulture formats numbers. Example: "{4:0.#}" given 15.64 yields "15.6" where the
        // decimal separator is a period and "15,6" where it is a comma.
        return args.Length == 0
            ? translated
            : string.Format(CultureInfo.CurrentCulture, translated, args);
    }

    /// <summary>
    /// Flips the flag rather than setting it, so two calls return to the starting language. Nothing
    /// else is refreshed here; text already shown changes only when callers fetch it through T
    /// again.
    /// </summary>
    public static void ToggleLanguage()
    {
        IsEnglish = !IsEnglish;
    }

    /// <summary>
    /// Rewrites an already-formatted message into the other language: fromEnglish false turns
    /// Chinese into English, and true turns English into Chinese. Steps run in this order: empty
    /// input, a no-CJK shortcut for Chinese input, an exact match (key lookup or value scan), and
    /// then the first regex rule that matches the whole text. The values a matching rule captures
    /// are translated by recursive calls in the same direction. Anything that still does not match
    /// is returned as given.
    /// </summary>
    public static string TranslateLogMessage(string text, bool fromEnglish)
    {
        // Null and empty input come back unchanged, so a null message stays null instead of
        // failing in ContainsCjkText.
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Text with no character in the CJK range cannot be one of the Chinese templates, so it is
        // returned at once. This also ends the recursion for captured values such as numbers or
        // paths: "10" comes back as "10" without any rule being tried.
        if (!fromEnglish && !ContainsCjkText(text))
        {
            return text;
        }

        // A direct key lookup covers every message without placeholders before the slower rule
        // scan runs. A plain entry comes straight back, for example "下一步" returns "Next".
        if (!fromEnglish && English.TryGetValue(text, out var exactEnglish))
        {
            return exactEnglish;
        }

        // English values are not keyed, so the reverse exact match walks every pair and returns
        // the first key whose value equals the text. When several keys share a value, only one of
        // those Chinese keys is ever produced, so "Skipped (optional)" maps back to a single key.
        // This direction has no shortcut like the CJK test, so each recursive call on a captured
        // value also runs this full scan.
        if (fromEnglish)
        {
            foreach (var pair in English)
            {
                if (pair.Value.Equals(text, StringComparison.Ordinal))
                {
                    return pair.Key;
                }
            }
        }

        // Rules are sorted by literal length, and the first one that matches decides the result.
        // Example: "CPU 4 核 · 内存 8 GB · Swap 2 GB" also fits the short "{0} GB" rule, with "CPU 4
        // 核 · 内存 8" as its capture. The full template has 26 literal characters against 3, so it
        // is tried first and yields "CPU 4 cores · memory 8 GB · swap 2 GB".
        foreach (var rule in fromEnglish ? EnglishToChineseRules.Value : ChineseToEnglishRules.Value)
        {
            // Each pattern is anchored at both ends, so a rule applies only when the entire
            // message has the template's shape. A rule that fits just part of the text fails here,
            // and the next rule is tried.
            var match = rule.Pattern.Match(text);
            if (!match.Success)
            {
                continue;
            }

            // The array is sized by the largest index, not by the number of indexes, so each
            // capture lands at its own position. An index the source never uses stays null, and
            // string.Format writes null as an empty string. Example: a rule with indexes 0 and 2
            // gets an array of three elements.
            var arguments = new object[rule.PlaceholderIndexes.Max() + 1];
            foreach (var index in rule.PlaceholderIndexes)
            {
                // Each captured value goes back through this method, so nested table text is
                // translated too. Example: "安装 WSL2已完成。" matches "{0}已完成。" with p0 = "安装 WSL2",
                // which becomes "Install WSL2", giving "Install WSL2 completed.". Numbers and
                // paths pass through unchanged. If an index appears twice in a source template,
                // the regex repeats the group name, and .NET returns that group's last capture.
                arguments[index] = TranslateLogMessage(match.Groups[$"p{index}"].Value, fromEnglish);
            }

            try
            {
                // The target keeps its format suffixes, but every argument here is a string, and
                // strings ignore them. For example, "{1:0.#}" receiving "15.64" prints "15.64"
                // exactly as captured.
                return string.Format(CultureInfo.CurrentCulture, rule.TargetTemplate, arguments);
            }
            catch (FormatException)
            {
                // A formatting failure returns the input unchanged instead of trying a later rule.
                // Once a rule matches, no other rule is consulted.
                return text;
            }
        }

        if (!fromEnglish && text.EndsWith(" 尚未完成首次 Linux 用户设置。", StringComparison.Ordinal))
        {
            return text[..^" 尚未完成首次 Linux 用户设置。".Length] +
                   " has not completed first-time Linux user setup.";
        }

        if (fromEnglish && text.EndsWith(
                " has not completed first-time Linux user setup.",
                StringComparison.Ordinal))
        {
            return text[..^" has not completed first-time Linux user setup.".Length] +
                   " 尚未完成首次 Linux 用户设置。";
        }

        // Reached when there is no exact match and no rule matches. A Chinese message that is not
        // in the table comes back unchanged, still in its original language.
        return text;
    }

    public static bool ContainsCjkText(string text)
    {
        // Counts as CJK any character from U+3400 to U+9FFF, the range covering CJK Extension A
        // and the unified ideographs. Full-width punctuation such as "：" (U+FF1A) and "。" (U+3002)
        // falls outside it, so a string of only such punctuation reports false. Examples: "v10"
        // gives false and "已安装" gives true. The empty string gives false; null throws when Any
        // enumerates it.
        return text.Any(character => character is >= '\u3400' and <= '\u9FFF');
    }

    /// <summary>
    /// Turns each table pair whose source side contains a brace into an anchored regex with one
    /// named capture per placeholder. The other side of the pair becomes the output template. Pairs
    /// without a brace are skipped because the exact matches already cover them. Example: "Ubuntu
    /// {0}（{1}）" becomes ^Ubuntu\ (?&lt;p0&gt;.*?)（(?&lt;p1&gt;.*?)）$ with indexes [0, 1], literal
    /// length 9 and target "Ubuntu {0} ({1})". "Ubuntu X（y）" then translates to "Ubuntu X (y)".
    /// </summary>
    private static IReadOnlyList<TranslationRule> BuildTranslationRules(bool fromEnglish)
    {
        var rules = new List<TranslationRule>();
        foreach (var pair in English)
        {
            // The direction picks the side that is parsed: Chinese keys for Chinese-to-English and
            // English values for the reverse. The opposite side becomes the template that
            // string.Format fills.
            var source = fromEnglish ? pair.Value : pair.Key;
            // Only the presence of a '{' is tested here; the placeholders themselves are located
            // by PlaceholderPattern below.
            if (!source.Contains('{'))
            {
                continue;
            }

            var target = fromEnglish ? pair.Key : pair.Value;
            // The ^ here and the $ appended after the suffix keep a template from matching inside
            // a longer message.
            var pattern = new StringBuilder("^");
            var placeholderIndexes = new List<int>();
            var position = 0;
            var literalLength = 0;

            // Walks the placeholders from left to right, and each one closes off the literal text
            // before it. Alignment and format parts such as ":0.#" are consumed together with the
            // placeholder and never enter the regex. "{4:0.#} GB" therefore captures whatever text
            // stands in that position.
            foreach (Match placeholder in PlaceholderPattern.Matches(source))
            {
                var literal = source[position..placeholder.Index];
                // Regex.Escape neutralizes characters such as '.', '(', '?', '$', spaces and
                // newlines. "$FOAM_RUN" inside a template is therefore matched as literal text,
                // not as an end anchor.
                pattern.Append(Regex.Escape(literal));
                // Counts characters, not bytes, so a Chinese character adds one, just like a Latin
                // letter.
                literalLength += literal.Length;

                // Group 1 of PlaceholderPattern holds only digits, so this parse sees a plain
                // number. InvariantCulture keeps the parse independent of the current culture.
                var index = int.Parse(placeholder.Groups[1].Value, CultureInfo.InvariantCulture);
                // The lazy .*? lets the literal that follows decide where a capture ends, while
                // the ^…$ anchors make the engine backtrack until the whole text fits. The group
                // name "p" plus the index is what TranslateLogMessage reads back.
                pattern.Append("(?<p").Append(index).Append(">.*?)");
                // An index used twice is recorded once, so the argument array receives one
                // translated value per index.
                if (!placeholderIndexes.Contains(index))
                {
                    placeholderIndexes.Add(index);
                }

                // Moves past the whole placeholder, including any format suffix, so the next
                // literal slice starts right after the closing brace.
                position = placeholder.Index + placeholder.Length;
            }

            // The text after the last placeholder. For "{0} GB" this is " GB"; for "日志：{0}" it is
            // empty and adds nothing to the pattern.
            var suffix = source[position..];
            pattern.Append(Regex.Escape(suffix));
            pattern.Append('$');
            literalLength += suffix.Length;

            // Singleline lets '.' match newlines, so a capture can span line breaks in multi-line
            // templates. The pattern, distinct indexes, opposite-language template and literal
            // count are stored together for later matching and ordering.
            rules.Add(new TranslationRule(
                new Regex(
                    pattern.ToString(),
                    RegexOptions.Singleline | RegexOptions.CultureInvariant),
                placeholderIndexes.ToArray(),
                target,
                literalLength));
        }

        // Templates with more literal text have more fixed characters to agree with, so they are
        // tried before short, generic templates. Those short ones would otherwise catch almost any
        // message that ends in the same word. OrderByDescending is a stable sort, so rules with
        // equal literal length keep the order in which the table was enumerated.
        return rules
            .OrderByDescending(rule => rule.LiteralLength)
            .ToArray();
    }
}
