using ElectronNET.API;
using ElectronNET.API.Entities;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TheBrain.Client;
using VulcanShared;
using Deku.Services.WebViewPool;
using TheBrain.Sys.Logging;
using System.Web;
using System.Text.Json;
using TheBrain.Core;

namespace Norvanex.Services
{
    /// <summary>
    /// Global WebView pool manager that coordinates across all windows.
    /// Creates BrowserView-based slots (not visible WebView2 surfaces) to solve z-index issues.
    /// Implements IGlobalWebViewPoolManager to enable lifecycle events for detaching WebView elements.
    /// </summary>
    public class ElectronGlobalWebViewPoolManager : IGlobalWebViewPoolManager
    {
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.ElectronGlobalWebViewPoolManager");

        private readonly IDeviceSettings _deviceSettings;
        private readonly BackendPlatformInfo _backendPlatformInfo;
        private readonly ElectronBrowserViewManager _browserViewManager;

        /// <summary>
        /// Starts at 0 so the first id handed out by CreateSlotAsync is 0.
        /// </summary>
        private int _nextGlobalSlotId = 0;

        // Key is poolManagerId (which equals Electron windowId in current architecture)
        private readonly ConcurrentDictionary<int, List<ElectronGlobalWebViewSlot>> _slotsByWindow = new();
        /// <summary>
        /// Guards every read and write of the per-window slot lists. The lists themselves are plain
        /// List instances and are not thread-safe on their own.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new();

        // Window-level pool managers for navigation methods
        private readonly ConcurrentDictionary<int, ElectronWebViewPoolManager> _windowPoolManagers = new();
        /// <summary>
        /// Serializes window pool manager creation only. Reads go through the concurrent dictionary
        /// without it.
        /// </summary>
        private readonly object _poolManagerLock = new();

        // Server URL for slot creation (set during initialization)
        public string ServerUrl { get; private set; }

        public event EventHandler<WebViewSlotEvictionEventArgs> SlotEvicting;

        // Pending TabState per window - stored by PendingTabStateService.CaptureState,
        // consumed by PageTabEmbed when it creates a tab via pool manager
        private readonly ConcurrentDictionary<int, TabState> _pendingTabStateByWindow = new();

        /// <summary>
        /// Height in pixels used for BrowserView positioning until SetToolbarHeightAsync changes
        /// it.
        /// </summary>
        public int ToolbarHeight { get; private set; } = 48;

        public ElectronGlobalWebViewPoolManager(
            IDeviceSettings deviceSettings,
            BackendPlatformInfo backendPlatformInfo,
            ElectronBrowserViewManager browserViewManager)
        {
            _deviceSettings = deviceSettings;
            _backendPlatformInfo = backendPlatformInfo;
            _browserViewManager = browserViewManager;
        }

        /// <summary>
        /// Initializes the pool manager with the server URL.
        /// Must be called after AppState is available (i.e., in Electron components).
        /// </summary>
        public void Initialize(string serverUrl)
        {
            ServerUrl = serverUrl;
            logger.Info(LogMessage.Create($"ElectronGlobalWebViewPoolManager initialized with server URL: {serverUrl}"));
        }

        /// <summary>
        /// Sets the pending TabState for a specific window. Called by PendingTabStateService.CaptureState
        /// after the state has been marshalled to persistent storage.
        /// </summary>
        public void SetPendingTabStateForWindow(int windowId, TabState tabState)
        {
            // A later call for the same window replaces any state that has not yet been consumed.
            _pendingTabStateByWindow[windowId] = tabState;
            logger.Debug(LogMessage.Create($"Stored pending TabState for window {windowId}"));
        }

        /// <summary>
        /// Gets and clears the pending TabState for a specific window.
        /// Returns null if no state is pending for this window.
        /// </summary>
        public TabState GetAndClearPendingTabStateForWindow(int windowId)
        {
            // TryRemove makes the pending state single-use: a second call for the same window
            // returns null until SetPendingTabStateForWindow runs again.
            if (_pendingTabStateByWindow.TryRemove(windowId, out var tabState))
            {
                logger.Debug(LogMessage.Create($"Retrieved pending TabState for window {windowId}"));
                return tabState;
            }
            return null;
        }

