using Deku.Services;
using ElectronNET.API;
using TheBrain.Sys.Logging;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

/// <summary>
/// Keeps the recently opened local files list in the desktop settings. The operating
/// system's own recent documents list is kept in step with it.
/// </summary>
public sealed class ElectronRecentLocalFiles : IRecentLocalFiles
{
    private static readonly ILogger logger =
        LogManager.GetLogger("Norvanex.Services.ElectronRecentLocalFiles");

    private readonly DesktopSettings _settings;
    private readonly object _lock = new object();

    public ElectronRecentLocalFiles(DesktopSettings settings)
    {
        _settings = settings;
    }

    public event Action? Changed;

    public IReadOnlyList<string> Paths
    {
        get
        {
            lock (_lock)
            {
                return _settings.LocalFilesRecentFiles;
            }
        }
    }

    public void Add(string path)
    {
        Update(paths => RecentLocalFiles.WithFirst(paths, path));

        try
        {
            Electron.App.AddRecentDocument(path);
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create($"A file couldn't be added to the recent documents: {ex.Message}"));
        }
    }

    public void Remove(string path)
    {
        Update(paths => RecentLocalFiles.Without(paths, path));
    }

    public void Clear()
    {
        Update(_ => new List<string>());

        try
        {
            Electron.App.ClearRecentDocuments();
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create($"The recent documents couldn't be cleared: {ex.Message}"));
        }
    }

    /// <summary>
    /// Changes the stored list under the lock, and announces that it changed unless the
    /// change had no effect on it.
    /// </summary>
    private void Update(Func<List<string>, List<string>> change)
    {
        lock (_lock)
        {
            var current = _settings.LocalFilesRecentFiles;
            var updated = change(current);
            if (updated.SequenceEqual(current, StringComparer.Ordinal))
            {
                return;
            }

            _settings.LocalFilesRecentFiles = updated;
        }

        Changed?.Invoke();
    }
}
