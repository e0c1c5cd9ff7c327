/*
 * Inspects and sets up shell aliases that load each OpenFOAM install under /usr/lib/openfoam
 * inside a WSL distribution. Both public methods send a bash script to wsl.exe through
 * ProcessRunner.RunAsync on standard input, then read tagged lines from its output. InspectAsync
 * only reads: it reports installed versions, which of them have a matching alias in ~/.bashrc,
 * whether that alias really reports its version, and whether the user directories exist.
 * ConfigureAsync first validates the version-to-alias map with NormalizeAliases, then rewrites a
 * marker-delimited block in ~/.bashrc, creates the directories and verifies every alias.
 */
using OFLauncher.App.Models;

namespace OFLauncher.App.Services;

public sealed class OpenFoamQuickLaunchService
{
    /// <summary>
    /// Both markers must match whole lines exactly, because the configure script's awk filter
    /// compares $0 to them with ==.
    /// </summary>
    private const string MarkerStart = "# >>> OFLauncher OpenFOAM aliases >>>";
    private const string MarkerEnd = "# <<< OFLauncher OpenFOAM aliases <<<";
    private static readonly string WslPath = Path.Combine(Environment.SystemDirectory, "wsl.exe");

    public async Task<OpenFoamQuickLaunchInfo> InspectAsync(
        string targetDistro,
        CancellationToken cancellationToken = default)
    {
        // Without wsl.exe there is nothing to query, so a default-constructed info comes back
        // instead of an exception.
        if (!File.Exists(WslPath))
        {
            return new OpenFoamQuickLaunchInfo();
        }

        // For each directory named openfoam plus four digits, the script prints key=version=flag
        // lines. It takes the last alias in .bashrc whose whole body sources that version's
        // etc/bashrc, runs it in a fresh bash that reads no profile or rc file, and keeps the last
        // four-digit run in foamVersion's final line. For example, openfoam1234 with alias of1234
        // is verified only if that run is 1234. set +e keeps one failing check from ending the
        // loop.
        const string script = """
set +e
bashrc="$HOME/.bashrc"

for dir in /usr/lib/openfoam/openfoam[0-9][0-9][0-9][0-9]; do
  [ -d "$dir" ] || continue
  version="$(basename "$dir" | sed 's/^openfoam//')"
  echo "OF_VERSION=$version"

  alias_name="$(
    awk -v version="$version" '
      /^alias[[:space:]]+/ {
        line=$0
        sub(/^alias[[:space:]]+/, "", line)
        name=line
        sub(/=.*/, "", name)
        if (name ~ /^[A-Za-z_][A-Za-z0-9_]*$/ &&
            line ~ ("=\"source /usr/lib/openfoam/openfoam" version "/etc/bashrc\"$")) {
          print name
        }
      }
    ' "$bashrc" 2>/dev/null | tail -n 1
  )"

  if [ -n "$alias_name" ]; then
    echo "OF_ALIAS_NAME=$version=$alias_name"
    echo "OF_ALIAS=$version=1"
    alias_line=$(printf 'alias %s="source /usr/lib/openfoam/openfoam%s/etc/bashrc"' "$alias_name" "$version")
    cmd=$(printf '%s\n' "shopt -s expand_aliases" "$alias_line" "eval ${alias_name}" "foamVersion")
    actual="$(bash --noprofile --norc -ic "$cmd" 2>&1 | tail -n 1)"
    normalized="$(printf '%s' "$actual" | grep -oE '[0-9]{4}' | tail -n 1)"
    if [ "$normalized" = "$version" ]; then
      echo "OF_VERIFIED=$version=1"
      echo "OF_FOAM_VERSION=$version=$actual"
    else
      echo "OF_VERIFIED=$version=0"
    fi
  else
    echo "OF_ALIAS=$version=0"
  fi

  user_dir="$(
    set +eu
    . "$dir/etc/bashrc" >/dev/null 2>&1
    printf '%s' "${WM_PROJECT_USER_DIR:-}"
  )"
  run_dir="$(
    set +eu
    . "$dir/etc/bashrc" >/dev/null 2>&1
    printf '%s' "${FOAM_RUN:-}"
  )"
  if [ -n "$user_dir" ] && [ -n "$run_dir" ] && [ -d "$run_dir" ] && [ -d "$user_dir/src" ]; then
    echo "OF_USER_DIRS=$version=1"
  else
    echo "OF_USER_DIRS=$version=0"
  fi
done
""";

        try
        {
            // The raw literal's line endings follow the source file, so they are forced to \n;
            // otherwise bash would read a trailing \r as part of each command.
            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "--", "bash", "-s"],
                standardInput: script.ReplaceLineEndings("\n"),
                cancellationToken: cancellationToken);
            // A failed wsl call counts as nothing found rather than an error.
            if (!result.Success)
            {
                return new OpenFoamQuickLaunchInfo();
            }

