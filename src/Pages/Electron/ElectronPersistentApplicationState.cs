using Deku.Services;
using Deku.Services.Platform;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TheBrain.Client;
using TheBrain.Client.Data;
using TheBrain.Client.Data.Repositories;
using TheBrain.Client.Model;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using TheBrain.Core;
using TheBrain.Core.Model;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using VulcanShared.Controls;

namespace Norvanex.Services
{
    /// <summary>
    /// Supports multiple windows, each with multiple tabs.
    ///
    /// Tab state includes UserId to ensure tabs are only restored for their owning user.
    /// </summary>
    public class ElectronPersistentApplicationState : IPersistentApplicationState
    {
        private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.Services.ElectronPersistentApplicationState");
        private readonly DekuStateManager _dekuStateManager;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// A burst of Persist calls spaced under 500 ms apart collapses into a single save, 500 ms
        /// after the last call.
        /// </summary>
        private const int DEBOUNCE_DELAY_MS = 500;

        private CancellationTokenSource _debounceCts;
        private readonly object _debounceLock = new object();
        /// <summary>
        /// At most one PersistCoreAsync runs at a time. Debounced callers skip instead of waiting;
        /// forced callers wait up to 2 seconds.
        /// </summary>
        private readonly SemaphoreSlim _persistLock = new SemaphoreSlim(1, 1);
        private bool _isRestoring;
        private bool _skipRestoration; // Set by ClearAllPendingRestoreState when new window is being opened
        private bool _persistenceDisabled; // Set when a second process takes over; see DisablePersistence
        /// <summary>
        /// This flag is read from the debounce task on a thread-pool thread as well as from the
        /// caller.
        /// </summary>
        private volatile bool _persistenceSuspended; // Set while a remote startup is fetching content; see SuspendPersistence

        // Window management
        private readonly ConcurrentDictionary<int, IWindowTabManager> _windowTabManagers = new();
        /// <summary>
        /// A true value means the window still waits for its stored tabs. Persist does nothing
        /// while any entry is true.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _windowsPendingTabRestore = new();
        /// <summary>
        /// AssignWindowStateIndex hands out the lowest index not already present in this map.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> _windowStateIndexMap = new(); // Maps window ID to index in PersistentApplicationState
        /// <summary>
        /// Once a window is listed here, IsWindowPendingTabRestore(int) and AssignWindowStateIndex
        /// ignore it.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> _fullyInitializedWindows = new(); // Windows that have completed page load and restoration
        /// <summary>
        /// Each source is completed with the restored route, or with null when the window stops
        /// pending. It is removed when signalled, so it completes at most once.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _windowRestorationCompletionSources = new();

        // Pre-computed bounds for closed windows - used during quit to avoid race conditions
        // Safe to cache: the most recent Normal state bounds are what we want to persist regardless
        // of how many times the window is closed/reopened or what monitor it's on
        private readonly ConcurrentDictionary<int, (int X, int Y, int Width, int Height, bool IsMaximized)> _cachedWindowBounds = new();

        /// <summary>
        /// Holds the reply of the "window-getNormalBounds" host call. When Success is not true, the
        /// other fields are not used.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        private class NormalBoundsResult
        {
            public bool Success { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// Loads the window states from the database.
        /// Used during pre-startup to determine if we should skip the setup wizard
        /// and restore tabs without requiring a logged-in session.
        /// </summary>
        public static List<PersistentWindowState> LoadStoredWindowStates(CoreConfiguration config)
        {
            try
            {
                // Reads the settings straight from the database rather than through the session's
                // DesktopSettings. A null or empty result falls through to an empty list.
                var states = DesktopSettings.LoadPersistentApplicationStateDirect(key => 
                    SqliteClientDataConnectionManager.ReadMetaSettingDirect(config, key));
                if (states != null && states.Count > 0)
                {
                    Logger.Info(LogMessage.Create($"Loaded {states.Count} window states from database"));
                    return states;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"Failed to load window states: {ex.Message}"));
            }
            // Failures also yield an empty list, so callers only need to check Count.
            return new List<PersistentWindowState>();
        }

        /// <summary>
        /// Whether the app was last closed while showing no brain window, only the standalone
        /// content windows. On startup this lets us skip the login and welrelio list, and
        /// restore just those windows.
        /// </summary>
        public static bool LoadStartsWithoutBrainWindow(CoreConfiguration config)
        {
            try
            {
                var flag = SqliteClientDataConnectionManager.ReadMetaSettingDirect(
                    config, "standalonecontentwindows.withoutbrainwindow");
                // A missing, unparseable or false flag means a normal start with a brain window.
                if (!bool.TryParse(flag, out var withoutBrainWindow) || !withoutBrainWindow)
                    return false;

                // The flag alone isn't enough: require some content windows to actually be stored.
                var entries = SqliteClientDataConnectionManager.ReadMetaSettingDirect(
                    config, "standalonecontentwindows.entries");
                // The setting holds a JSON string literal, which is unwrapped once before the
                // entries are read.
                var storedJson = string.IsNullOrEmpty(entries) ? null : JsonConvert.DeserializeObject<string>(entries);
                return StandaloneContentWindowEntries.Read(storedJson).Count > 0;
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"Failed to read whether to start without a brain window: {ex.Message}"));
                // Any read error falls back to a normal start.
                return false;
            }
        }

        /// <summary>
        /// Records whether the app is running with no brain window - only the standalone content
        /// windows - and so should start that way rather than reopening the last brain.
        /// </summary>
        public void SetStandaloneContentWindowsWithoutBrainWindow(bool withoutBrainWindow)
        {
            AppStateSettings.StandaloneContentWindowsWithoutBrainWindow = withoutBrainWindow;
        }

        private DesktopSettings AppStateSettings => _dekuStateManager.AppStateSettings;

        /// <summary>
        /// Whether we are currently restoring tabs in a workspace.
        /// </summary>
        public bool IsRestoring => _isRestoring;

        /// <summary>
        /// Whether restoration was skipped (e.g., because a new window is being opened).
        /// </summary>
        public bool IsRestorationSkipped => _skipRestoration;

