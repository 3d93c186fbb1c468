namespace Venus;

/// <summary>A brain's settings for how its notes show.</summary>
public class BrainSettings
{
    public bool ShowVideoEmbedsInNotes { get; set; } = true;
    public double NotesLineHeight { get; set; } = 1.5;
    public double NotesLineGap { get; set; } = 0.5;
    public string? NotesBackgroundColor { get; set; }
    public string? NotesTextColor { get; set; }
}
