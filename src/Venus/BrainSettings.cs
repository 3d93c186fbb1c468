using TheBrain.Core.Model;

namespace Venus;

/// <summary>A brain's settings: how its notes show, its theme colours and link style.</summary>
public class BrainSettings
{
    public bool ShowVideoEmbedsInNotes { get; set; } = true;
    public double NotesLineHeight { get; set; } = 1.5;
    public double NotesLineGap { get; set; } = 0.5;
    public string? NotesBackgroundColor { get; set; }
    public string? NotesTextColor { get; set; }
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