            var installedVersions = new List<string>();
            var configuredVersions = new List<string>();
            var initializedVersions = new List<string>();
            var verifiedVersions = new List<string>();
            var aliasNames = new Dictionary<string, string>(StringComparer.Ordinal);
            // Lines are trimmed, so surrounding spaces or a \r from wsl.exe cannot spoil the
            // prefix checks.
            foreach (var line in result.StandardOutput.Split(
                ['\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (line.StartsWith("OF_VERSION=", StringComparison.Ordinal))
                {
                    // 11 is the length of "OF_VERSION=", so only the version text is kept.
                    installedVersions.Add(line[11..]);
                    continue;
                }

                if (line.StartsWith("OF_ALIAS_NAME=", StringComparison.Ordinal))
                {
                    // Splitting at the first '=' keeps the version apart from the alias:
                    // "OF_ALIAS_NAME=1234=of1234" gives ["1234", "of1234"]. A later line for the
                    // same version overwrites the earlier one.
                    var parts = line[14..].Split('=', 2);
                    if (parts.Length == 2)
                    {
                        aliasNames[parts[0]] = parts[1];
                    }

                    continue;
                }

                if (line.StartsWith("OF_ALIAS=", StringComparison.Ordinal))
                {
                    var parts = line[9..].Split('=', 2);
                    // Only a flag of exactly "1" counts; "0" lines are read and dropped.
                    if (parts.Length == 2 && parts[1] == "1")
                    {
                        configuredVersions.Add(parts[0]);
                    }

                    continue;
                }

                if (line.StartsWith("OF_VERIFIED=", StringComparison.Ordinal))
                {
                    var parts = line[12..].Split('=', 2);
                    if (parts.Length == 2 && parts[1] == "1")
                    {
                        verifiedVersions.Add(parts[0]);
                    }

                    continue;
                }

                // OF_FOAM_VERSION and any other unknown lines fall through here and are ignored.
                if (!line.StartsWith("OF_USER_DIRS=", StringComparison.Ordinal))
                {
                    continue;
                }

                var dirParts = line[13..].Split('=', 2);
                if (dirParts.Length == 2 && dirParts[1] == "1")
                {
                    initializedVersions.Add(dirParts[0]);
                }
            }

            // Versions are always four digits from the glob, so ordinal order equals numeric
            // order. Distinct removes repeats.
            return new OpenFoamQuickLaunchInfo
            {
                InstalledVersions = installedVersions
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                ConfiguredVersions = configuredVersions
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                InitializedVersions = initializedVersions
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                VerifiedVersions = verifiedVersions
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                AliasNames = aliasNames
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation becomes an empty result; cancellation still reaches
            // the caller.
            return new OpenFoamQuickLaunchInfo();
        }
    }

    public async Task<OperationResult> ConfigureAsync(
        string targetDistro,
        IReadOnlyDictionary<string, string> aliasNames,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(WslPath))
        {
            return OperationResult.Failed(LocalizationService.T("未找到 wsl.exe，无法创建快速启动指令。"));
        }

        // On failure, error holds the first problem found, and no script is built or run.
        var normalized = NormalizeAliases(aliasNames, out var error);
        if (normalized is null)
        {
            return OperationResult.Failed(LocalizationService.T("快速启动指令无效。"), error);
        }

        // Each validated pair becomes one bash associative-array assignment such as
        // alias_names["1234"]="of1234". Because NormalizeAliases allows only digits, letters and
        // underscores, nothing here can break out of the quotes. The script requires an alias for
        // every installed version and ignores entries for versions that are not installed. Inside
        // the verify loop, || true keeps set -e and pipefail from aborting before the script
        // prints its own failure message.
        var arrayLines = string.Join(
            "\n",
            normalized
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"alias_names[\"{pair.Key}\"]=\"{pair.Value}\""));
        // With $$ only {{...}} interpolates, so bash's ${...} passes through unchanged. The EXIT
        // trap removes the temporary files, and restores the backup on any exit until
        // restore_on_error is cleared after the last check. Exit codes are 5 for no install, 8 for
        // a missing alias, 7 for unreadable user dirs, and 6 for a failed check. cat > rewrites
        // .bashrc in place rather than replacing the file.
        var script = $$"""
set -euo pipefail
bashrc="$HOME/.bashrc"
marker_start="{{MarkerStart}}"
marker_end="{{MarkerEnd}}"
mkdir -p "$HOME"
touch "$bashrc"

declare -A alias_names
{{arrayLines}}

versions=()
for dir in /usr/lib/openfoam/openfoam[0-9][0-9][0-9][0-9]; do
  [ -d "$dir" ] || continue
  versions+=("$(basename "$dir" | sed 's/^openfoam//')")
done

if [ ${#versions[@]} -eq 0 ]; then
  echo "[OFLauncher] 未检测到已安装的 ESI OpenFOAM。" >&2
  exit 5
fi

backup="$bashrc.of-launcher.bak.$(date +%Y%m%d%H%M%S)"
cp "$bashrc" "$backup"
restore_on_error=1
trap 'rm -f "${stripped:-}" "${block:-}"; if [ "${restore_on_error:-0}" = "1" ]; then cp "$backup" "$bashrc" 2>/dev/null || true; echo "[OFLauncher] 操作失败，已恢复 .bashrc。" >&2; fi' EXIT
echo "[OFLauncher] 已备份 .bashrc：$backup"

stripped="$bashrc.of-launcher.$$"
awk -v start="$marker_start" -v end="$marker_end" '
  $0 == start { skip=1; next }
  $0 == end { skip=0; next }
  !skip { print }
' "$bashrc" > "$stripped"

block="$bashrc.of-launcher-block.$$"
echo "$marker_start" > "$block"
for version in "${versions[@]}"; do
  alias_name="${alias_names[$version]:-}"
  if [ -z "$alias_name" ]; then
    echo "[OFLauncher] 版本 v${version} 缺少快速启动指令。" >&2
    exit 8
  fi
  alias_line=$(printf 'alias %s="source /usr/lib/openfoam/openfoam%s/etc/bashrc"' "$alias_name" "$version")
  echo "$alias_line" >> "$block"
  echo "[OFLauncher] 创建快速启动指令：${alias_name} → v${version}"
done
echo "$marker_end" >> "$block"

cat "$block" >> "$stripped"
cat "$stripped" > "$bashrc"
rm -f "$stripped" "$block"

for version in "${versions[@]}"; do
  dir="/usr/lib/openfoam/openfoam${version}"
  user_dir="$(
    set +eu
    . "$dir/etc/bashrc" >/dev/null 2>&1
    printf '%s' "${WM_PROJECT_USER_DIR:-}"
  )"
  run_dir="$(
    set +eu
    . "$dir/etc/bashrc" >/dev/null 2>&1
    printf '%s' "${FOAM_RUN:-}"
  )"
  if [ -z "$user_dir" ] || [ -z "$run_dir" ]; then
    echo "[OFLauncher] 无法读取 OpenFOAM v${version} 的用户目录配置。" >&2
    exit 7
  fi
  mkdir -p "$run_dir" "$user_dir/src"
  echo "[OFLauncher] 已创建 v${version} 算例目录和 src 目录。"
done

for version in "${versions[@]}"; do
  alias_name="${alias_names[$version]}"
  alias_line=$(printf 'alias %s="source /usr/lib/openfoam/openfoam%s/etc/bashrc"' "$alias_name" "$version")
  cmd=$(printf '%s\n' "shopt -s expand_aliases" "$alias_line" "eval ${alias_name}" "foamVersion")
  actual="$(bash --noprofile --norc -ic "$cmd" 2>&1 | tail -n 1 || true)"
  normalized="$(printf '%s' "$actual" | grep -oE '[0-9]{4}' | tail -n 1 || true)"
  if [ "$normalized" != "$version" ]; then
    echo "[OFLauncher] 验证失败：${alias_name} 的 foamVersion 输出为 ${actual:-空}" >&2
    exit 6
  fi
  echo "OF_LAUNCH_VERIFIED=$version=$alias_name=$actual"
done

restore_on_error=0
echo "OF_LAUNCHER_QUICK_START_OK"
""";

