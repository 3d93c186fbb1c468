/*
 * Moves browser tabs between windows and answers drag-time questions such as which window lies
 * under a screen point. Window lookups and tab-bar highlighting go to ElectronWindowManager. The
 * tab-to-slot map and slot moves go through the shared pool manager, and per-window tab lists come
 * from the application state. A full transfer first moves the tab's pooled view and only then
 * updates the two windows' tab managers.
 */
using Deku.Services;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

public class ElectronCrossWindowTabService : ICrossWindowTabService
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronCrossWindowTabService");

    private readonly ElectronPersistentApplicationState _applicationState;
    private readonly ElectronGlobalWebViewPoolManager _globalPoolManager;

    public ElectronCrossWindowTabService(
        ElectronPersistentApplicationState applicationState,
        ElectronGlobalWebViewPoolManager globalPoolManager)
    {
        _applicationState = applicationState;
        _globalPoolManager = globalPoolManager;
    }

    /// <summary>
    /// Returns a pair of nulls unless the lookup succeeded and supplied both a window id and
    /// bounds. Callers therefore never get an id without bounds.
    /// </summary>
    public async Task<(int? WindowId, (int X, int Y, int Width, int Height)? Bounds)> GetWindowAtCoordinatesAsync(
        double x, double y)
    {
        logger.Debug(LogMessage.Create($"GetWindowAtCoordinatesAsync: x={x}, y={y}"));

        var result = await ElectronWindowManager.GetWindowAtCoordinatesAsync(x, y);

        if (result?.Success == true && result.WindowId.HasValue && result.Bounds != null)
        {
            logger.Debug(LogMessage.Create($"GetWindowAtCoordinatesAsync: Found window {result.WindowId}"));
            return (result.WindowId, (result.Bounds.X, result.Bounds.Y, result.Bounds.Width, result.Bounds.Height));
        }

        logger.Debug(LogMessage.Create("GetWindowAtCoordinatesAsync: No window found"));
        return (null, null);
    }
    
    public async Task HighlightTabBarAsync(int windowId)
    {
        logger.Debug(LogMessage.Create($"HighlightTabBarAsync: windowId={windowId}"));
        await ElectronWindowManager.HighlightTabBarAsync(windowId);
    }

    public async Task RemoveTabBarHighlightAsync(int windowId)
    {
        logger.Debug(LogMessage.Create($"RemoveTabBarHighlightAsync: windowId={windowId}"));
        await ElectronWindowManager.RemoveTabBarHighlightAsync(windowId);
    }

    /// <summary>
    /// Returns null when the application state has no manager for that window id.
    /// </summary>
    public IWindowTabManager? GetWindowTabManager(int windowId)
    {
        logger.Debug(LogMessage.Create($"GetWindowTabManager: windowId={windowId}"));
        var manager = _applicationState.GetWindowTabManager(windowId);

        logger.Debug(LogMessage.Create($"GetWindowTabManager: result={manager != null}"));
        return manager;
    }

    /// <summary>
    /// Moves only the tab's pooled view to the target window. Neither window's tab list is changed,
    /// so the caller must update tab bookkeeping separately if needed.
    /// </summary>
    public async Task<bool> TryTransferTabViewAsync(IBrainTab tab, int sourceWindowId, int targetWindowId)
    {
        logger.Info(LogMessage.Create($"TryTransferTabViewAsync: tab={tab.Id}, source={sourceWindowId}, target={targetWindowId}"));

        var slot = _globalPoolManager.GetSlotForTab(tab.Id);
        if (slot == null)
        {
            logger.Warn(LogMessage.Create($"TryTransferTabViewAsync: No slot found for tab {tab.Id}"));
            return false;
        }

        // A false result leaves the slot wherever the pool manager put it. Nothing here tries to
        // undo it.
        var transferResult = await _globalPoolManager.TransferSlotToWindowAsync(slot, targetWindowId);
        if (!transferResult)
        {
            logger.Warn(LogMessage.Create($"TryTransferTabViewAsync: Failed to transfer slot {slot.GlobalSlotId} to window {targetWindowId}"));
            return false;
        }

        logger.Info(LogMessage.Create($"TryTransferTabViewAsync: Successfully transferred slot {slot.GlobalSlotId} to window {targetWindowId}"));
        return true;
    }

    /// <summary>
    /// Does a complete move: relocates the pooled view, removes the tab from the source list, adds
    /// it with the same slot to the target, and closes the source window once it is empty. Each
    /// early return happens before any tab list changes.
    /// </summary>
    public async Task<bool> TransferTabAsync(IBrainTab tab, int sourceWindowId, int targetWindowId)
    {
        logger.Info(LogMessage.Create($"TransferTabAsync: tab={tab.Id}, source={sourceWindowId}, target={targetWindowId}"));

        // The as-casts turn a manager of another type into null, which aborts the transfer like a
        // missing window.
        var sourceTabManager = _applicationState.GetWindowTabManager(sourceWindowId) as ElectronWindowTabManager;
        var targetTabManager = _applicationState.GetWindowTabManager(targetWindowId) as ElectronWindowTabManager;

        if (sourceTabManager == null || targetTabManager == null)
        {
            logger.Warn(LogMessage.Create($"TransferTabAsync: Could not get tab managers (source={sourceTabManager != null}, target={targetTabManager != null})"));
            return false;
        }

        var slot = _globalPoolManager.GetSlotForTab(tab.Id);
        if (slot == null)
        {
            logger.Warn(LogMessage.Create($"TransferTabAsync: No slot found for tab {tab.Id}"));
            return false;
        }

        // The view is moved before either tab list is touched. A failed move returns false with
        // both windows' tabs unchanged.
        var transferred = await _globalPoolManager.TransferSlotToWindowAsync(slot, targetWindowId);
        if (!transferred)
        {
            logger.Warn(LogMessage.Create($"TransferTabAsync: Failed to transfer BrowserView for tab {tab.Id}"));
            return false;
        }

        // Removal from the source happens before the target receives the tab, so the tab is never
        // listed in both windows.
        await sourceTabManager.RemoveTabForTransferAsync(tab.Id);
        await targetTabManager.TransferTabFromAsync(tab, slot);

        // Dragging the only tab out of a window closes that window. With two tabs, one stays and
        // the window remains open.
        if (sourceTabManager.Tabs.Count == 0)
        {
            sourceTabManager.CloseCurrentWindow();
        }

        logger.Info(LogMessage.Create($"TransferTabAsync: Successfully transferred tab {tab.Id} from window {sourceWindowId} to {targetWindowId}"));
        return true;
    }
}
