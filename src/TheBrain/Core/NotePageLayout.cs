using VulcanShared;

namespace TheBrain.Core;

/// <summary>How a printed page of notes is laid out: theme, line spacing, fonts, paper, margins and image scale.</summary>
public sealed class NotePageLayout
{
    public ContentTheme Theme { get; set; } = new();
    public double LineHeight { get; set; } = 1.5;
    public double LineGap { get; set; }
    public IReadOnlyList<string>? CustomFontFamilies { get; set; }
    public bool EmbedSideBars { get; set; } = true;
    public string PageSize { get; set; } = "Letter";
    public double MarginInches { get; set; } = 1;
    public double ImageScale { get; set; } = 1;
}
