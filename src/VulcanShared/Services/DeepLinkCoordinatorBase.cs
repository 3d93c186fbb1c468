using Deku.Services;
using TheBrain.Sys.Logging;
using VulcanShared.Model;

namespace VulcanShared.Services;

/// <summary>
/// Where deep links go: to the window and tab that already hold the linked brain, else to the focused window.
/// Links wait for a window that is not ready yet (per window), or for the first window (globally) when there is none;
/// a window's container takes them when it registers. The platform says what a window is and how to reach it.
/// </summary>
public abstract class DeepLinkCoordinatorBase : IDeepLinkCoordinator
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.DeepLinkCoordinatorBase");

    protected readonly IDeepLinkService _deepLinkService;
    private readonly object _lock = new();
    private readonly HashSet<object> _readyWindows = new();
    private readonly Dictionary<object, string> _pendingByWindow = new();
    private string? _globalPending;

    protected DeepLinkCoordinatorBase(IDeepLinkService deepLinkService)
    {
        _deepLinkService = deepLinkService;
    }

    public abstract Task HandleDeepLinkAsync(string url);
    protected abstract bool IsValidWindowIdentifier(object windowIdentifier);
    protected abstract IEnumerable<(object WindowIdentifier, IWindowTabManager TabManager)> GetAllWindowTabManagers();
    protected abstract Task<object?> GetFocusedWindowIdAsync(bool fallbackToFirst = true);
    protected abstract Task FocusWindowAsync(object windowIdentifier);
    protected abstract Task DeliverDeepLinkAsync(object windowIdentifier, string url, Guid? targetTabId);

    /// <summary>Marks the window ready and gives it the link waiting for it, or else the one waiting for any window.</summary>
    protected string? RegisterContainerAndGetPendingDeepLink(object windowId)
    {
        if (!IsValidWindowIdentifier(windowId)) return null;
        lock (_lock)
        {
            _readyWindows.Add(windowId);
            if (_pendingByWindow.Remove(windowId, out var url)) return url;
            (url, _globalPending) = (_globalPending, null);
            return url;
        }
    }

    protected void UnregisterContainer(object windowId)
    {
        lock (_lock) _readyWindows.Remove(windowId);
    }

    protected bool IsWindowReady(object windowId)
    {
        lock (_lock) return _readyWindows.Contains(windowId);
    }

    protected void StorePendingDeepLink(object windowId, string url)
    {
        logger.Info(LogMessage.Create($"Window {windowId} is not ready: holding its deep link"));
        lock (_lock) _pendingByWindow[windowId] = url;
    }

    protected void StoreAsGlobalPending(string url)
    {
        lock (_lock) _globalPending = url;
    }

    protected static Guid ParseBrainIdFromUri(Uri uri) => DeepLinkService.Ids(uri).FirstOrDefault();

    /// <summary>The window and tab holding the brain (an active tab first), and whether that tab is active.</summary>
    protected (object, Guid, bool)? FindBestTarget(Guid brainId)
    {
        (object, Guid, bool)? found = null;
        foreach (var (windowId, tabManager) in GetAllWindowTabManagers())
        {
            var tab = tabManager.Tabs.FirstOrDefault(t => t.BrainId == brainId && t.Id == tabManager.ActiveTabId)
                ?? tabManager.Tabs.FirstOrDefault(t => t.BrainId == brainId);
            if (tab is null) continue;
            bool active = tab.Id == tabManager.ActiveTabId;
            if (active) return (windowId, tab.Id, true);
            found ??= (windowId, tab.Id, false);
        }
        return found;
    }
}