        /// <summary>
        /// Gets or creates a window-level pool manager for the specified window.
        /// </summary>
        public ElectronWebViewPoolManager GetOrCreateWindowPoolManager(int windowId)
        {
            // Double-checked creation. The lock-free read serves the common case, and the lock
            // guarantees that only one ElectronWebViewPoolManager is ever constructed per window.
            // ConcurrentDictionary.GetOrAdd alone may run its factory more than once under
            // contention.
            if (_windowPoolManagers.TryGetValue(windowId, out var existing))
            {
                return existing;
            }

            lock (_poolManagerLock)
            {
                // Double-check after acquiring lock
                if (_windowPoolManagers.TryGetValue(windowId, out existing))
                {
                    return existing;
                }

                var newManager = new ElectronWebViewPoolManager(this, windowId, _browserViewManager);
                _windowPoolManagers[windowId] = newManager;
                logger.Info(LogMessage.Create($"Created window pool manager for window {windowId}"));
                return newManager;
            }
        }

        /// <summary>
        /// Gets the window pool manager for the specified window if it exists.
        /// </summary>
        public ElectronWebViewPoolManager GetWindowPoolManager(int windowId)
        {
            _windowPoolManagers.TryGetValue(windowId, out var manager);
            return manager;
        }

        /// <summary>
        /// Removes and disposes a window pool manager when a window closes.
        /// Destroys ALL BrowserViews for the window (pooled and WebEmbed) and disposes associated resources.
        /// </summary>
        public async Task RemoveWindowPoolManagerAsync(int windowId)
        {
            logger.Info(LogMessage.Create($"RemoveWindowPoolManagerAsync: Cleaning up window {windowId}"));

            // CRITICAL: Destroy ALL BrowserViews for this window to prevent orphaned views
            try
            {
                // All views for the window, pooled and WebEmbed, are destroyed in the host before
                // local tracking is dropped. A failed or throwing call is only logged, and the
                // pool manager is still removed and disposed afterwards.
                var destroyAllResult = await HostHookHelper.CallAsync<DestroyAllViewsResult>("pool-destroyAllViewsForWindow", logger,
                    JsonSerializer.Serialize(new { windowId }));
                    
                    if (destroyAllResult?.Success == true)
                    {
                        logger.Info(LogMessage.Create($"RemoveWindowPoolManagerAsync: Destroyed {destroyAllResult.DestroyedPooledCount} pooled views and {destroyAllResult.DestroyedWebembedCount} WebEmbed views for window {windowId}"));
                    }
                    else
                    {
                        logger.Warn(LogMessage.Create($"RemoveWindowPoolManagerAsync: Failed to destroy views: {destroyAllResult?.Error ?? "Unknown error"}"));
                    }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"RemoveWindowPoolManagerAsync: Error destroying views: {ex.Message}"));
            }

