using System.Collections.Concurrent;

namespace VulcanShared.Pages.ContentWindow;

/// <summary>Lets a shown local file's images be fetched (local-file-image/{token}/{name}) from its folder only.</summary>
public static class LocalFileImageServer
{
    private static readonly ConcurrentDictionary<string, string> Folders = new();

    public static string AddFolder(string folder)
    {
        var token = Guid.NewGuid().ToString("N");
        Folders[token] = folder;
        return token;
    }

    public static string? TryGetImagePath(string token, string name)
    {
        if (!Folders.TryGetValue(token, out var folder) || name != Path.GetFileName(name) || name is "." or "..")
            return null;
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? path : null;
    }
}
