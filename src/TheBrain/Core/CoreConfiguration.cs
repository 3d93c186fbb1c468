using Microsoft.Extensions.Configuration;

namespace TheBrain.Core;

/// <summary>Where the app keeps its data: from the "CoreConfiguration" section, the data folder by default.</summary>
public class CoreConfiguration
{
    public string ApplicationDataDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheBrain");
    public string BrainDataDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Brains");
    public string WorkingDirectory { get; set; } = Path.GetTempPath();
    public string? LogFilePath { get; set; }

    public static CoreConfiguration GetConfiguration(IConfiguration configuration)
        => configuration.GetSection(nameof(CoreConfiguration)).Get<CoreConfiguration>() ?? new CoreConfiguration();
}