            // Remove the window pool manager
            if (_windowPoolManagers.TryRemove(windowId, out var poolManager))
            {
                // Also remove legacy slot tracking if any
                _lock.EnterWriteLock();
                try
                {
                    _slotsByWindow.TryRemove(windowId, out _);
                }
                finally
                {
                    _lock.ExitWriteLock();
                }

                poolManager.Dispose();
                logger.Info(LogMessage.Create($"RemoveWindowPoolManagerAsync: Disposed pool manager for window {windowId}"));
            }
        }

        /// <summary>
        /// Gets all active window IDs that have pool managers.
        /// </summary>
        public IReadOnlyList<int> GetActiveWindowIds()
        {
            // A snapshot of the keys taken at call time. Windows added or removed later are not
            // reflected.
            return _windowPoolManagers.Keys.ToList().AsReadOnly();
        }

        /// <summary>
        /// Checks if a URL is a pool view URL containing the poolView=true parameter.
        /// </summary>
        public static bool IsPoolViewUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            try
            {
                // new Uri throws on relative or malformed strings. The catch falls back to a plain
                // substring match on the raw text.
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                return query[POOL_VIEW_PARAM] == "true";
            }
            catch
            {
                return url.Contains($"{POOL_VIEW_PARAM}=true");
            }
        }

        /// <summary>
        /// Checks if a URL is a lightweight pool view URL (no Blazor circuit).
        /// </summary>
        public static bool IsLightweightUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            try
            {
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                // A URL counts as lightweight either by the query flag or by a path ending in
                // "/lightweight". The fallback below matches "/lightweight" anywhere in the
                // string.
                return query[LIGHTWEIGHT_PARAM] == "true" || uri.AbsolutePath.EndsWith("/lightweight");
            }
            catch
            {
                return url.Contains($"{LIGHTWEIGHT_PARAM}=true") || url.Contains("/lightweight");
            }
        }

        /// <summary>
        /// Extracts the component name from a lightweight URL.
        /// </summary>
        public static string GetComponentFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                return query[LIGHTWEIGHT_COMPONENT_PARAM];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the component params from a lightweight URL.
        /// </summary>
        public static string GetLightweightParamsFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                return query[LIGHTWEIGHT_PARAMS_PARAM];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extracts the window ID from a pool view URL.
        /// </summary>
        public static int GetWindowIdFromUrl(string url)
        {
            // Returns 0 when the string is empty, unparsable, or has no numeric windowId.
            if (string.IsNullOrEmpty(url))
                return 0;

            try
            {
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                var windowIdStr = query[WINDOW_ID_PARAM];
                if (int.TryParse(windowIdStr, out var windowId))
                {
                    return windowId;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Extracts the slot ID from a pool view URL.
        /// </summary>
        public static int GetSlotIdFromUrl(string url)
        {
            // Returns -1 rather than 0 on any failure, because slot ids start at 0 and 0 is a
            // valid slot.
            if (string.IsNullOrEmpty(url))
                return -1;

            try
            {
                var uri = new Uri(url);
                var query = HttpUtility.ParseQueryString(uri.Query);
                if (int.TryParse(query["slotId"], out var slotId))
                {
                    return slotId;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Builds a pool view URL for a given path and window.
        /// </summary>
        public string BuildPoolViewUrl(string basePath, int windowId, int? slotId = null)
        {
            // BuildPoolViewUrl throws until Initialize has set ServerUrl.
            if (string.IsNullOrEmpty(ServerUrl))
                throw new InvalidOperationException("ServerUrl not set");

            // The pool parameters are added with "?" or "&" depending on whether basePath already
            // has a query. For example, "/page?x=1" for window 3 and slot 7 becomes
            // "{ServerUrl}/page?x=1&poolView=true&windowId=3&slotId=7".
            var separator = basePath.Contains("?") ? "&" : "?";
            var url = $"{ServerUrl}{basePath}{separator}{POOL_VIEW_PARAM}=true&{WINDOW_ID_PARAM}={windowId}";

            if (slotId.HasValue)
            {
                url += $"&slotId={slotId.Value}";
            }

            return url;
        }

        /// <summary>
        /// Sets the toolbar height for BrowserView positioning.
        /// </summary>
        public async Task SetToolbarHeightAsync(int height)
        {
            // The local value is updated before the host call and is kept even when the host
            // reports failure.
            ToolbarHeight = height;
            
            var result = await HostHookHelper.CallAsync<BrowserViewResult>("pool-setToolbarHeight", logger,
                    JsonSerializer.Serialize(new { height }));
                    
            if (result?.Success == true)
            {
                logger.Info(LogMessage.Create($"Toolbar height set to {height}"));
            }
            else
            {
                logger.Warn(LogMessage.Create($"Failed to set toolbar height: {result?.Error ?? "Unknown error"}"));
            }
        }

        public int GetTotalSlotCount()
        {
            _lock.EnterReadLock();
            try
            {
                return _slotsByWindow.Values.Sum(slots => slots.Count);
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        public int GetAvailableSlotCount()
        {
            _lock.EnterReadLock();
            try
            {
                // A slot counts as available when no tab is assigned to it, whether or not it is
                // shown.
                return _slotsByWindow.Values
                    .Sum(slots => slots.Count(s => s.CurrentTabId == null));
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gets the maximum number of slots allowed per window.
        /// Slots are window-specific (not shared across windows) to ensure proper z-index stacking,
        /// focus management, and event isolation.
        /// </summary>
        public int GetMaxSlotsPerWindow()
        {
            var maxTotalSlots = _deviceSettings.TabPoolSize;
            var windowCount = Math.Max(1, ElectronWindowManager.ValidBrowserWindows.Count());
            // Splits the device's pool size across open windows, with a floor of 2 per window. For
            // example, TabPoolSize 10 with 3 windows gives 10 / 3 = 3. With 10 windows it gives 1,
            // raised to 2. Math.Max(1, …) keeps the divisor non-zero when no valid window exists.
            return Math.Max(2, maxTotalSlots / windowCount);
        }

        public List<ElectronGlobalWebViewSlot> GetSlotsForWindow(int poolManagerId)
        {
            _lock.EnterReadLock();
            try
            {
                if (!_slotsByWindow.TryGetValue(poolManagerId, out var slots))
                    return new List<ElectronGlobalWebViewSlot>();

                // Returns a copy so callers can iterate without holding the lock while slots are
                // added or removed.
                return slots.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// IGlobalWebViewPoolManager implementation - returns slots as interface type.
        /// </summary>
        IReadOnlyList<IGlobalWebViewSlot> IGlobalWebViewPoolManager.GetSlotsForWindow(int poolManagerId)
        {
            // The interface view is a fresh read-only snapshot, not a live view of the window's
            // list.
            return GetSlotsForWindow(poolManagerId).Cast<IGlobalWebViewSlot>().ToList().AsReadOnly();
        }

        public ElectronGlobalWebViewSlot GetSlotForTab(Guid tabId)
        {
            _lock.EnterReadLock();
            try
            {
                // Returns the first slot found for the tab. Window lists are enumerated in
                // dictionary order.
                foreach (var slots in _slotsByWindow.Values)
                {
                    var slot = slots.FirstOrDefault(s => s.CurrentTabId == tabId);
                    if (slot != null)
                        return slot;
                }
                return null;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// IGlobalWebViewPoolManager implementation - returns slot as interface type.
        /// </summary>
        IGlobalWebViewSlot IGlobalWebViewPoolManager.GetSlotForTab(Guid tabId)
        {
            return GetSlotForTab(tabId);
        }

        /// <summary>
        /// Gets a slot by its global slot ID.
        /// Returns null if the slot is not found.
        /// </summary>
        public ElectronGlobalWebViewSlot GetSlotById(int slotId)
        {
            _lock.EnterReadLock();
            try
            {
                foreach (var slots in _slotsByWindow.Values)
                {
                    var slot = slots.FirstOrDefault(s => s.GlobalSlotId == slotId);
                    if (slot != null)
                        return slot;
                }
                return null;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// IGlobalWebViewPoolManager implementation - returns slot as interface type.
        /// </summary>
        IGlobalWebViewSlot IGlobalWebViewPoolManager.GetSlotById(int slotId)
        {
            return GetSlotById(slotId);
        }

        public async Task<ElectronGlobalWebViewSlot> CreateSlotAsync(
            ElectronWebViewPoolManager windowPoolManager,
            string startPath,
            TabState tabState = null,
            string pendingRoute = null)
        {
            if (string.IsNullOrEmpty(ServerUrl))
            {
                throw new InvalidOperationException(
                    "ElectronGlobalWebViewPoolManager not initialized - ServerUrl is not set");
            }

            // Interlocked.Increment returns the new value, so subtracting one gives zero-based ids
            // without a lock: the first slot gets 0 and the second gets 1. Ids are never handed
            // out again, even when creation fails below.
            var globalSlotId = Interlocked.Increment(ref _nextGlobalSlotId) - 1;

            var windowId = windowPoolManager.Id;

            // Build the pool view URL for the initial page
            var poolViewUrl = BuildPoolViewUrl(startPath, windowId, globalSlotId);

            logger.Info(LogMessage.Create($"Creating BrowserView slot {globalSlotId} for window {windowId} at {poolViewUrl}"));

            // Create ElectronGlobalWebViewSlot with OwningPoolManager set correctly
            // BrowserViewId will be set after BrowserView is created
            // CurrentRoute is set to startPath so it's available immediately for IsPage/GetPageName checks
            var slot = new ElectronGlobalWebViewSlot
            {
                GlobalSlotId = globalSlotId,
                BrowserViewId = -1, // Will be set after view creation
                OwningPoolManager = windowPoolManager,
                CurrentTabId = null,
                LastUsedAt = DateTime.UtcNow,
                IsActive = false,
                IsInitialized = false,
                WasEverUsed = false,
                CurrentRoute = startPath,
                // Store circuit recreation data immediately
                // This fixes the ConnectionDisposedException race condition where circuit recreation
                // was triggered before CreateCircuitSession was called
                PendingTabState = tabState,
                PendingRoute = pendingRoute
            };

            // Register slot with pool manager and create BrowserView atomically
            _lock.EnterWriteLock();
            // The slot is registered before its BrowserView exists. During the await, lookups can
            // return it with BrowserViewId -1 and IsInitialized false. The write lock is released
            // before the await because ReaderWriterLockSlim is thread-affine and cannot be exited
            // from the thread a continuation resumes on.
            List<ElectronGlobalWebViewSlot> slots;
            try
            {
                slots = _slotsByWindow.GetOrAdd(windowPoolManager.Id, _ => new List<ElectronGlobalWebViewSlot>());
                slots.Add(slot);
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Create the BrowserView via HostHook
            var createResult = await HostHookHelper.CallAsync<CreateBrowserViewResult>("pool-createBrowserView", logger,
                    JsonSerializer.Serialize(new { url = poolViewUrl, slotId = globalSlotId, windowId }));
            // On failure the slot is taken out of the window's list again before throwing, so a
            // failed creation leaves no tracked slot behind. The consumed id stays unused.
            if (createResult == null || !createResult.Success)
            {
                // Remove slot on failure
                _lock.EnterWriteLock();
                try
                {
                    if (_slotsByWindow.TryGetValue(windowPoolManager.Id, out var slotList))
                    {
                        slotList.Remove(slot);
                    }
                }
                finally
                {
                    _lock.ExitWriteLock();
                }
                
                throw new Exception($"Failed to create BrowserView: {createResult?.Error ?? "Unknown error"}");
            }

            // Set the BrowserView ID
            slot.BrowserViewId = createResult.ViewId;
            // IsInitialized becomes true only once the host has returned a view id.
            slot.IsInitialized = true;

            logger.Info(LogMessage.Create($"Created BrowserView slot {globalSlotId} with BrowserView ID {createResult.ViewId}"));
            return slot;
        }

        /// <summary>
        /// Reloads an existing BrowserView slot in-place by navigating its URL.
        /// Used when an Electron process crash has orphaned the BrowserView's renderer, which the server
        /// side cannot detect and dispose the circuit for - so reuse won't happen for that slot otherwise.
        /// Preserves the same BrowserViewId, bounds, blur handler and z-order so uploaded files still
        /// claimed by the underlying WebContents remain valid. The new page routes through /loading ->
        /// AdaptiveRenderer with CircuitMode.IsRecovery=true, which adopts and restores the consumers.
        /// </summary>
        public async Task<bool> RecoverSlotAsync(ElectronGlobalWebViewSlot slot)
        {
            // Recovery navigates the existing view in place, so it needs a created view
            // (BrowserViewId 0 or higher) and an owning window. Without them it returns false
            // instead of throwing.
            if (string.IsNullOrEmpty(ServerUrl) || slot.OwningPoolManager == null || slot.BrowserViewId < 0)
            {
                logger.Error(LogMessage.Create($"RecoverSlotAsync: slot {slot.GlobalSlotId} not recoverable (viewId={slot.BrowserViewId})"));
                return false;
            }

            var windowId = slot.OwningPoolManager.Id;
            // BuildPoolViewUrl always emits a query string, so the extra parameter is appended
            // with "&". This produces /loading?poolView=true&windowId=W&slotId=S&replaceTab=true.
            var loadingUrl = BuildPoolViewUrl("/loading", windowId, slot.GlobalSlotId) + "&replaceTab=true";

            logger.Info(LogMessage.Create($"Recovering slot {slot.GlobalSlotId} (view {slot.BrowserViewId}) via {loadingUrl}"));

            var navResult = await HostHookHelper.CallAsync<NavigateResult>("pool-navigateBrowserView", logger,
                    JsonSerializer.Serialize(new { viewId = slot.BrowserViewId, url = loadingUrl }));

            // Both a failure result and a null response count as failure.
            if (navResult?.Success != true)
            {
                logger.Error(LogMessage.Create($"RecoverSlotAsync: failed to navigate BrowserView {slot.BrowserViewId}: {navResult?.Error ?? "timeout/no response"}"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recreates a circuit on an existing slot by navigating to the /loading page.
        /// </summary>
        public async Task RecreateCircuitAsync(
            ElectronGlobalWebViewSlot slot,
            string newRoute,
            TabState tabState)
        {
            if (string.IsNullOrEmpty(ServerUrl))
            {
                throw new InvalidOperationException("ServerUrl not set");
            }

            var windowId = slot.OwningPoolManager.Id;

            // Store new circuit data
            // CRITICAL: Reset CurrentRoute so stale circuits don't hold onto the old route
            slot.PendingRoute = newRoute;
            slot.PendingTabState = tabState;
            slot.CurrentRoute = "/loading";

            // Navigate to the loading page which will set up the new circuit
            var loadingUrl = BuildPoolViewUrl("/loading", windowId, slot.GlobalSlotId);
            logger.Info(LogMessage.Create($"Recreating circuit for slot {slot.GlobalSlotId} at {loadingUrl}"));

            var navResult = await HostHookHelper.CallAsync<NavigateResult>("pool-navigateBrowserView", logger,
                    JsonSerializer.Serialize(new { viewId = slot.BrowserViewId, url = loadingUrl }));
            // A failed navigation is only logged. The slot keeps the new pending values and
            // CurrentRoute "/loading", and the method completes normally.
            if (navResult == null || !navResult.Success)
            {
                logger.Error(LogMessage.Create($"Failed to navigate BrowserView: {navResult?.Error ?? "Unknown error"}"));
            }

            logger.Info(LogMessage.Create($"Recreated circuit for slot {slot.GlobalSlotId}"));
        }

        /// <summary>
        /// Transfers a slot from its current window to a target window.
        /// Used for drag-drop between windows and window separation.
        /// </summary>
        public async Task<bool> TransferSlotToWindowAsync(
            ElectronGlobalWebViewSlot slot,
            int targetWindowId)
        {
            // Returns false, with no host call, when the slot has no owner or is already in the
            // target window.
            if (slot.OwningPoolManager == null)
                return false;

            var sourceWindowId = slot.OwningPoolManager.Id;
            if (sourceWindowId == targetWindowId)
                return false;

            // The target must already have a pool manager. This method never creates one.
            var targetPoolManager = GetWindowPoolManager(targetWindowId);
            if (targetPoolManager == null)
            {
                logger.Warn(LogMessage.Create($"TransferSlotToWindowAsync: No pool manager for target window {targetWindowId}"));
                return false;
            }

            logger.Info(LogMessage.Create($"TransferSlotToWindowAsync: Transferring slot {slot.GlobalSlotId} from window {sourceWindowId} to window {targetWindowId}"));

            // Transfer the BrowserView to the target window via HostHook
            var result = await HostHookHelper.CallAsync<BrowserViewResult>("pool-transferBrowserView", logger,
                    JsonSerializer.Serialize(new { viewId = slot.BrowserViewId, sourceWindowId, targetWindowId }));
            if (result == null || !result.Success)
            {
                logger.Error(LogMessage.Create($"TransferSlotToWindowAsync: Failed to transfer BrowserView: {result?.Error ?? "Unknown error"}"));
                return false;
            }

            // Update slot tracking
            _lock.EnterWriteLock();
            try
            {
                // Remove from source
                if (_slotsByWindow.TryGetValue(sourceWindowId, out var sourceSlots))
                {
                    sourceSlots.Remove(slot);
                }

                // Add to target
                var targetSlots = _slotsByWindow.GetOrAdd(targetWindowId, _ => new List<ElectronGlobalWebViewSlot>());
                targetSlots.Add(slot);

                // Update slot's pool manager reference
                slot.OwningPoolManager = targetPoolManager;

                // CRITICAL: Reset slot visibility state after transfer
                // The new window's PageEmbedManager will call ShowPageEmbedAsync when the tab becomes visible
                // By setting IsActive=false and IsHidden=true, we ensure the slot starts in hidden state
                // and will be properly shown when the target window decides it should be visible
                slot.IsActive = false;
                slot.IsHidden = true;
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Notify the slot that its window ID has changed
            // This stops current operations, resets the event sequence, and allows the slot
            // to be cleanly reused by the new window
            slot.NotifyWindowIdChanged(targetWindowId);

            logger.Info(LogMessage.Create($"TransferSlotToWindowAsync: Successfully transferred slot {slot.GlobalSlotId} to window {targetWindowId}"));
            return true;
        }

        /// <summary>
        /// Shows a BrowserView in the window.
        /// </summary>
        public async Task ShowSlotAsync(ElectronGlobalWebViewSlot slot)
        {
            // Only showing checks for a created view. The flags and SlotShown change only on a
            // successful host result.
            if (slot.BrowserViewId < 0)
            {
                logger.Error(LogMessage.Create($"ShowSlotAsync: Invalid BrowserViewId for slot {slot.GlobalSlotId}"));
                return;
            }

            var result = await HostHookHelper.CallAsync<BrowserViewResult>("pool-showBrowserView", logger,
                    JsonSerializer.Serialize(new { viewId = slot.BrowserViewId }));
            if (result?.Success == true)
            {
                slot.IsHidden = false;
                slot.IsActive = true;
                SlotShown?.Invoke(slot.GlobalSlotId);
            }
            else
            {
                logger.Error(LogMessage.Create($"ShowSlotAsync: Failed to show slot {slot.GlobalSlotId}: {result?.Error ?? "Unknown error"}"));
            }
        }

        /// <summary>
        /// Raised with the global slot id only after the host confirms the view was shown.
        /// </summary>
        public event Action<int> SlotShown;

        /// <summary>
        /// Hides a BrowserView in the window.
        /// </summary>
        public async Task HideSlotAsync(ElectronGlobalWebViewSlot slot)
        {
            var result = await HostHookHelper.CallAsync<BrowserViewResult>("pool-hideBrowserView", logger,
                    JsonSerializer.Serialize(new { viewId = slot.BrowserViewId }));
            // A failed hide is silent, and the slot's IsHidden and IsActive flags stay as they
            // were.
            if (result?.Success == true)
            {
                slot.IsHidden = true;
                slot.IsActive = false;
            }
        }

        public ElectronGlobalWebViewSlot FindLRUSlotForEviction(ElectronWebViewPoolManager requestingPoolManager)
        {
            ElectronGlobalWebViewSlot lruSlot;

            _lock.EnterReadLock();
            try
            {
                // Each window gets its own pool - slots are NEVER shared between windows
                // Slots destroyed and recreated with correct windowId
                if (!_slotsByWindow.TryGetValue(requestingPoolManager.Id, out var slots))
                    return null;

                // Only slots holding a tab and not currently active can be evicted. OrderBy on a
                // bool puts false first, so slots for which HasWindowShownWithInactiveTab returns
                // false are preferred. Within each group the oldest LastUsedAt wins.
                lruSlot = slots
                    .Where(s => s.CurrentTabId != null && !s.IsActive)
                    .OrderBy(s => ElectronDialogWindowService.HasWindowShownWithInactiveTab(s.CurrentTabId.Value))
                    .ThenBy(s => s.LastUsedAt)
                    .FirstOrDefault();
            }
            finally
            {
                _lock.ExitReadLock();
            }

            // The event is raised after the read lock is released. With the default no-recursion
            // policy, a handler that calls back into a write-locking method would otherwise throw.
            // A throwing handler is logged and does not stop the slot from being returned.
            if (lruSlot != null)
            {
                logger.Info(LogMessage.Create($"Found LRU slot {lruSlot.GlobalSlotId} for eviction (last used {DateTime.UtcNow - lruSlot.LastUsedAt} ago)"));

                // Notify any listeners that a slot is being evicted
                if (lruSlot.CurrentTabId.HasValue)
                {
                    try
                    {
                        SlotEvicting?.Invoke(this, new WebViewSlotEvictionEventArgs(lruSlot.CurrentTabId.Value, lruSlot.GlobalSlotId));
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error in SlotEvicting event handler: {ex.Message}"));
                    }
                }
            }

            return lruSlot;
        }

        /// <summary>
        /// IGlobalWebViewPoolManager implementation.
        /// </summary>
        IGlobalWebViewSlot IGlobalWebViewPoolManager.FindLRUSlotForEviction(IWebViewPoolManager requestingPoolManager)
        {
            // Only the Electron pool manager type is accepted. Any other implementation throws
            // instead of returning null.
            if (requestingPoolManager is ElectronWebViewPoolManager electronManager)
            {
                return FindLRUSlotForEviction(electronManager);
            }
            throw new ArgumentException("Pool manager must be an ElectronWebViewPoolManager", nameof(requestingPoolManager));
        }

        public async Task DestroySlotForTabAsync(Guid tabId)
        {
            ElectronGlobalWebViewSlot slotToDestroy = null;
            ElectronWebViewPoolManager poolManager = null;

            // The slot is only looked up under the read lock. DestroySlotInternalAsync takes the
            // write lock, and ReaderWriterLockSlim does not allow entering the write lock while
            // holding the read lock.
            _lock.EnterReadLock();
            try
            {
                // Find the slot containing this tab and its owning pool manager
                foreach (var kvp in _slotsByWindow)
                {
                    var slot = kvp.Value.FirstOrDefault(s => s.CurrentTabId == tabId);
                    if (slot != null)
                    {
                        slotToDestroy = slot;
                        // Get the pool manager from the slot's OwningPoolManager
                        poolManager = slot.OwningPoolManager;
                        break;
                    }
                }
            }
            finally
            {
                _lock.ExitReadLock();
            }

            // A tab with no slot, or a slot without an owner, is a no-op apart from a debug log.
            if (slotToDestroy == null || poolManager == null)
            {
                logger.Debug(LogMessage.Create($"No slot to destroy for tab {tabId}"));
                return;
            }

            logger.Info(LogMessage.Create($"Destroying slot {slotToDestroy.GlobalSlotId} for closed tab {tabId}"));
            await DestroySlotInternalAsync(poolManager, slotToDestroy);
        }

        public async Task DestroyAllSlotsForWindowAsync(ElectronWebViewPoolManager windowPoolManager)
        {
            _lock.EnterReadLock();
            List<ElectronGlobalWebViewSlot> slotsCopy;
            try
            {
                if (!_slotsByWindow.TryGetValue(windowPoolManager.Id, out var slots))
                    return;
                
                // The list is copied under the read lock because each DestroySlotInternalAsync
                // call removes from the live list.
                slotsCopy = slots.ToList();
            }
            finally
            {
                _lock.ExitReadLock();
            }

            logger.Info(LogMessage.Create($"Destroying {slotsCopy.Count} slot(s) for closing window"));

            // Slots are processed one at a time. Each call returns once the slot is out of
            // tracking, not once its view is destroyed.
            foreach (var slot in slotsCopy)
            {
                await DestroySlotInternalAsync(windowPoolManager, slot);
            }
            
            // Cleanup the pool list
            _slotsByWindow.TryRemove(windowPoolManager.Id, out _);
        }

        /// <summary>
        /// IGlobalWebViewPoolManager implementation.
        /// </summary>
        async Task IGlobalWebViewPoolManager.DestroyAllSlotsForWindowAsync(IWebViewPoolManager windowPoolManager)
        {
            if (windowPoolManager is ElectronWebViewPoolManager electronManager)
            {
                await DestroyAllSlotsForWindowAsync(electronManager);
            }
            else
            {
                throw new ArgumentException("Pool manager must be an ElectronWebViewPoolManager", nameof(windowPoolManager));
            }
        }

        private async Task DestroySlotInternalAsync(
            ElectronWebViewPoolManager windowPoolManager,
            ElectronGlobalWebViewSlot slot)
        {
            // Removal looks in the list of the pool manager passed in, not in the one recorded on
            // the slot.
            _lock.EnterWriteLock();
            try
            {
                // Remove from window's slot collection
                if (_slotsByWindow.TryGetValue(windowPoolManager.Id, out var slots))
                {
                    slots.Remove(slot);
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            // Don't destroy BrowserView immediately - defer by 2 seconds to allow in-flight circuit events
            // to complete without causing OperationCanceledException errors
            _ = Task.Run(async () =>
            {
                await Task.Delay(DEFER_DESTRUCTION_DELAY);

                // Destroy the BrowserView via HostHook
                var result = await HostHookHelper.CallAsync<BrowserViewResult>("pool-destroyBrowserView", logger,
                        JsonSerializer.Serialize(new { viewId = slot.BrowserViewId }));
                // A failed host destroy is only logged. The slot is already gone from tracking and
                // is not re-added.
                if (result?.Success != true)
                {
                    logger.Error(LogMessage.Create($"Failed to destroy BrowserView {slot.BrowserViewId}: {result?.Error ?? "Unknown error"}"));
                }
                else
                {
                    logger.Debug(LogMessage.Create($"Destroyed BrowserView {slot.BrowserViewId}"));
                }
            });
        }

        // Traffic shaping: defer WebView slot destruction to allow in-flight circuit events to complete
        private const int DEFER_DESTRUCTION_DELAY = 2000; // 2 seconds

        #region WebView URL Parsing Parameters

        private const string POOL_VIEW_PARAM = "poolView";
        private const string WINDOW_ID_PARAM = "windowId";
        private const string LIGHTWEIGHT_PARAM = "lightweight";
        private const string LIGHTWEIGHT_COMPONENT_PARAM = "component";
        private const string LIGHTWEIGHT_PARAMS_PARAM = "params";

        #endregion
        
        #region IPC DTOs

        /// <summary>
        /// Shapes of the host replies. The Success flags are checked before any other field is
        /// trusted.
        /// </summary>
        private class DestroyAllViewsResult
        {
            public bool Success { get; set; }
            public int DestroyedPooledCount { get; set; }
            public int DestroyedWebembedCount { get; set; }
            public string Error { get; set; }
        }

        private class CreateBrowserViewResult
        {
            public bool Success { get; set; }
            public int ViewId { get; set; }
            public string Error { get; set; }
        }

        private class NavigateResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }

        private class BrowserViewResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }
        #endregion
    }
}
