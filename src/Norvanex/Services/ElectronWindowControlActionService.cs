using System.Collections.Concurrent;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>The maximized state of each window, for the window controls the pages draw (maximize/restore button).</summary>
public class ElectronWindowControlActionService : IWindowControlActionService
{
    private readonly ConcurrentDictionary<int, bool> _maximized = new();


    public bool IsMaximized(int windowId) => _maximized.TryGetValue(windowId, out var maximized) && maximized;

    public void SetMaximized(int windowId, bool isMaximized)
    {
        _maximized[windowId] = isMaximized;
    }

    public void RemoveWindow(int windowId) => _maximized.TryRemove(windowId, out _);
}
