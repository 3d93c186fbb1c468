namespace VulcanShared.Pages.ContentWindow;

/// <summary>The recently opened local files, newest first.</summary>
public interface IRecentLocalFiles
{
    event Action? Changed;

    IReadOnlyList<string> Paths { get; }

    void Add(string path);

    void Remove(string path);

    void Clear();
}
