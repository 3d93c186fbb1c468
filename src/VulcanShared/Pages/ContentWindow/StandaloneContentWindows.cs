namespace VulcanShared.Pages.ContentWindow;

/// <summary>A window that shows one thought's or link's content apart from the brain windows, and runs some menu commands itself.</summary>
public interface IStandaloneContentWindow
{
    string? Title { get; }

    bool ShowsLink { get; }

    bool RunsMenuCommand(string commandId);

    Task<bool> CanExecuteMenuCommandAsync(string commandId);

    Task<bool> IsMenuCommandVisibleAsync(string commandId);

    Task RunMenuCommandAsync(string commandId);

    Task OpenRecentFileAsync(string path);
}

/// <summary>The open standalone content windows by native window id.</summary>
public static class StandaloneContentWindows
{
    private static readonly SortedDictionary<int, IStandaloneContentWindow> _windows = new();

    /// <summary>Raised with a window's id when the commands it runs, or their states, change.</summary>
    public static event Action<int>? MenuStateChanged;

    public static event Action? WindowsChanged;

    /// <summary>Ids of the stored standalone windows being opened again that have not shown yet.</summary>
    public static HashSet<string> OpenSessions { get; } = new();

    public static void Register(int windowId, IStandaloneContentWindow window)
    {
        lock (_windows)
            _windows[windowId] = window;
        WindowsChanged?.Invoke();
    }

    public static void Unregister(int windowId)
    {
        lock (_windows)
            _windows.Remove(windowId);
        WindowsChanged?.Invoke();
    }

    public static void NotifyMenuStateChanged(int windowId) => MenuStateChanged?.Invoke(windowId);

    public static IStandaloneContentWindow? GetWindowByNativeId(int windowId)
    {
        lock (_windows)
            return _windows.GetValueOrDefault(windowId);
    }

    public static List<(int WindowId, string? Title)> ListWindows()
    {
        lock (_windows)
            return _windows.Select(pair => (pair.Key, pair.Value.Title)).ToList();
    }
}
