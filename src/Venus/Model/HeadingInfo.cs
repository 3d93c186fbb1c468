namespace Venus.Model;

/// <summary>A heading of a note document: its level (1-6), text and anchor id, and whether it gets a PDF bookmark.</summary>
public sealed class HeadingInfo
{
    public HeadingInfo(int level, string text, string id)
    {
        Level = level;
        Text = text;
        Id = id;
    }

    public int Level { get; }
    public string Text { get; }
    public string Id { get; }
    public bool IncludeInBookmarks { get; set; } = true;
}
