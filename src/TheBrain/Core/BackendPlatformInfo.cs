namespace TheBrain.Core;

/// <summary>What the backend runs on: the app's version, the OS and the host.</summary>
public class BackendPlatformInfo
{
    public Version ApplicationVersion { get; set; } = new(1, 0, 0);
    public string Signature { get; set; } = "";
    public EnvironmentType EnvironmentType { get; set; }
    public OsType OsType { get; set; }
    public string OsTypeString => OsType.ToString();
    public Version OsVersion { get; set; } = new(0, 0);
    public string OsVersionString { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool IsElectron { get; set; }
    public bool IsIsolatedDevelopmentRun { get; set; }
    /// <summary>The desktop app (Electron) rather than a mobile one.</summary>
    public bool IsDekuDesktop => EnvironmentType == EnvironmentType.Electron;
    /// <summary>Set where timers and checks in the background must not run (tests, tools).</summary>
    public static bool DisableBackgroundTasks { get; set; }
    public static bool IsWindows => OperatingSystem.IsWindows();
    public InstallerType InstallerType { get; set; }

    public static BackendPlatformInfo Create(string signature, Version version, EnvironmentType environmentType, OsType osType,
        Version osVersion, string osVersionString, string deviceName) => new()
    {
        Signature = signature, ApplicationVersion = version, EnvironmentType = environmentType, OsType = osType,
        OsVersion = osVersion, OsVersionString = osVersionString, DeviceName = deviceName
    };
}
