/*
 * Builds an AppState snapshot for the Norvanex Electron host. It layers window, web view slot and
 * tab details over the application-level state kept by DekuStateManager. GetAppState starts from
 * DekuStateManager's state and flags, then runs three separate guarded steps that query
 * ElectronWindowManager, the pool manager and the persistent application state, so a failure in
 * one leaves the others in place. The last-created brain id is held only in this object, while the
 * sync, search and BrainBox dialog setters pass straight through to DekuStateManager. Tab switches
 * raised by DekuStateManager are re-raised here with the original sender.
 */
using System.Linq;
using Deku.Services;
using Deku.Services.Platform;
using TheBrain.Core;
using VulcanShared;
using VulcanShared.Model;

namespace Norvanex.Services;

/// <summary>
/// Electron implementation of IAppStateManager that combines DekuStateManager's application-level state
/// with Electron-specific window and tab information via PersistentApplicationState.
/// </summary>
public class ElectronAppStateManager : IAppStateManager
{
    private readonly BackendPlatformInfo _backendPlatformInfo;
    private readonly DekuStateManager _dekuStateManager;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Kept only in this instance: SetLastCreatedBrain writes it and GetAppState reports it.
    /// </summary>
    private Guid? _lastCreatedBrainId;

    /// <summary>
    /// Raised only when a caller invokes RaiseContainerActivated; nothing in this class raises it
    /// otherwise.
    /// </summary>
    public event EventHandler<Guid>? ContainerActivated;
    public event EventHandler<Guid>? TabSwitched;

    public void RaiseContainerActivated(object sender, Guid containerId)
    {
        ContainerActivated?.Invoke(sender, containerId);
    }

    public void RaiseTabSwitched(object sender, Guid tabId)
    {
        TabSwitched?.Invoke(sender, tabId);
    }

    public ElectronAppStateManager(BackendPlatformInfo backendPlatformInfo, DekuStateManager dekuStateManager,
        IServiceProvider serviceProvider)
    {
        _backendPlatformInfo = backendPlatformInfo;
        _dekuStateManager = dekuStateManager;
        _serviceProvider = serviceProvider;
        // Forwards DekuStateManager's tab switches through this object's TabSwitched event,
        // keeping the original sender.
        _dekuStateManager.TabSwitched += (sender, tabId) => RaiseTabSwitched(sender, tabId);
    }

