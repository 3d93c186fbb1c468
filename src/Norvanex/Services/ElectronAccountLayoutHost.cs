using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// The Electron implementation of IAccountLayoutHost. It wraps all the Electron-specific
/// park/restore plumbing (the ElectronPersistentApplicationState, which hosts the
/// checkpoint helpers for the sign-out park/restore feature, and the window-closing
/// logic of the ElectronWindowManager) behind the platform-agnostic IAccountLayoutHost
/// seam.
/// </summary>
public sealed class ElectronAccountLayoutHost : IAccountLayoutHost
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronAccountLayoutHost");

    private readonly IServiceProvider _serviceProvider;
    private readonly DesktopSettings _settings;

    public ElectronAccountLayoutHost(IServiceProvider serviceProvider, DesktopSettings settings)
    {
        _serviceProvider = serviceProvider;
        _settings = settings;
    }

    /// <summary>
    /// Resolved on every access. It is null when the registered state service is not the Electron
    /// type, and every method below then does nothing or returns false.
    /// </summary>
    private ElectronPersistentApplicationState? PersistentState =>
        _serviceProvider.GetService<Deku.Services.Platform.IPersistentApplicationState>() as ElectronPersistentApplicationState;

    private ElectronWindowManager? WindowManager =>
        _serviceProvider.GetService<VulcanShared.IWindowManager>() as ElectronWindowManager;

    /// <summary>
    /// Persists the window and tab layout when the given user is the last signed-in user,
    /// and freezes further layout persistence.
    /// </summary>
    public async Task ParkLayoutAsync(Guid userId)
    {
        var persistentState = PersistentState;
        if (persistentState is null)
            return;

        // Only the last signed-in user's layout is written. Suspension below happens for every
        // user, so no later change overwrites the parked layout.
        if (userId == _settings.LastUserId)
            await persistentState.PersistAsync();
        // Comes after the save so the final layout is written before persistence is frozen.
        persistentState.SuspendPersistence();
    }

    /// <summary>
    /// Closes down to the single kept window, ready for the account's layout to be restored.
    /// </summary>
    public Task CloseDownToOneWindowAsync(int keptWindowId)
    {
        var windowManager = WindowManager;
        if (windowManager is null)
            return Task.CompletedTask;

        return windowManager.CloseDownToOneWindowAsync(keptWindowId);
    }

    /// <summary>
    /// Restores the account's saved window/tab layout into the kept window and the remaining
    /// windows, and resumes saving. Fails soft: on any error falls back to a plain brains
    /// list view in the kept window.
    /// </summary>
    public async Task<bool> RestoreLayoutAsync(Guid userId, int keptWindowId)
    {
        var persistentState = PersistentState;
        if (persistentState is null)
            return false;

        try
        {
            // Read the account's persisted per-user layout.
            var windowStates = _settings.GetPersistentApplicationState(userId);
            // A null list, an empty list, or windows with no tabs all count as nothing to restore.
            // The return inside the try still runs the finally block, so saving resumes.
            if (windowStates is null || !windowStates.Any(s => s.TabStates.Count > 0))
            {
                await ShowBrainsListAsync(persistentState, keptWindowId);
                return false;
            }

            // IsActive in the persisted state marks the window that was focused when last saved.
            var keptIndex = windowStates.FindIndex(s => s.IsActive && s.TabStates.Count > 0);
            // Cannot stay negative: the check above guarantees at least one window with tabs.
            if (keptIndex < 0)
                keptIndex = windowStates.FindIndex(s => s.TabStates.Count > 0);

            // Restore the kept window's tabs first, then the remaining windows.
            await persistentState.RestoreTabsIntoWindowAsync(keptWindowId, windowStates[keptIndex]);

            // Called only after the kept window's tabs are in place, so the kept window is not
            // left empty while the others open.
            await ElectronWindowManager.RestoreAccountWindowsAsync(windowStates, keptIndex);
            return true;
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to restore the windows and tabs of user {userId}: {ex}");
            await ShowBrainsListAsync(persistentState, keptWindowId);
            return false;
        }
        finally
        {
            // Runs on every path: success, no layout, and failure. Persistence is never left
            // suspended after a restore attempt, and whatever the kept window now shows is saved
            // at once.
            persistentState.ResumePersistence();
            persistentState.Persist();
        }
    }

    /// <summary>
    /// Resumes layout persistence after a park/restore cycle completes without restoring.
    /// </summary>
    public void ResumeSaving()
    {
        PersistentState?.ResumePersistence();
    }

    /// <summary>
    /// Whether the account has a meaningful saved window/tab layout to restore.
    /// </summary>
    public bool HasSavedLayout(Guid userId)
    {
        var windowStates = _settings.GetPersistentApplicationState(userId);

        // The same test RestoreLayoutAsync uses, so a true result here means a restore will not
        // take the no-layout path.
        return windowStates is not null && windowStates.Any(s => s.TabStates.Count > 0);
    }

    private static async Task ShowBrainsListAsync(ElectronPersistentApplicationState persistentState, int windowId)
    {
        // With no Electron tab manager for the window, nothing is shown.
        if (persistentState.GetWindowTabManager(windowId) is not ElectronWindowTabManager windowTabManager)
            return;

        var activeTab = windowTabManager.GetActiveTab();
        // Creates a brains tab only when there is no active tab. A tab that is already the brains
        // list is left untouched.
        if (activeTab is null)
        {
            await windowTabManager.CreateBrainsTabAsync(activateTab: true);
        }
        else if (!activeTab.IsBrainsListPageTab)
        {
            windowTabManager.TransformBrainTabToBrainsList();
        }
    }
}
