/*
 * Checks that LogService.Write returns true and leaves the file at LogPath holding exactly one
 * line with an [hh:mm:ss] prefix and a line ending.
 */
using OFLauncher.App.Services;

namespace OFLauncher.Tests;

public sealed class LogServiceTests
{
    [Fact]
    public void WriteAppendsATimestampedLineToTheLogFile()
    {
        var log = new LogService();

        Assert.True(log.Write("blockMesh passed"));
        Assert.Matches(@"^\[\d{2}:\d{2}:\d{2}\] blockMesh passed\r?\n$", File.ReadAllText(log.LogPath));
    }
}
