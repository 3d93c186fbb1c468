namespace Venus.Model;

/// <summary>How notes are printed to a PDF: page, margins in inches, colours, page numbers and bookmarks.</summary>
public sealed class NoteExportOptions
{
    public string? PageSize { get; set; }
    public bool Landscape { get; set; }
    public double MarginTop { get; set; }
    public double MarginRight { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double Scale { get; set; } = 1;
    public bool PrintBackground { get; set; }
    public string? BackgroundColor { get; set; }
    public string? TextColor { get; set; }
    public string? FontFamily { get; set; }
    public PageNumberLocation PageNumberLocation { get; set; }
    public bool GenerateBookmarks { get; set; }
    public List<HeadingInfo>? Headings { get; set; }
}
