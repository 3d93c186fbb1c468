using TheBrain.Core;

namespace TheBrain.Client;

/// <summary>Where the app's own files are: shipped ones beside the program, the user's under the application data directory.</summary>
public class ApplicationFilePathResolver
{
    private readonly CoreConfiguration _configuration;

    public ApplicationFilePathResolver(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string ResolveStockIconsDir() => Path.Combine(AppContext.BaseDirectory, "StockIcons");
    public string ResolveCustomIconsDir() => Path.Combine(_configuration.ApplicationDataDirectory, "CustomIcons");
    /// <summary>The web-font cache, which GoogleFontFetcher keeps.</summary>
    public string GetFontsPath() => Path.Combine(_configuration.ApplicationDataDirectory, "GoogleFonts");
}
