using TheBrain.Sys.Logging;
using Xunit;

namespace Norvanex.Tests;

public class LoggingTests
{
    [Fact]
    public void LogLinesReachTheFileInTheOutputDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "norvanex-log-" + Guid.NewGuid());
        LogManager.SetLogOutputDirectory(directory);
        LogManager.GetLogger("Norvanex.Tests").Warn(LogMessage.Create("written").WithMenuAttr("commandId", "x"), 7);
        NLog.LogManager.Flush();

        var text = File.ReadAllText(Path.Combine(directory, "Norvanex.log"));
        Assert.Contains("WARN Norvanex.Tests (7) written [commandId=x]", text);
    }
}
