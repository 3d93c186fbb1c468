namespace TheBrain.Core.KillSwitch;

/// <summary>A rule of the kill-switch object: blocks the app versions from MinVersion to MaxVersion (inclusive; a missing bound is open).</summary>
public class KillSwitchRule
{
    public string? MinVersion { get; set; }
    public string? MaxVersion { get; set; }
    public string? Message { get; set; }

    /// <summary>Missing components of a bound cover all their values: "15.2" as maximum takes in 15.2.9.</summary>
    public bool Matches(Version version) =>
        (MinVersion == null || Full(version, 0) >= Full(Version.Parse(MinVersion), 0))
        && (MaxVersion == null || Full(version, 0) <= Full(Version.Parse(MaxVersion), int.MaxValue));

    private static Version Full(Version v, int fill) => new(v.Major, v.Minor, v.Build < 0 ? fill : v.Build, v.Revision < 0 ? fill : v.Revision);
}
