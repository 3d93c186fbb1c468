namespace TheBrain.Core;

/// <summary>What the backend runs on: the app's version, the OS and the host.</summary>
public class BackendPlatformInfo
{
    public Version ApplicationVersion { get; set; } = new(1, 0, 0);
}
