namespace VulcanShared.Pages.ContentWindow;

/// <summary>Rules of the recent local files list: newest first, each path once, at most <see cref="MaxCount"/>.</summary>
public static class RecentLocalFiles
{
    public const int MaxCount = 10;

    public static List<string> WithFirst(List<string> paths, string path) =>
        new[] { path }.Concat(Without(paths, path)).Take(MaxCount).ToList();

    public static List<string> Without(List<string> paths, string path) =>
        paths.Where(existing => !string.Equals(existing, path, StringComparison.Ordinal)).ToList();
}
