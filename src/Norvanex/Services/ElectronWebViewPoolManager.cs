using Deku.Services;
using Deku.Services.WebViewPool;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// The web-view pool of one window: gives each tab a slot of the global pool (a free one, a new one,
/// or the least recently used one), shows the active tab's slot and hides the others.
/// </summary>
public class ElectronWebViewPoolManager : IWebViewPoolManager, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronWebViewPoolManager");
    private readonly ElectronBrowserViewManager _browserViewManager;
    private readonly SemaphoreSlim _assignLock = new(1, 1);

    public ElectronWebViewPoolManager(ElectronGlobalWebViewPoolManager globalPoolManager, int windowId, ElectronBrowserViewManager browserViewManager)
    {
        GlobalPoolManager = globalPoolManager;
        Id = windowId;
        _browserViewManager = browserViewManager;
    }

    public int Id { get; }

    public ElectronGlobalWebViewPoolManager GlobalPoolManager { get; }

    public List<ElectronGlobalWebViewSlot> GetSlotsForWindow() => GlobalPoolManager.GetSlotsForWindow(Id);

    public ElectronGlobalWebViewSlot GetSlotForTab(Guid tabId) => GetSlotsForWindow().FirstOrDefault(s => s.CurrentTabId == tabId);

    public ElectronGlobalWebViewSlot GetActiveSlot() => GetSlotsForWindow().FirstOrDefault(s => s.IsActive);

    /// <summary>Creates the first slot of the window, for its first tab, at the loading page.</summary>
    public async Task InitializeAsync(string loadingPath, IBrainTab initialTab)
    {
        var slot = await GlobalPoolManager.CreateSlotAsync(this, loadingPath, initialTab?.TabState);
        slot.CurrentTabId = initialTab?.Id;
        slot.WasEverUsed = true;
        slot.LastUsedAt = DateTime.UtcNow;
    }

    public async Task<ElectronGlobalWebViewSlot> GetOrAssignSlotAsync(ElectronBrainTab tab, string route)
    {
        await _assignLock.WaitAsync();
        try
        {
            var slot = GetSlotForTab(tab.Id);
            if (slot != null)
            {
                slot.LastUsedAt = DateTime.UtcNow;
                return slot;
            }

            slot = GetSlotsForWindow().FirstOrDefault(s => s.CurrentTabId == null);
            if (slot == null && GetSlotsForWindow().Count < GlobalPoolManager.GetMaxSlotsPerWindow())
            {
                slot = await GlobalPoolManager.CreateSlotAsync(this, "/loading", tab.TabState, route);
            }
            else
            {
                slot ??= GlobalPoolManager.FindLRUSlotForEviction(this);
                if (slot == null)
                {
                    logger.Warn(LogMessage.Create($"No slot for tab {tab.Id} in window {Id}"));
                    return null;
                }
                await GlobalPoolManager.RecreateCircuitAsync(slot, route, tab.TabState);
            }

            slot.CurrentTabId = tab.Id;
            slot.WasEverUsed = true;
            slot.LastUsedAt = DateTime.UtcNow;
            return slot;
        }
        finally
        {
            _assignLock.Release();
        }
    }

    /// <summary>Shows the tab's slot (and its web embeds) and hides the other slots of the window.</summary>
    public async Task ActivateSlotAsync(Guid tabId)
    {
        var slot = GetSlotForTab(tabId);
        if (slot == null) return;
        foreach (var other in GetSlotsForWindow().Where(s => s != slot && (s.IsActive || !s.IsHidden)))
        {
            await GlobalPoolManager.HideSlotAsync(other);
            if (other.CurrentTabId is { } otherTab) _browserViewManager?.HideViewsForParentTab(otherTab);
        }
        slot.LastUsedAt = DateTime.UtcNow;
        await GlobalPoolManager.ShowSlotAsync(slot);
        _browserViewManager?.ShowViewsForParentTab(tabId);
    }

    public Task DestroySlotAsync(Guid tabId) => GlobalPoolManager.DestroySlotForTabAsync(tabId);

    /// <summary>Loads each tab's page anew in its slot (after the window's circuit restarted).</summary>
    public async Task RecreateAllCircuitsAsync(IReadOnlyList<IBrainTab> tabs)
    {
        foreach (var slot in GetSlotsForWindow())
        {
            var tab = tabs.FirstOrDefault(t => t.Id == slot.CurrentTabId);
            if (tab == null) continue;
            await GlobalPoolManager.RecreateCircuitAsync(slot, BrainTabHelper.GetRouteForTab(tab), tab.TabState);
        }
    }

    public void Dispose() => _assignLock.Dispose();
}
