using Microsoft.Extensions.Configuration;

namespace TheBrain.Client;

/// <summary>The client's configuration: where the asset server serves its resources.</summary>
public class VulcanConfiguration
{
    public string ResourcePrefix { get; set; } = "";

    public string PastedNotesImagesDirectory { get; set; } = "";

    /// <summary>From the "VulcanConfiguration" section.</summary>
    public static VulcanConfiguration GetConfiguration(IConfiguration configuration)
        => configuration.GetSection(nameof(VulcanConfiguration)).Get<VulcanConfiguration>() ?? new VulcanConfiguration();
}
