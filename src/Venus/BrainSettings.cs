using TheBrain.Core.Model;

namespace Venus;

/// <summary>How a brain draws: its theme colours and link style.</summary>
public class BrainSettings
{
    public BrainColors Colors { get; set; } = new();
    public bool? ShowLinkTransparency { get; set; }
}

/// <summary>The theme colours of a brain.</summary>
public class BrainColors
{
    public Color ThoughtBackground { get; set; } = new(0x33, 0x66, 0x99);
    public Color ThoughtText { get; set; } = new(0xFF, 0xFF, 0xFF);
    public Color LinkNormal { get; set; } = new(0x99, 0x99, 0x99);
}
