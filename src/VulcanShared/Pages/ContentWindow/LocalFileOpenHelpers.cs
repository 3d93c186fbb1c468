using Microsoft.Extensions.DependencyInjection;

namespace VulcanShared.Pages.ContentWindow;

/// <summary>Opening a local file from a menu: it goes first in the recent files and waits for the main window's local-file picker.</summary>
public static class LocalFileOpenHelpers
{
    public static Task SwitchDocumentsAsync(IServiceProvider services, string path)
    {
        if (!File.Exists(path))
        {
            services.GetService<IRecentLocalFiles>()?.Remove(path);
            return Task.CompletedTask;
        }
        services.GetService<IRecentLocalFiles>()?.Add(path);
        LocalFileOpenRequests.Enqueue(new[] { path });
        return Task.CompletedTask;
    }
}
