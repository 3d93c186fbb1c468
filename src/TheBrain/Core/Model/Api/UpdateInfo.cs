namespace TheBrain.Core.Model.Api;

/// <summary>The server's answer to an update check: the latest version of a channel and where to get it.</summary>
public class UpdateInfo
{
    public string? Version { get; init; }
    public string? FeedUrl { get; init; }
    public string? LearnMoreUrl { get; init; }
}
