namespace VulcanShared.QuickThoughts;

/// <summary>
/// A link captured into a quick thought.
/// </summary>
public class QuickThoughtLink
{
    public string Url { get; set; } = "";

    public string? Title { get; set; }
}
