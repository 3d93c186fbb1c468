using Venus;

namespace VulcanShared;

/// <summary>The content area (note pane) of a brain view.</summary>
public static class ContentAreaController
{
    /// <summary>The theme the brain's notes are shown in.</summary>
    public static ContentTheme GetContentTheme(BrainSettings settings)
    {
        var theme = new ContentTheme();
        if (!string.IsNullOrEmpty(settings.NotesBackgroundColor)) theme.BackgroundColor = settings.NotesBackgroundColor;
        if (!string.IsNullOrEmpty(settings.NotesTextColor)) theme.TextColor = settings.NotesTextColor;
        return theme;
    }
}