        try
        {
            // Output lines stream to log as they arrive, so the user sees the script's progress
            // messages live.
            var result = await ProcessRunner.RunAsync(
                WslPath,
                ["-d", targetDistro, "--", "bash", "-s"],
                standardInput: script.ReplaceLineEndings("\n"),
                onLine: log,
                cancellationToken: cancellationToken);
            // Success needs both a zero exit and the sentinel, which the script prints only after
            // every alias has been verified.
            if (!result.Success || !result.CombinedOutput.Contains("OF_LAUNCHER_QUICK_START_OK", StringComparison.Ordinal))
            {
                return OperationResult.Failed(
                    LocalizationService.T("创建算例目录和快速启动指令失败。"),
                    result.CombinedOutput);
            }

            // 19 is the length of "OF_LAUNCH_VERIFIED=". Splitting into at most three parts keeps
            // the foamVersion text whole even if it contains '='.
            // "OF_LAUNCH_VERIFIED=1234=of1234=X" becomes "v1234 → of1234（X）".
            var verifiedAliases = result.StandardOutput
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(line => line.StartsWith("OF_LAUNCH_VERIFIED=", StringComparison.Ordinal))
                .Select(line => line[19..].Split('=', 3))
                .Where(parts => parts.Length == 3)
                .Select(parts => $"v{parts[0]} → {parts[1]}（{parts[2]}）")
                .ToArray();
            return OperationResult.Ok(
                LocalizationService.T("算例目录和快速启动指令已创建。"),
                verifiedAliases.Length == 0
                    ? LocalizationService.T("已创建各版本的 $FOAM_RUN 和 src 目录。请重新打开 Ubuntu 终端后使用自定义指令启动。")
                    : LocalizationService.T("已创建各版本的 $FOAM_RUN 和 src 目录。\n{0}", string.Join(Environment.NewLine, verifiedAliases)));
        }
        catch (Exception ex)
        {
            // Unlike InspectAsync, this catch also takes cancellation, so a cancelled run comes
            // back as a failed result carrying the exception message.
            return OperationResult.Failed(LocalizationService.T("创建算例目录和快速启动指令失败。"), ex.Message);
        }
    }

    private static Dictionary<string, string>? NormalizeAliases(
        IReadOnlyDictionary<string, string> aliasNames,
        out string error)
    {
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        // Entries are processed in ordinal key order, so the same input always reports the same
        // first error.
        foreach (var pair in aliasNames.OrderBy(value => value.Key, StringComparer.Ordinal))
        {
            var version = pair.Key.Trim();
            var alias = pair.Value.Trim();
            // The version must be exactly four ASCII digits after trimming, for example "1234";
            // "12a4" and "123" are rejected.
            if (version.Length != 4 || !version.All(char.IsAsciiDigit))
            {
                error = LocalizationService.T("OpenFOAM 版本“{0}”无效。", version);
                return null;
            }

            if (!IsValidAliasName(alias))
            {
                error = LocalizationService.T("快速启动指令“{0}”无效，只能使用英文字母、数字和下划线，且不能以数字开头。", alias);
                return null;
            }

            // The same alias for two versions is rejected, because each alias in the block must
            // load exactly one version.
            if (normalized.Values.Contains(alias, StringComparer.Ordinal))
            {
                error = LocalizationService.T("快速启动指令“{0}”重复，请为每个版本使用不同名称。", alias);
                return null;
            }

            normalized[version] = alias;
        }

        // An empty input map has nothing to write and fails here.
        if (normalized.Count == 0)
        {
            error = LocalizationService.T("没有可创建的快速启动指令。");
            return null;
        }

        // The out parameter must be assigned on every path, so success sets it to empty.
        error = string.Empty;
        return normalized;
    }

    /// <summary>
    /// Accepts [A-Za-z_][A-Za-z0-9_]*, the same pattern the inspect script's awk uses, so aliases
    /// written here are found again by InspectAsync. "_of1234" passes and "2fast" fails.
    /// </summary>
    private static bool IsValidAliasName(string value)
    {
        if (value.Length == 0 || (!char.IsAsciiLetter(value[0]) && value[0] != '_'))
        {
            return false;
        }

        return value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
    }
}
