namespace VulcanShared.Pages.ContentWindow;

/// <summary>Open and save pickers for local (Markdown) files.</summary>
public interface ILocalFileDialogs
{
    Task<string?> PickFileToOpenAsync(IReadOnlyCollection<string> extensions);
    Task<string?> PickSavePathAsync(string folder, string fileName, IReadOnlyCollection<string> extensions);
}
