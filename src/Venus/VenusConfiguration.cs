namespace Venus;

/// <summary>Settings of the Venus views.</summary>
public class VenusConfiguration
{
    /// <summary>Where the favicons of web links are cached ({site}-favicon.{ext}).</summary>
    public string? FaviconCachePath { get; set; }
}
