namespace TheBrain.Core;

/// <summary>What the app runs on: version, OS and device.</summary>
public class BackendPlatformInfo
{
    public Version ApplicationVersion { get; set; } = new(1, 0, 0);
}
