// Stand-in for ElectronNET.Core's ElectronNetRuntime: how the app was started and its ports.
using ElectronNET.Runtime.Data;

namespace ElectronNET;

public static class ElectronNetRuntime
{
    /// <summary>UnpackedDotnetFirst for a plain `dotnet run`; `/electronStartupMethod=X` or ELECTRON_STARTUP_METHOD sets another.</summary>
    public static StartupMethod StartupMethod { get; } = ReadStartupMethod();

    public static int? AspNetWebPort { get; private set; }

    public static int? ElectronSocketPort { get; private set; }

    private static StartupMethod ReadStartupMethod()
    {
        var value = Environment.GetCommandLineArgs()
            .Select(a => a.TrimStart('/', '-'))
            .Where(a => a.StartsWith("electronStartupMethod=", StringComparison.OrdinalIgnoreCase))
            .Select(a => a[(a.IndexOf('=') + 1)..])
            .FirstOrDefault() ?? Environment.GetEnvironmentVariable("ELECTRON_STARTUP_METHOD");
        return Enum.TryParse<StartupMethod>(value, true, out var method) ? method : StartupMethod.UnpackedDotnetFirst;
    }
}
