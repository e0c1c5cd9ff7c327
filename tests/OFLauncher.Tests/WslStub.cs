using System.Runtime.CompilerServices;
using OFLauncher.App.Models;
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

/// <summary>
/// Registers distributions in the wsl.exe stand-in (stubs/wsl.exe) that the build copies next to
/// the tests. Every test run starts from an empty stand-in state folder.
/// </summary>
internal static class WslStub
{
    public static readonly string WslPath = Path.Combine(Environment.SystemDirectory, "wsl.exe");

    [ModuleInitializer]
    internal static void UseFreshState()
    {
        Environment.SetEnvironmentVariable("WSL_STUB_ROOT", Directory.CreateTempSubdirectory("wsl-stub-").FullName);
    }

    /// <summary>
    /// Installs the distribution and, unless told otherwise, runs its first-run setup for the
    /// Linux user "tester".
    /// </summary>
    public static async Task RegisterAsync(string name, bool setUpUser = true)
    {
        var install = await ProcessRunner.RunAsync(WslPath, ["--install", "-d", name, "--location", Path.GetTempPath(), "--no-launch"]);
        Assert.True(install.Success, install.CombinedOutput);
        if (setUpUser)
        {
            var setup = await ProcessRunner.RunAsync(WslPath, ["-d", name], standardInput: "tester\n");
            Assert.True(setup.Success, setup.CombinedOutput);
        }
    }

    /// <summary>
    /// Runs a bash command line in the distribution as its default user.
    /// </summary>
    public static Task<ProcessResult> RunAsync(string name, string command)
    {
        return ProcessRunner.RunAsync(WslPath, ["-d", name, "--", "bash", "-c", command]);
    }
}