        public ElectronPersistentApplicationState(DekuStateManager dekuStateManager, IServiceProvider serviceProvider)
        {
            _dekuStateManager = dekuStateManager;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Registers a tab manager for a specific window.
        /// Called when a window is created and its tab manager is initialized.
        /// </summary>
        public void RegisterWindowTabManager(int windowId, IWindowTabManager windowTabManager)
        {
            _windowTabManagers[windowId] = windowTabManager;

            // Pre-populate bounds cache so a close before OnContentReady can still produce valid bounds
            if (_windowStateIndexMap.TryGetValue(windowId, out var stateIndex))
            {
                var persistedStates = AppStateSettings.PersistentApplicationState;
                // The stored list may have been rewritten since the index was assigned, so the
                // index can be past its end.
                if (persistedStates != null && stateIndex < persistedStates.Count)
                {
                    var ws = persistedStates[stateIndex];
                    _cachedWindowBounds[windowId] = (ws.X, ws.Y, ws.Width, ws.Height, ws.IsMaximized);
                }
            }
        }

        /// <summary>
        /// Unregisters a tab manager when a window is closed.
        /// </summary>
        public void UnregisterWindowTabManager(int windowId)
        {
            // This keeps the state index, initialized flag and cached bounds. CleanupClosedWindow
            // drops those as well.
            _windowTabManagers.TryRemove(windowId, out _);
            _windowsPendingTabRestore.TryRemove(windowId, out _);
        }

        /// <summary>
        /// Cleans up a closed window. Called after OnClosed when cached bounds are still valid.
        /// </summary>
        public void CleanupClosedWindow(int windowId)
        {
            // This drops every per-window entry, cached bounds included, so a forced save can no
            // longer place this window.
            _windowTabManagers.TryRemove(windowId, out _);
            _windowsPendingTabRestore.TryRemove(windowId, out _);
            _windowStateIndexMap.TryRemove(windowId, out _);
            _fullyInitializedWindows.TryRemove(windowId, out _);
            _cachedWindowBounds.TryRemove(windowId, out _);
        }

        /// <summary>
        /// Gets all registered window IDs.
        /// </summary>
        public IReadOnlyCollection<int> GetRegisteredWindowIds()
        {
            // Returns a copy, so callers can enumerate it while windows register or close.
            return _windowTabManagers.Keys.ToList().AsReadOnly();
        }

        /// <summary>
        /// Gets the window ID that contains a specific tab.
        /// Returns 0 if not found.
        /// </summary>
        public int GetWindowIdForTab(Guid tabId)
        {
            // 0 doubles as the not-found value, so window IDs are expected to be positive.
            // RestoreTabsAsync(IPlatformWindow) relies on the same convention.
            foreach (var (windowId, manager) in _windowTabManagers)
            {
                if (manager.Tabs.Any(t => t.Id == tabId))
                {
                    return windowId;
                }
            }
            return 0;
        }

        /// <summary>
        /// Gets the tab manager for a specific window, or null if not found.
        /// </summary>
        public IWindowTabManager GetWindowTabManager(int windowId)
        {
            return _windowTabManagers.TryGetValue(windowId, out var manager) ? manager : null;
        }

        /// <summary>
        /// Gets all tabs across all windows as a combined list.
        /// </summary>
        public IReadOnlyList<IBrainTab> GetAllTabs()
        {
            // Tabs follow dictionary enumeration order, not window creation order.
            var allTabs = new List<IBrainTab>();
            foreach (var manager in _windowTabManagers.Values)
            {
                allTabs.AddRange(manager.Tabs);
            }
            return allTabs;
        }

        /// <summary>
        /// Sets the window tab manager for persistence.
        /// Called after WindowTabManager is instantiated in the main window component.
        /// This is for backwards compatibility - prefer RegisterWindowTabManager for multi-window.
        /// </summary>
        [Obsolete("Use RegisterWindowTabManager(int windowId, IWindowTabManager) instead")]
        public void SetWindowTabManager(IWindowTabManager windowTabManager)
        {
            // The first valid window is taken as the main one.
            var mainWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
            if (mainWindow != null)
            {
                RegisterWindowTabManager(mainWindow.Id, windowTabManager);
            }
        }

        /// <summary>
        /// Triggers a debounced save of the window state.
        /// Called by ElectronBrainTab and other components when tab state changes.
        /// </summary>
        public void Persist()
        {
            // Don't persist if Electron is unavailable - would fail with connection error
            if (ElectronShutdownGuard.IsElectronUnavailable)
            {
                return;
            }

            // Don't persist until the app is fully initialized
            if (!_dekuStateManager.IsAppFullyInitializedAndReady)
            {
                return;
            }

            // Don't persist during restoration - TabActivated events fire during Navigate calls which change tab order,
            // but the target tab wouldn't be in the list yet, causing the order index to be -1
            if (_isRestoring || _windowsPendingTabRestore.Any(kvp => kvp.Value))
            {
                return;
            }

            // Don't persist while something else owns the app state - see SuspendPersistence().
            if (_persistenceSuspended)
            {
                return;
            }

            // Cancel existing debounce timer and start a new one
            lock (_debounceLock)
            {
                // Cancelling wakes the older task's Task.Delay with OperationCanceledException, so
                // only the latest request reaches PersistAsync.
                _debounceCts?.Cancel();
                _debounceCts = new CancellationTokenSource();
                var token = _debounceCts.Token;

                // The save runs on the thread pool, so Persist returns at once.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(DEBOUNCE_DELAY_MS, token);
                        // This covers a cancel that lands just as the delay completes.
                        if (!token.IsCancellationRequested)
                        {
                            // force: false skips the save if another save holds the lock, and
                            // reads bounds live from the windows.
                            await PersistAsync(force: false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Debounce was cancelled by new persist request, this is expected
                    }
                });
            }
        }

