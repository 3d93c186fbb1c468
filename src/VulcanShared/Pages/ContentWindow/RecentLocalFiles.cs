using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace VulcanShared.Pages.ContentWindow;

/// <summary>List rules of the recent local files, shared by the in-app and the native Open Recent menus.</summary>
public static class RecentLocalFiles
{
    public const int MaxCount = 10;

    public static List<string> WithFirst(List<string> paths, string path)
        => new[] { path }.Concat(Without(paths, path)).Take(MaxCount).ToList();

    public static List<string> Without(List<string> paths, string path)
        => paths.Where(p => !string.Equals(p, path, StringComparison.Ordinal)).ToList();

    /// <summary>The toolbar menu's rows of the recent files: a click opens the file and closes the menu.</summary>
    public static RenderFragment MenuFragment(IServiceProvider services, Action close) => builder =>
    {
        var paths = services.GetService<IRecentLocalFiles>()?.Paths ?? Array.Empty<string>();
        var labels = Labels(paths);
        for (var i = 0; i < paths.Count; i++)
        {
            var path = paths[i];
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "menu-item recent-local-file");
            builder.AddAttribute(2, "title", path);
            builder.AddAttribute(3, "onclick", (Func<Task>)(async () => { close(); await LocalFileOpenHelpers.SwitchDocumentsAsync(services, path); }));
            builder.AddContent(4, labels[i]);
            builder.CloseElement();
        }
    };

    /// <summary>File names, with the parent folder added where two entries share a name.</summary>
    public static List<string> Labels(IReadOnlyList<string> paths)
    {
        var names = paths.Select(Path.GetFileName).ToList();
        return paths.Select((path, i) => names.Count(n => n == names[i]) > 1
            ? $"{names[i]} — {Path.GetFileName(Path.GetDirectoryName(path))}"
            : names[i] ?? path).ToList();
    }
}
