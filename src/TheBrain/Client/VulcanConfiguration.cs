namespace TheBrain.Client;

/// <summary>The client's configuration: where the asset server serves its resources.</summary>
public class VulcanConfiguration
{
    public string ResourcePrefix { get; set; } = "";
}
