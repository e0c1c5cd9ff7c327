/*
 * Checks that LocalizationService translates UI text, format strings with arguments, and log lines
 * between Chinese and English. T follows the current language, which ToggleLanguage flips.
 * TranslateLogMessage takes the direction as an argument instead.
 */
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

/// <summary>
/// Switching the language changes it for the whole process, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(LanguageSwitch), DisableParallelization = true)]
public sealed class LanguageSwitch;

[Collection(nameof(LanguageSwitch))]
public sealed class LocalizationServiceTests
{
    [Fact]
    public void TranslatesTextsAndLogLinesInBothDirections()
    {
        // Before any toggle, T returns the Chinese source with {0} filled in, so the test expects
        // the process to start in Chinese.
        Assert.Equal("日志：a.log", LocalizationService.T("日志：{0}", "a.log"));
        LocalizationService.ToggleLanguage();
        try
        {
            Assert.Equal("Log: a.log", LocalizationService.T("日志：{0}", "a.log"));
            Assert.Equal("Ubuntu-24.04 has not completed first-time Linux user setup.", LocalizationService.T("Ubuntu-24.04 尚未完成首次 Linux 用户设置。"));
        }
        finally
        {
            // Toggling again restores the starting language even when an assertion above throws,
            // so later tests do not run in English.
            LocalizationService.ToggleLanguage();
        }

        // These calls need no toggle, because fromEnglish names the language of the input.
        Assert.Equal("Target Ubuntu-24.04 is not installed; the environment will be created as Ubuntu 24.04 (noble).",
            LocalizationService.TranslateLogMessage("目标 Ubuntu-24.04 尚未安装；将按 Ubuntu 24.04（noble）创建环境。", fromEnglish: false));
        Assert.Equal("目标 Ubuntu-24.04 尚未安装；将按 Ubuntu 24.04（noble）创建环境。",
            LocalizationService.TranslateLogMessage("Target Ubuntu-24.04 is not installed; the environment will be created as Ubuntu 24.04 (noble).", fromEnglish: true));
        // The name "My Distro" contains a space and is not one of the real distribution names, yet
        // it is carried through, so the name part of this message is handled as a variable.
        Assert.Equal("My Distro has not completed first-time Linux user setup.",
            LocalizationService.TranslateLogMessage("My Distro 尚未完成首次 Linux 用户设置。", fromEnglish: false));
        Assert.Equal("My Distro 尚未完成首次 Linux 用户设置。",
            LocalizationService.TranslateLogMessage("My Distro has not completed first-time Linux user setup.", fromEnglish: true));
    }
}
