namespace TheBrain.Core;

/// <summary>Where the app keeps its data.</summary>
public class CoreConfiguration
{
    public string ApplicationDataDirectory { get; set; } = "";

    public string BrainDataDirectory { get; set; } = "";

    public string WorkingDirectory { get; set; } = "";
}
