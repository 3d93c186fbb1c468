/*
 * Decides once per process whether a run from an unpacked Electron build is kept apart from
 * production data, and gives the directory tree and application name such a run uses.
 */
using System;
using System.IO;
using ElectronNET;
using ElectronNET.Runtime.Data;

namespace Norvanex.Services;

public static class DevelopmentIsolation
{
    public const string UseProductionDataVariable = "THEBRAIN_USE_PRODUCTION_DATA";
    public const int PortOffset = 10;

    /// <summary>
    /// True only for the two unpacked startup methods; the value is fixed when the type is first
    /// used.
    /// </summary>
    public static bool IsDevelopmentRun { get; } = ElectronNetRuntime.StartupMethod is StartupMethod.UnpackedElectronFirst or StartupMethod.UnpackedDotnetFirst;

    /// <summary>
    /// Read once at type initialization, so changing the environment variable later in the process
    /// has no effect.
    /// </summary>
    public static bool IsIsolated { get; } = IsDevelopmentRun && !UsesProductionData;

    public static string AppName => IsIsolated && OperatingSystem.IsLinux()
        ? "WelreLio Dev"
        : "WelreLio";

    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "WelreLioDev");

    public static string ApplicationDataDirectory => Path.Combine(RootDirectory, "AppData");

    public static string BrainDataDirectory => Path.Combine(RootDirectory, "Brains");

    public static string WorkingDirectory => Path.Combine(RootDirectory, "Working");

    private static bool UsesProductionData
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(UseProductionDataVariable);
            // "true" in any case or exactly "1" opts in; "yes" or " 1" does not.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || value == "1";
        }
    }
}
