namespace OFLauncher.App.Models;

/// <summary>
/// The [wsl2] limits of .wslconfig; a null value lets WSL decide. For example, (8, 16, 4) writes
/// processors=8, memory=16GB and swap=4GB.
/// </summary>
public sealed record WslResourceSettings(int? Processors, int? MemoryGb, int? SwapGb);