    public AppState GetAppState()
    {
        var sAppState = _dekuStateManager.GetAppState();

        var appState = new AppState
        {
            Platform = "Norvanex",
            AppVersion = _backendPlatformInfo.ApplicationVersion?.ToString(),
            IsAppFullyInitialized = _dekuStateManager.IsAppFullyInitializedAndReady,
            IsPerformingStartupChecks = _dekuStateManager.IsPerformingAppStartupChecks,
            IsSyncInProgress = sAppState.IsSyncInProgress,
            LastCreatedBrainId = _lastCreatedBrainId,
            LastSyncedBrainId = sAppState.LastSyncedBrainId,
            LastSyncTime = sAppState.LastSyncTime,
        };

        // Use the delegate from DekuStateManager
        appState.IsBrainBoxDialogOpen = _dekuStateManager.IsBrainBoxDialogShowingFunc?.Invoke() ?? false;

        // Electron-specific: Get window info from the WebView window manager
        try
        {
            // ValidBrowserWindows blocks on the Electron bridge and must NOT be wrapped in Task.Run,
            // which could starve the thread pool under concurrent requests.
            var windows = ElectronWindowManager.ValidBrowserWindows;
            // If enumerating the windows throws, ActiveWindowId is left unset and WindowCount
            // falls back to 1.
            appState.WindowCount = windows.Count();
            appState.ActiveWindowId = ElectronWindowManager.LastFocusedWindowId;
        }
        catch
        {
            // If computing WindowCount fails, fall back to a single window
            appState.WindowCount = 1;
        }


        // Electron-specific: Get slot info from the global web view pool manager
        try
        {
            // The slot fields are filled only when the pool manager is registered; otherwise they
            // keep their defaults.
            if (_serviceProvider.GetService(typeof(ElectronGlobalWebViewPoolManager)) is ElectronGlobalWebViewPoolManager poolManager)
            {
                appState.SlotCount = poolManager.GetTotalSlotCount();
                appState.AvailableSlotsCount = poolManager.GetAvailableSlotCount();
                appState.MaxSlotsPerWindow = poolManager.GetMaxSlotsPerWindow();
            }
        }
        catch
        {
            // Slot info is optional
        }

        // Electron-specific: Get tab info from the persistent application state
        try
        {
            if (_serviceProvider.GetService(typeof(IPersistentApplicationState)) is ElectronPersistentApplicationState persistentState)
            {
                // Get active tab from the window tab manager
                var activeTabId = Guid.Empty;
                // Windows are ordered so the active window comes first and the rest keep their
                // order. The first window with an active tab wins. For example, with windows 3 and
                // 7 and active window 7, window 7 is checked first, and if it has no active tab,
                // window 3's active tab is used.
                foreach (var windowId in persistentState.GetRegisteredWindowIds()
                             .OrderBy(id => id == appState.ActiveWindowId ? 0 : 1))
                {
                    var windowTabManager = persistentState.GetWindowTabManager(windowId);
                    if (windowTabManager != null)
                    {
                        var activeTab = windowTabManager.GetActiveTab();
                        if (activeTab != null)
                        {
                            activeTabId = activeTab.Id;
                            break;
                        }
                    }
                }
                // Guid.Empty here means no window reported an active tab, so null is reported
                // instead.
                appState.ActiveTabId = activeTabId == Guid.Empty ? null : activeTabId;

                // Get all tabs
                var allTabs = persistentState.GetAllTabs();
                // TabCount is set before the loop. If an exception occurs part way through, it
                // still holds the full count, while Tabs holds only the entries already added.
                appState.TabCount = allTabs.Count;

                foreach (var tab in allTabs)
                {
                    var isActive = tab.Id == activeTabId;

                    appState.Tabs.Add(new AppStateTab
                    {
                        Id = tab.Id,
                        BrainId = tab.BrainId,
                        BrainName = tab.BrainName,
                        IsBrainsListTab = tab.IsBrainsListPageTab,
                        IsBrainBoxTab = tab.IsBrainBox,
                        IsActive = isActive,
                        ActiveThoughtId = tab.TabState?.ActiveThoughtId,
                        ActiveThoughtName = tab.TabState?.ThoughtName
                    });

                    // The current brain and page flags are taken from the tab that matched the
                    // active tab id.
                    if (isActive)
                    {
                        // A tab with an empty BrainId reports no current brain.
                        appState.CurrentBrainId = tab.BrainId == Guid.Empty ? null : tab.BrainId;
                        appState.CurrentBrainName = tab.BrainName;
                        appState.IsOnBrainsListPage = tab.IsBrainsListPageTab;
                        appState.IsOnBrainBoxPage = tab.IsBrainBox;
                        appState.ActiveThoughtId = tab.TabState?.ActiveThoughtId;
                        appState.ActiveThoughtName = tab.TabState?.ThoughtName;
                    }
                }
            }
        }
        catch
        {
            // Tab info is optional
        }

        return appState;
    }

    public void SetLastCreatedBrain(Guid brainId)
    {
        _lastCreatedBrainId = brainId;
    }

    public void SetLastSyncedBrain(Guid brainId, DateTime syncTime)
    {
        _dekuStateManager.SetLastSyncedBrain(brainId, syncTime);
    }

    public void SetLastSearch(string query, Guid brainId, string brainName, int resultCount)
    {
        _dekuStateManager.SetLastSearch(query, brainId, brainName, resultCount);
    }

    /// <summary>
    /// A pass-through property, so the delegate GetAppState invokes is the one stored in
    /// DekuStateManager.
    /// </summary>
    public Func<bool>? IsBrainBoxDialogShowingFunc
    {
        get => _dekuStateManager.IsBrainBoxDialogShowingFunc;
        set => _dekuStateManager.IsBrainBoxDialogShowingFunc = value;
    }
}
