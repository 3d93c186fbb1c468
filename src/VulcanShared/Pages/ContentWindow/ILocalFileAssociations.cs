namespace VulcanShared.Pages.ContentWindow;

/// <summary>Whether the app is the system's default for Markdown files, and making it so.</summary>
public interface ILocalFileAssociations
{
    /// <summary>True when the change is confirmed by the person in a system chooser.</summary>
    bool ConfirmsInSystemUi { get; }

    Task<DefaultAppState> GetMarkdownStateAsync();

    /// <summary>Null when done (or left to the system UI), else the reason it could not be done.</summary>
    Task<string?> MakeDefaultForMarkdownAsync();
}
