namespace Deku.Services;

/// <summary>What the app reports about itself to the services it calls: its version and operating system.</summary>
public static class DekuUtilities
{
    public static Version AppVersion { get; set; } = new(1, 0, 0);

    public static string OperatingSystemName { get; set; } = Environment.OSVersion.VersionString;
}