        /// <summary>
        /// Marks that the app is exiting and Electron is no longer available.
        /// Called before closing all windows to prevent persist failures during shutdown.
        /// </summary>
        public void SetExiting()
        {
            ElectronShutdownGuard.SetElectronUnavailable();
        }

        /// <summary>
        /// Persists the current window state immediately using dynamic cache-first strategy.
        /// Captures current bounds for non-closed windows, uses cached bounds for closed windows.
        /// </summary>
        /// <param name="force">If true, waits for an in-progress save and uses cached bounds instead of querying the windows.</param>
        /// <param name="excludeWindowId">Window ID to exclude from the save (used when closing a window).</param>
        public async Task PersistAsync(bool force = false, int excludeWindowId = 0)
        {
            // Another process owns the app state now - writing our in-memory snapshot back would
            // revert whatever it changed (login, account switch) and leave a dead startup screen.
            if (_persistenceDisabled)
            {
                return;
            }

            // Don't persist during remote startup - would overwrite workspace with empty values
            // if WindowTabManager isn't ready.
            if (_persistenceSuspended)
            {
                return;
            }

            // Skip persistence while there is no signed-in user
            var clientInfo = _serviceProvider.GetService<VulcanClientInfo>();
            // If VulcanClientInfo isn't registered, the comparison is false and the save goes
            // ahead.
            if (clientInfo?.UserId == Guid.Empty)
            {
                return;
            }

            // Skip persistence when Electron is unavailable (during shutdown or failures)
            // unless forced (Exit App needs to persist the cached window states)
            if (!force && ElectronShutdownGuard.IsElectronUnavailable)
            {
                return;
            }

            // Use semaphore to prevent concurrent persist operations (especially during Exit App)
            // If force=true, we must wait for any in-progress persist to complete, then do our own.
            // If force=false, skip entirely if another persist is in progress (debounced path).
            if (!force)
            {
                // For non-forced (debounced) calls, try a zero-wait check
                var acquired = await _persistLock.WaitAsync(0);
                if (!acquired)
                {
                    // Another persist is in progress, skip this cached-only refresh
                    return;
                }
            }
            else
            {
                // For forced calls, wait for any in-progress persist to finish first
                var acquired = await _persistLock.WaitAsync(TimeSpan.FromSeconds(2));
                // The 2 second bound keeps Exit App from waiting forever on a stuck save. On
                // timeout nothing is written.
                if (!acquired)
                {
                    Logger.Warn(LogMessage.Create("Could not acquire persist lock within timeout"));
                    return;
                }
            }

            try
            {
                // The 5 second token is checked between windows in PersistCoreAsync. Expiry
                // surfaces as the OperationCanceledException logged below.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await PersistCoreAsync(force, excludeWindowId, cts.Token);
            }
            catch (OperationCanceledException)
            {
                Logger.Warn(LogMessage.Create("Persist operation timed out"));
            }
            catch (ObjectDisposedException)
            {
                // Service already disposed, safe to ignore during shutdown
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to persist window state: {ex.Message}"));
            }
            finally
            {
                // Releasing in finally keeps a failed save from blocking every later one. During
                // shutdown the semaphore may already be disposed.
                try { _persistLock.Release(); }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Core persist logic. Must only be called while holding _persistLock.
        /// </summary>
        private async Task PersistCoreAsync(bool force, int excludeWindowId, CancellationToken ct)
        {
            // Collect tab state from all registered window tab managers
            var windowTabData = new Dictionary<int, (List<PersistentTabState> Tabs, int SelectedTabIndex)>();
            // The default excludeWindowId of 0 excludes nothing. The keys are a snapshot, so a
            // window may unregister before it is read below.
            var windowIds = _windowTabManagers.Keys.Where(id => id != excludeWindowId).ToList();

            foreach (var windowId in windowIds)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (!_windowTabManagers.TryGetValue(windowId, out var wtm))
                    {
                        continue;
                    }

                    var persistentTabs = new List<PersistentTabState>();
                    var selectedTabIndex = 0;
                    var activeTab = wtm.GetActiveTab();

                    // Resolve the tab to persist as selected: if it's a login tab,
                    // use the previous tab instead.
                    Guid savedTabId;
                    // Login tabs are never saved, so a selected login tab would point at nothing.
                    // The tab that was active before it is saved as selected instead. If that tab
                    // isn't among the saved ones, selectedTabIndex stays 0.
                    if (activeTab != null && IsLoginTab(activeTab) && wtm is ElectronWindowTabManager ewtm)
                    {
                        savedTabId = ewtm.PreviousActiveTabId;
                    }
                    else
                    {
                        savedTabId = activeTab?.Id ?? Guid.Empty;
                    }

                    for (var i = 0; i < wtm.Tabs.Count; i++)
                    {
                        var tab = wtm.Tabs[i];

                        if (IsLoginTab(tab))
                            continue;

                        if (tab.Id == savedTabId)
                        {
                            // The index counts saved tabs only. For example, tabs [A, login, B]
                            // with B active save as [A, B] with selectedTabIndex 1.
                            selectedTabIndex = persistentTabs.Count;
                        }

                        persistentTabs.Add(GetPersistentTabState(tab));
                    }

                    // Windows with no tabs, or only login tabs, are left out of the save.
                    if (persistentTabs.Count > 0)
                    {
                        windowTabData[windowId] = (persistentTabs, selectedTabIndex);
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Tab manager was disposed, skip it
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.Warn(LogMessage.Create($"Failed to collect tab state for window {windowId}: {ex.Message}"));
                }
            }

            // Don't save if no windows with tabs (e.g., during sign-out)
            // Preserves persisted state so it can be restored on next login
            if (windowTabData.Count == 0)
            {
                // Returning here leaves the stored state untouched instead of overwriting it with
                // an empty list.
                return;
            }

            var windowStatesWithBounds = new List<PersistentWindowState>();

            foreach (var (windowId, tabData) in windowTabData)
            {
                ct.ThrowIfCancellationRequested();

                // The forced path never calls into Electron; it uses cached bounds or the
                // defaults.
                if (force)
                {
                    // Exit App mode: use cached bounds (Electron is shutting down, can't query windows)
                    if (_cachedWindowBounds.TryGetValue(windowId, out var cached))
                    {
                        // IsActive stays false here; the fallback after the loop marks one window
                        // active.
                        windowStatesWithBounds.Add(new PersistentWindowState
                        {
                            X = cached.X,
                            Y = cached.Y,
                            Width = cached.Width,
                            Height = cached.Height,
                            IsMaximized = cached.IsMaximized,
                            IsActive = false,
                            TabStates = tabData.Tabs,
                            SelectedTabIndex = tabData.SelectedTabIndex
                        });
                    }
                    else
                    {
                        // No cached bounds: use defaults
                        windowStatesWithBounds.Add(new PersistentWindowState
                        {
                            X = 100,
                            Y = 100,
                            Width = 1200,
                            Height = 800,
                            IsMaximized = false,
                            IsActive = false,
                            TabStates = tabData.Tabs,
                            SelectedTabIndex = tabData.SelectedTabIndex
                        });
                    }

                    continue;
                }

                try
                {
                    var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
                    if (window == null)
                    {
                        // Window no longer exists or is destroyed, use cached bounds
                        if (_cachedWindowBounds.TryGetValue(windowId, out var cached))
                        {
                            windowStatesWithBounds.Add(new PersistentWindowState
                            {
                                X = cached.X,
                                Y = cached.Y,
                                Width = cached.Width,
                                Height = cached.Height,
                                IsMaximized = cached.IsMaximized,
                                IsActive = false,
                                TabStates = tabData.Tabs,
                                SelectedTabIndex = tabData.SelectedTabIndex
                            });
                        }
                        continue;
                    }

                    // Capture current bounds
                    var isMaximized = await window.IsMaximizedAsync();
                    Rectangle bounds;

                    // A maximized window is saved with its restored (Normal) bounds plus
                    // IsMaximized = true, so after a restore it can unmaximize to its earlier
                    // size.
                    if (isMaximized)
                    {
                        // For maximized windows, save the Normal (restored) bounds
                        var normalBounds = await HostHookHelper.CallAsync<NormalBoundsResult>(
                            "window-getNormalBounds", Logger,
                            new { windowId = window.Id });

                        // A null reply or Success == false falls back to 100,100 with size
                        // 1200x800.
                        if (normalBounds?.Success == true)
                        {
                            bounds = new Rectangle(normalBounds.X, normalBounds.Y, normalBounds.Width, normalBounds.Height);
                        }
                        else
                        {
                            // Fallback to defaults if we can't get normal bounds
                            bounds = new Rectangle(100, 100, 1200, 800);
                        }
                    }
                    else
                    {
                        bounds = await ElectronWindowManager.GetWindowBoundsAsync(window.Id);
                    }

                    // Skip windows at extreme off-screen positions (e.g., hidden standalone windows)
                    if (bounds.X < -20000 || bounds.Y < -20000)
                    {
                        continue;
                    }

                    var isFocused = await window.IsFocusedAsync();
                    var isAlwaysOnTop = await window.IsAlwaysOnTopAsync();

                    // Update the cache for this window so it is valid if the window closes before next capture
                    _cachedWindowBounds[windowId] = (X: bounds.X, Y: bounds.Y, Width: bounds.Width, Height: bounds.Height, IsMaximized: isMaximized);

                    windowStatesWithBounds.Add(new PersistentWindowState
                    {
                        X = bounds.X,
                        Y = bounds.Y,
                        Width = bounds.Width,
                        Height = bounds.Height,
                        IsMaximized = isMaximized,
                        IsAlwaysOnTop = isAlwaysOnTop,
                        IsActive = isFocused,
                        TabStates = tabData.Tabs,
                        SelectedTabIndex = tabData.SelectedTabIndex
                    });

                }
                catch (Exception ex)
                {
                    // Logged at Debug because windows that are closing routinely throw here.
                    Logger.Debug(LogMessage.Create($"PersistCoreAsync: Window {windowId} error: {ex.Message}"));

                    // If querying window info fails (window closing/closed/destroyed), use cached bounds
                    if (_cachedWindowBounds.TryGetValue(windowId, out var cached))
                    {
                        windowStatesWithBounds.Add(new PersistentWindowState
                        {
                            X = cached.X,
                            Y = cached.Y,
                            Width = cached.Width,
                            Height = cached.Height,
                            IsMaximized = cached.IsMaximized,
                            IsActive = false,
                            TabStates = tabData.Tabs,
                            SelectedTabIndex = tabData.SelectedTabIndex
                        });
                    }
                }
            }

            if (windowStatesWithBounds.Count > 0)
            {
                // Ensure at least one window is marked active (fallback for force=true where we can't query focus)
                if (!windowStatesWithBounds.Any(s => s.IsActive))
                {
                    windowStatesWithBounds[0].IsActive = true;
                }

                // Save window states to DesktopSettings (which will save to DB)
                AppStateSettings.PersistentApplicationState = windowStatesWithBounds;
            }
        }

        private void ReserveBrainTabNumber(PersistentTabState tabState, Guid tabId)
        {
            // BrainTabNumber 0 means the tab has no number, and nothing is reserved.
            if (tabState.BrainId != Guid.Empty && tabState.BrainTabNumber > 0)
            {
                _serviceProvider.GetService<BrainTabNumbers>()?.Reserve(
                    tabState.BrainId, tabId, tabState.BrainTabNumber);
            }
        }

        /// <summary>
        /// Converts a tab to persistent state format.
        /// </summary>
        private PersistentTabState GetPersistentTabState(IBrainTab tab)
        {
            var state = new PersistentTabState
            {
                UserId = tab.UserId,
                IsBrainsListPageTab = tab.IsBrainsListPageTab,
                IsInboxTab = tab.IsBrainBox
            };

            // For a brain tab, IsBrainsListPageTab is forced false, because GetRouteForTabState
            // checks that flag before the brain.
            if (tab.BrainId != Guid.Empty)
            {
                state.BrainId = tab.BrainId;
                state.CopyFromTabState(tab.TabState);
                state.IsBrainsListPageTab = false;
                // Yields 0 when BrainTabNumbers isn't registered, which ReserveBrainTabNumber
                // later skips.
                state.BrainTabNumber = _serviceProvider.GetService<BrainTabNumbers>()
                    ?.GetNumber(tab.BrainId, tab.Id) ?? 0;
            }

            return state;
        }

        /// <summary>
        /// Checks if a specific window is still pending tab restore.
        /// Returns false after ClearAllPendingRestoreState or if the window is fully initialized.
        /// </summary>
        public bool IsWindowPendingTabRestore(IPlatformWindow window)
        {
            return _windowsPendingTabRestore.Any(kvp => kvp.Value && !_fullyInitializedWindows.ContainsKey(kvp.Key));
        }

        /// <summary>
        /// Checks if a specific window (by ID) is still pending tab restore.
        /// Returns false if restoration is being skipped (new window opening) or the window is fully initialized.
        /// </summary>
        public bool IsWindowPendingTabRestore(int windowId)
        {
            if (_skipRestoration)
            {
                return false;
            }

            // Don't restore tabs for already-initialized windows
            if (_fullyInitializedWindows.ContainsKey(windowId))
            {
                return false;
            }
            return _windowsPendingTabRestore.GetValueOrDefault(windowId, false);
        }

        public void RemoveWindowPendingTabRestore(IPlatformWindow window)
        {
            // No-op: this platform identifies windows by ID, not object reference.
        }

        /// <summary>
        /// Removes a window from the pending tab restore list.
        /// </summary>
        public void RemoveWindowPendingTabRestore(int windowId)
        {
            // Removing the entry also completes any waiting source with null.
            _windowsPendingTabRestore.TryRemove(windowId, out _);

            // Signal restoration complete with null (no specific route - use workspace content as-is)
            SignalRestorationComplete(windowId, null);
        }

        /// <summary>
        /// Marks a window as fully initialized (page loaded and tabs restored).
        /// Prevents accidental re-triggering of tab restoration on subsequent URL changes.
        /// </summary>
        public void MarkWindowFullyInitialized(int windowId)
        {
            // This stays set until CleanupClosedWindow.
            _fullyInitializedWindows[windowId] = true;
        }

        /// <summary>
        /// Updates the cached bounds for a window from its current position.
        /// Called periodically during content load to ensure bounds are always available,
        /// even if OnContentReady does not fire before window close.
        /// </summary>
        public async Task UpdateCachedBoundsAsync(int windowId)
        {
            try
            {
                var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
                if (window == null)
                    return;

                var isMaximized = await window.IsMaximizedAsync();
                var bounds = await ElectronWindowManager.GetWindowBoundsAsync(window.Id);

                // Same off-screen cut-off as PersistCoreAsync, so hidden windows never seed the
                // cache.
                if (bounds.X < -20000 || bounds.Y < -20000)
                    return;

                _cachedWindowBounds[windowId] = (X: bounds.X, Y: bounds.Y, Width: bounds.Width, Height: bounds.Height, IsMaximized: isMaximized);
            }
            catch
            {
                // Window may not be available yet, ignore
            }
        }

        /// <summary>
        /// Sets up a window to restore from persistent state at index 0.
        /// Called just before window creation.
        /// </summary>
        public void SetupFirstWindowForRestore(int windowId)
        {
            // After ClearAllPendingRestoreState, setup calls are ignored until
            // PrepareReopenSession resets the flag.
            if (_skipRestoration)
            {
                return;
            }

            _windowsPendingTabRestore[windowId] = true;
            _windowStateIndexMap[windowId] = 0;
        }

        /// <summary>
        /// Sets up a window to restore from a specific state index.
        /// </summary>
        public void SetupWindowForRestore(int windowId, int stateIndex)
        {
            if (_skipRestoration)
            {
                return;
            }

            _windowsPendingTabRestore[windowId] = true;
            _windowStateIndexMap[windowId] = stateIndex;
        }

        /// <summary>
        /// Sets up the completion source for a window's restoration.
        /// Called when a window is created with a specific route that might need restoration.
        /// </summary>
        public void SetupRestorationCompletionSource(int windowId)
        {
            // Only windows already marked pending get a source. For others,
            // GetRestorationCompletionSource returns null.
            if (_skipRestoration || !_windowsPendingTabRestore.GetValueOrDefault(windowId, false))
            {
                return;
            }

            _windowRestorationCompletionSources[windowId] = new TaskCompletionSource<string>();
        }

        /// <summary>
        /// Gets the restoration completion source for a window, if one exists.
        /// </summary>
        public TaskCompletionSource<string> GetRestorationCompletionSource(int windowId)
        {
            _windowRestorationCompletionSources.TryGetValue(windowId, out var tcs);
            return tcs;
        }

        /// <summary>
        /// Signals that a window's restoration is complete with the specified route.
        /// </summary>
        private void SignalRestorationComplete(int windowId, string route)
        {
            if (_windowRestorationCompletionSources.TryRemove(windowId, out var tcs))
            {
                tcs.TrySetResult(route);
            }
        }

        /// <summary>
        /// Restores windows from persistent state (PersistentApplicationState).
        /// </summary>
        public Task<List<IPlatformWindow>> RestoreWindowsAsync(bool restoreTabs)
        {
            // Window restoration happens elsewhere, so this returns an empty list.
            return Task.FromResult(new List<IPlatformWindow>());
        }

        /// <summary>
        /// Stops this process from writing window or tab state.
        /// Called when a second process - a login handoff from the first - takes over the app.
        /// That process owns the app state from then on; anything saved here would be its stale
        /// startup state and would undo the login it just made.
        /// </summary>
        public void DisablePersistence()
        {
            Logger.Info(LogMessage.Create($"Window and tab state will not be saved by this process"));
            // No method here clears this flag. Persist doesn't check it, so debounced saves are
            // still scheduled and then return early in PersistAsync.
            _persistenceDisabled = true;
        }

        /// <summary>
        /// Pauses state saving while remote content is being fetched.
        /// </summary>
        /// <remarks>
        /// During a remote account startup the window fetches its content itself while the
        /// in-memory state may still reflect the previous account. Saving is held until the
        /// content has loaded, then resumed.
        ///
        /// The debounced save is cancelled too - any one already scheduled could otherwise fire
        /// after resuming and save stale state anyway.
        /// </remarks>
        public void SuspendPersistence()
        {
            lock (_debounceLock)
            {
                // Setting the flag and cancelling under the same lock as Persist means no new
                // debounce timer can slip in between the two.
                _persistenceSuspended = true;
                _debounceCts?.Cancel();
            }
        }

        /// <summary>
        /// Resumes state saving.
        /// </summary>
        public void ResumePersistence()
        {
            // Resuming saves nothing by itself; the next Persist call schedules a save.
            _persistenceSuspended = false;
        }

        /// <summary>
        /// Whether a stored tab belongs to the given user - either under that user's id or as
        /// the local account or with no user at all.
        /// </summary>
        static bool IsTabOfUser(PersistentTabState tabState, Guid userId)
        {
            // Tabs stored under the local account or with no user count as belonging to every
            // user.
            return tabState.UserId == userId
                || tabState.UserId == Account.LOCAL_USER_ID
                || tabState.UserId == Guid.Empty;
        }

        /// <summary>
        /// Restores the stored tabs of a window into its tab manager, activates the stored
        /// selected tab and then removes the tabs the window opened with.
        /// Tabs that don't belong to the active user, or whose brain cannot be found,
        /// are restored as brains list tabs.
        /// </summary>
        public async Task RestoreTabsIntoWindowAsync(int windowId, PersistentWindowState windowState)
        {
            var tabManager = GetWindowTabManager(windowId) as ElectronWindowTabManager;
            if (tabManager == null)
            {
                // The caller retries while a window is still starting, so this is just startup timing.
                Logger.Warn(LogMessage.Create($"No tab manager to restore the tabs of an account into for window {windowId}"));
                return;
            }

            var tabStates = windowState.TabStates;
            // An empty list leaves the window's current tabs in place.
            if (tabStates.Count == 0)
                return;

            var activeTabIndex = windowState.SelectedTabIndex;
            // An out-of-range index selects the last tab. For example, 3 stored tabs with index 5
            // gives 2.
            if (activeTabIndex < 0 || activeTabIndex >= tabStates.Count)
                activeTabIndex = tabStates.Count - 1;

            // The tabs the window opened with - closed once the stored tabs are restored.
            var tabsToReplace = tabManager.Tabs.Select(t => t.Id).ToList();

            var restoredTabs = new List<IBrainTab>();
            var brainProvider = _serviceProvider.GetRequiredService<BrainProvider>();
            var activeUserId = _serviceProvider.GetRequiredService<VulcanClientInfo>().UserId;

            // This blocks Persist while tabs are added and removed. If a creation throws, the
            // original tabs stay open.
            _isRestoring = true;
            try
            {
                foreach (var tabState in tabStates)
                {
                    // The flag covers only the next creation, so it is set again for each tab.
                    tabManager.DoNotPersistApplicationStateOnNextTabCreation = true;

                    IBrainTab tab;
                    if (tabState.IsInboxTab)
                    {
                        tab = await tabManager.CreateTabFromRouteAsync("/brainbox", false);
                    }
                    else if (tabState.IsBrainsListPageTab || tabState.BrainId == Guid.Empty || !IsTabOfUser(tabState, activeUserId))
                    {
                        tab = await tabManager.CreateBrainsTabAsync(false);
                    }
                    else
                    {
                        var brain = await brainProvider.TryGetBrainAsync(tabState.UserId, tabState.BrainId);
                        if (brain == null)
                        {
                            tab = await tabManager.CreateBrainsTabAsync(false);
                        }
                        else
                        {
                            tab = await tabManager.CreateTabAsync(brain, tabState.ActiveThoughtId,
                                activateTab: false, skipAutoIndexOnLoad: false, tabState.BrainSettingsOverrides);
                            ReserveBrainTabNumber(tabState, tab.Id);
                            tabState.ApplyToTabState(tab.TabState);
                        }
                    }
                    restoredTabs.Add(tab);
                }

                // Activate the stored selected tab before removing the original ones.
                await tabManager.ActivateTabAsync(restoredTabs[activeTabIndex]);

                // Remove whatever tabs the window opened with.
                foreach (var tabId in tabsToReplace)
                    await tabManager.RemoveTabAsync(tabId, false);
            }
            finally
            {
                _isRestoring = false;
            }
        }

        /// <summary>
        /// Clears all pending restore state.
        /// Called when opening a new window via New Window or Ctrl+Click to prevent restoring previous tabs.
        /// This both clears pending restore and prevents AssignWindowStateIndex from re-assigning states.
        /// </summary>
        public void ClearAllPendingRestoreState()
        {
            Logger.Info(LogMessage.Create("Clearing all pending restore state"));
            // This stays set until PrepareReopenSession clears it.
            _skipRestoration = true;
            _windowsPendingTabRestore.Clear();
            _windowStateIndexMap.Clear();

            // Mark ALL existing windows as fully initialized
            foreach (var windowId in _windowTabManagers.Keys)
            {
                // Marking the existing windows initialized keeps them out of later restoration and
                // index assignment.
                _fullyInitializedWindows[windowId] = true;
            }
        }

        /// <summary>
        /// Prepares UI state for reopening the previous session. This method handles UI-side bookkeeping:
        /// - Validates app state is ready for restoration
        /// - Returns the saved windows
        /// - Resets _skipRestoration so AssignWindowStateIndex can run when windows are created
        ///
        /// Does NOT create windows directly or reset _windowStateIndexMap.
        /// </summary>
        /// <returns>The list of saved window states, or empty list if none available</returns>
        public List<PersistentWindowState> PrepareReopenSession()
        {
            // When the app isn't ready, this returns empty without touching _skipRestoration.
            if (!_dekuStateManager.IsAppFullyInitializedAndReady)
            {
                return new List<PersistentWindowState>();
            }

            // Reset skip restoration so AssignWindowStateIndex can actually assign states
            // This is needed when the menu item is clicked to re-open the session
            _skipRestoration = false;

            return AppStateSettings.PersistentApplicationState ?? new List<PersistentWindowState>();
        }

        /// <summary>
        /// Assigns a state index to a window based on its order of registration.
        /// Called when a new window is created but before it's registered with a tab manager.
        /// The first window to register gets index 0, second gets index 1, etc.
        /// Skips windows that are fully initialized (already displaying content) to prevent
        /// reopening old content windows when creating new windows.
        /// </summary>
        public void AssignWindowStateIndex(int windowId)
        {
            // Don't assign if restoration is globally disabled
            if (_skipRestoration)
            {
                return;
            }

            // Don't assign if this window is already fully initialized (has content loaded)
            if (_fullyInitializedWindows.ContainsKey(windowId))
            {
                return;
            }

            // Check if this window already has an assigned index
            if (_windowStateIndexMap.ContainsKey(windowId))
            {
                return;
            }

            var persistedStates = AppStateSettings.PersistentApplicationState;
            if (persistedStates == null)
            {
                return;
            }

            // Find the next available state index (first one not already assigned)
            var assignedIndices = _windowStateIndexMap.Values.ToHashSet();
            for (var i = 0; i < persistedStates.Count; i++)
            {
                if (!assignedIndices.Contains(i))
                {
                    _windowStateIndexMap[windowId] = i;
                    _windowsPendingTabRestore[windowId] = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Restores tabs for the first window pending restore.
        /// </summary>
        public async Task RestoreTabsAsync(IPlatformWindow window)
        {
            // Check if restoration is disabled
            if (_skipRestoration)
            {
                Logger.Info(LogMessage.Create("RestoreTabsAsync skipped: restoration disabled"));
                return;
            }

            _isRestoring = true;
            try
            {
                // Find any window pending restore
                var windowId = _windowsPendingTabRestore.FirstOrDefault(kvp => kvp.Value).Key;
                if (windowId > 0)
                {
                    await RestoreTabsForWindowAsync(windowId);
                }

                // The event fires even when no window was pending.
                WindowTabsRestored?.Invoke(window);
            }
            finally
            {
                _isRestoring = false;
            }
        }

        /// <summary>
        /// Restores tabs for a specific window by its ID.
        /// </summary>
        public async Task RestoreTabsAsync(int windowId)
        {
            if (_skipRestoration)
            {
                Logger.Info(LogMessage.Create($"RestoreTabsAsync skipped for window {windowId}: restoration disabled"));
                return;
            }

            if (!IsWindowPendingTabRestore(windowId))
            {
                return;
            }

            _isRestoring = true;
            try
            {
                await RestoreTabsForWindowAsync(windowId);
                // Passes null because only the window ID is known here.
                WindowTabsRestored?.Invoke(null);
            }
            finally
            {
                _isRestoring = false;
            }
        }

        /// <summary>
        /// Restores tabs for a specific window using the stored state index.
        /// </summary>
        private async Task RestoreTabsForWindowAsync(int windowId)
        {
            try
            {
                var persistedStates = AppStateSettings.PersistentApplicationState;
                if (persistedStates == null || persistedStates.Count == 0)
                {
                    Logger.Info(LogMessage.Create($"No window states to restore for window {windowId}"));
                    // Every early exit removes the pending flag. Doing so also completes any
                    // waiting completion source with null, so waiters don't hang.
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                // Get the state index assigned to this window
                if (!_windowStateIndexMap.TryGetValue(windowId, out var stateIndex))
                {
                    Logger.Warn(LogMessage.Create($"No state index mapping for window {windowId}"));
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                if (stateIndex >= persistedStates.Count)
                {
                    Logger.Warn(LogMessage.Create($"State index {stateIndex} out of range for window {windowId}"));
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                var windowState = persistedStates[stateIndex];
                if (windowState.TabStates.Count == 0)
                {
                    Logger.Info(LogMessage.Create($"No tabs to restore for window {windowId}"));
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                // Get the window's tab manager
                if (!_windowTabManagers.TryGetValue(windowId, out var tabManager))
                {
                    Logger.Warn(LogMessage.Create($"WindowTabManager not available for window {windowId}"));
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                if (tabManager is not ElectronWindowTabManager etm)
                {
                    Logger.Warn(LogMessage.Create($"WindowTabManager is not ElectronWindowTabManager for window {windowId}"));
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                var tabStates = windowState.TabStates;

                // Use saved selected tab index directly (clamped to valid range)
                var activeTabIndex = windowState.SelectedTabIndex;
                if (activeTabIndex < 0 || activeTabIndex >= tabStates.Count)
                {
                    activeTabIndex = tabStates.Count - 1;
                }

                Logger.Info(LogMessage.Create($"Restoring {tabStates.Count} tabs for window {windowId}, active tab index: {activeTabIndex}"));

                // Get the initial tab that was created when the window was opened
                var initialTab = tabManager.Tabs.FirstOrDefault();
                // The tab the window opened with is reused for the active stored state rather than
                // being closed and recreated.
                if (initialTab == null)
                {
                    Logger.Warn(LogMessage.Create($"No initial tab found for window {windowId}"));
                    RemoveWindowPendingTabRestore(windowId);
                    return;
                }

                // Reuse the initial tab for the active tab: switch its URL and preserve its tab state
                var activeTabState = tabStates[activeTabIndex];
                var activeRoute = GetRouteForTabState(activeTabState);

                if (!string.IsNullOrEmpty(activeRoute))
                {
                    await UpdateTabFromPersistentStateAsync(initialTab, activeTabState);
                    ReserveBrainTabNumber(activeTabState, initialTab.Id);
                    etm.RefreshTabsUI();

                    // Set the pending state on the slot to avoid race conditions
                    var slot = etm.WebViewPoolManager?.GetSlotForTab(initialTab.Id);
                    // Without a slot the completion source isn't signalled here.
                    // RemoveWindowPendingTabRestore below completes it with null instead.
                    if (slot != null)
                    {
                        // The route and tab state are stored on the slot before the completion
                        // source is signalled, so whoever awaits it finds them already set.
                        slot.PendingRoute = activeRoute;
                        slot.PendingTabState = initialTab.TabState;

                        // Send navigation + activation commands atomically
                        SignalRestorationComplete(windowId, activeRoute);
                        etm.FireTabActivated(initialTab.Id);
                    }
                }

                // Create the remaining tabs
                for (var i = 0; i < tabStates.Count; i++)
                {
                    if (i == activeTabIndex) continue; // Active tab already reused above

                    var tabState = tabStates[i];
                    var route = GetRouteForTabState(tabState);
                    if (!string.IsNullOrEmpty(route))
                    {
                        ExtendedBrainInfo brain = null;
                        // The brain stays null for empty, other-user or missing brains, and the
                        // tab is created without one.
                        if (tabState.BrainId != Guid.Empty
                            && IsTabOfUser(tabState, _serviceProvider.GetRequiredService<VulcanClientInfo>().UserId))
                        {
                            brain = await _serviceProvider.GetRequiredService<BrainProvider>()
                                .TryGetBrainAsync(tabState.UserId, tabState.BrainId);
                        }

                        etm.DoNotPersistApplicationStateOnNextTabCreation = true;
                        var tab = await tabManager.CreateTabAsync(brain, tabState.ActiveThoughtId, activateTab: false, skipAutoIndexOnLoad: false, tabState.BrainSettingsOverrides);
                        ReserveBrainTabNumber(tabState, tab.Id);
                        tabState.ApplyToTabState(tab.TabState);
                    }
                }

                // Move the active tab to the first position and reorder the rest
                if (activeTabIndex > 0 && tabManager.Tabs.Count > 1)
                {
                    tabManager.ReorderTab(0, activeTabIndex);
                }

                RemoveWindowPendingTabRestore(windowId);
                // The window is marked initialized on failure too, so restoration is never retried
                // for it.
                MarkWindowFullyInitialized(windowId);
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to restore tabs for window {windowId}: {ex.Message}"));
                RemoveWindowPendingTabRestore(windowId);
                MarkWindowFullyInitialized(windowId);
            }
        }

        /// <summary>
        /// Updates a tab's state to match the persistent state.
        /// </summary>
        private async Task UpdateTabFromPersistentStateAsync(IBrainTab tab, PersistentTabState tabState)
        {
            // If this is a brain tab, update brain info
            if (tabState.BrainId != Guid.Empty
                && IsTabOfUser(tabState, _serviceProvider.GetRequiredService<VulcanClientInfo>().UserId))
            {
                // Tabs that aren't ElectronBrainTab only get the stored TabState applied.
                if (tab is ElectronBrainTab electronTab)
                {
                    var brain = await _serviceProvider.GetRequiredService<BrainProvider>()
                        .TryGetBrainAsync(tabState.UserId, tabState.BrainId);

                    electronTab.BrainId = tabState.BrainId;
                    electronTab.UserId = tabState.UserId;
                    electronTab.CustomRoute = tabState.IsInboxTab ? "/brainbox" : null;

                    if (brain != null)
                    {
                        electronTab.BrainName = brain.Name;
                        electronTab.IsRemoteBrain = brain.BrainStatus == BrainStatus.Remote;

                        var iconManager = _serviceProvider.GetRequiredService<BrainIconManager>();
                        electronTab.BrainIconSrc = iconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext.UserId);
                    }
                    else
                    {
                        // Brain not found locally - use placeholder defaults
                        var localizer = _serviceProvider.GetRequiredService<ILocalizer>();
                        // Used when the brain can't be found, so the tab still shows a name and
                        // icon.
                        electronTab.BrainName = localizer["Button.NewTab"];
                        electronTab.BrainIconSrc = WelreLioLogoIcon.GetAddress(false, true);
                        electronTab.IsRemoteBrain = false;
                    }
                }
            }

            // Apply tab state (scroll position, selected thought, etc.)
            tabState.ApplyToTabState(tab.TabState);
        }

        /// <summary>
        /// Gets the route for a persistent tab state.
        /// </summary>
        private string GetRouteForTabState(PersistentTabState tabState)
        {
            // The brains-list, empty-brain and other-user checks come first, so a stored inbox tab
            // of another user resolves to "/brains". A brain tab with a thought gives
            // "/brain/{BrainId}/{ActiveThoughtId}".
            if (tabState.IsBrainsListPageTab || tabState.BrainId == Guid.Empty
                || !IsTabOfUser(tabState, _serviceProvider.GetRequiredService<VulcanClientInfo>().UserId))
            {
                return "/brains";
            }

            if (tabState.IsInboxTab)
            {
                return "/brainbox";
            }

            if (tabState.ActiveThoughtId != Guid.Empty)
            {
                return $"/brain/{tabState.BrainId}/{tabState.ActiveThoughtId}";
            }

            return $"/brain/{tabState.BrainId}";
        }

        /// <summary>
        /// Fired when window tabs have been restored.
        /// </summary>
        public event Action<IPlatformWindow> WindowTabsRestored;

        /// <summary>
        /// Notifies that window tabs have been restored.
        /// </summary>
        public void NotifyWindowTabsRestored(IPlatformWindow window)
        {
            WindowTabsRestored?.Invoke(window);
        }

        /// <summary>
        /// Whether a tab shows the login page.
        /// </summary>
        internal static bool IsLoginTab(IBrainTab tab)
        {
            if (tab is ElectronBrainTab electronTab)
            {
                var route = electronTab.CustomRoute;
                if (route != null)
                {
                    // This is a case-insensitive prefix match. Tabs without a CustomRoute, or tabs
                    // that aren't ElectronBrainTab, are never treated as login tabs.
                    return route.StartsWith("/login", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }
    }
}
