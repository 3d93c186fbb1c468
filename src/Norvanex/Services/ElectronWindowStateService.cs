using System.Collections.Concurrent;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Electron-specific window state service that tracks window state via concurrent dictionaries.
/// All events are emitted publicly so any service in the host can subscribe and react.
/// </summary>
public class ElectronWindowStateService : IWindowStateService
{
    private readonly ConcurrentDictionary<int, bool> _fullscreenState = new();
    private readonly ConcurrentDictionary<int, bool> _alwaysOnTopState = new();

    public bool IsFullscreen(int windowId)
    {
        // Windows never set read as false.
        return _fullscreenState.TryGetValue(windowId, out bool isFullscreen) && isFullscreen;
    }

    public event EventHandler<int>? FullscreenChanged;

    public void SetFullscreen(int windowId, bool isFullscreen)
    {
        _fullscreenState[windowId] = isFullscreen;
        // Raised after the store, even when the value is unchanged, so handlers that get only the
        // window id can read the new state back through IsFullscreen.
        FullscreenChanged?.Invoke(this, windowId);
    }

    public bool IsAlwaysOnTop(int windowId)
    {
        return _alwaysOnTopState.TryGetValue(windowId, out bool isAlwaysOnTop) && isAlwaysOnTop;
    }

    public event EventHandler<int>? AlwaysOnTopChanged;

    public void SetAlwaysOnTop(int windowId, bool isAlwaysOnTop)
    {
        _alwaysOnTopState[windowId] = isAlwaysOnTop;
        AlwaysOnTopChanged?.Invoke(this, windowId);
    }

    public void RemoveWindow(int windowId)
    {
        // Raises no events; afterwards both queries report false for this id.
        _fullscreenState.TryRemove(windowId, out _);
        _alwaysOnTopState.TryRemove(windowId, out _);
    }
}
