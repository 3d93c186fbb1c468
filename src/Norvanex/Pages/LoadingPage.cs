using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Deku.Services;
using Deku.Services.Controls.Dialogs;
using Deku.Services.Platform;
using Norvanex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Venus.Model;
using Venus.Controls.Dialogs;
using VulcanShared;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;

namespace Norvanex.Pages
{
    /// <summary>
    /// Serves both / and /loading. It waits for startup checks, app init and tab restore, then
    /// navigates at most once.
    /// </summary>
    [Route("/")]
    [Route("/loading")]
    public class LoadingPage : VenusComponentBase, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Pages.LoadingPage");

        /// <summary>
        /// Set only by NavigateToRoute and HandleReplaceTabAsync. Every navigation path checks it
        /// first, which gives the navigate-once rule.
        /// </summary>
        private bool _hasNavigated;
        private bool _showSplash = true;

        // Track if first render is complete (for unified navigation checks)
        private bool _firstRenderComplete = false;

        /// <summary>
        /// Stays null when the circuit context was never initialized or the window manager is not
        /// the Electron one. Every use is null-checked or guarded.
        /// </summary>
        private ElectronWindowTabManager? _electronTabManager;
        private IUpdateHelper? _updateHelper;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<BrainPageSplashScreen>(0);
            builder.AddComponentParameter(1, "IsVisible", ShowSplash);
            builder.CloseComponent();
            builder.OpenComponent<HostedDialogs>(2);
            builder.CloseComponent();
            builder.OpenComponent<AlertAndStatusDialog>(3);
            builder.CloseComponent();
            // The client's notifications (an updated agreement's notice) while the page asks the user instead of the splash.
            foreach (var notification in ShowSplash ? [] : ClientInfo.Notifications.ToArray())
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "notification p-2");
                builder.OpenElement(6, "strong");
                builder.AddContent(7, notification.Title);
                builder.CloseElement();
                builder.AddContent(8, " " + notification.Description);
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Target route to navigate to after initialization (from query parameter).
        /// Usually URL-encoded from BuildLoadingUrl().
        /// </summary>
        [SupplyParameterFromQuery(Name = "route")]
        public string TargetRoute { get; set; }

        /// <summary>
        /// Initial route to open in the FIRST tab when starting a new brain session.
        /// Usually URL-encoded from BuildLoadingUrl().
        /// Only used when starting a new circuit (not for URLs with circuit/window/tab params).
        /// </summary>
        [SupplyParameterFromQuery(Name = "startRoute")]
        public string StartRoute { get; set; }

        /// <summary>
        /// Pool slot ID for window gateway URLs.
        /// </summary>
        [SupplyParameterFromQuery(Name = "slotId")]
        public int? SlotIdParameter { get; set; }

        /// <summary>
        /// -1 means the URL carried no slot. Every slot lookup below is skipped when SlotId is
        /// negative.
        /// </summary>
        private int SlotId => SlotIdParameter ?? -1;

        /// <summary>
        /// Whether this load was initiated by refreshing an existing tab
        /// (crash recovery, sleeping tab). Replaces the tab instead of creating a new one.
        /// </summary>
        [SupplyParameterFromQuery(Name = "replaceTab")]
        public bool ReplaceTab { get; set; }

        private bool ShowSplash
        {
            get => _showSplash;
            set
            {
                // Re-renders only on a real change. InvokeAsync lets the setter be used from
                // callbacks that run outside the component's render context.
                if (_showSplash != value)
                {
                    _showSplash = value;
                    _ = InvokeAsync(StateHasChanged);
                }
            }
        }

        /// <summary>
        /// Initializes the CircuitContext from URL parameters for window isolation
        /// and wires up the startup check callbacks.
        /// </summary>
        protected override void Initialize()
        {
            // CRITICAL: Initialize CircuitContext from URL parameters before anything else
            // This sets the isolated window/tab IDs for this Blazor circuit
            if (!CircuitContext.IsInitialized)
            {
                var uri = NavigationManager.Uri;

                // Handle lightweight URLs
                if (ElectronGlobalWebViewPoolManager.IsLightweightUrl(uri))
                {
                    // A lightweight window has no pool slot, so it gets -1.
                    var lightweightWindowId = ElectronGlobalWebViewPoolManager.GetWindowIdFromUrl(uri);
                    CircuitContext.Initialize(
                        ElectronCircuitType.Lightweight,
                        lightweightWindowId,
                        -1);

                    // Redirect to the lightweight route now that we have context
                    NavigationManager.NavigateTo($"/lightweight{new Uri(uri).Query}", forceLoad: false, replace: true);
                    // Returning here skips all later wiring, so a lightweight circuit gets no tab,
                    // update or startup-check handlers.
                    return;
                }

                var isPoolViewUrl = ElectronGlobalWebViewPoolManager.IsPoolViewUrl(uri);
                if (isPoolViewUrl)
                {
                    var windowId = ElectronGlobalWebViewPoolManager.GetWindowIdFromUrl(uri);
                    CircuitContext.Initialize(
                        isMainCircuit: true,
                        windowId: windowId,
                        slotId: SlotId);

                    // Wire up window ID changed event so the circuit context updates when tab transfers
                    if (SlotId >= 0)
                    {
                        var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
                        if (slot != null)
                        {
                            // Plain assignment replaces any handler set earlier for this slot, so
                            // only the latest circuit on the slot follows transfers.
                            slot.OnWindowIdChanged = newWindowId =>
                            {
                                CircuitContext.UpdateWindowId(newWindowId);
                                logger.Info(LogMessage.Create(
                                    $"Circuit window ID updated to {newWindowId} via slot transfer"));
                            };
                        }
                    }
                }
            }

            // Subscribe to tab activation events for re-navigation when tab gets dormant again
            if (CircuitContext.IsInitialized)
            {
                // Use circuit's window ID — WindowManager.CurrentWindowId resolves the tab's current
                // host, which can be a different window after a cross-window move (tab dragged out).
                // The dormant-load URL is pinned at BuildLoadingUrl time (slot reservation targets the
                // drag-out target), so navigation must use the same window the URL points at — i.e. the
                // circuit window. Using CurrentWindowId here leaves the tab dormant in the target window
                // until a user click re-resolves the tab's host.
                if (WindowManager is ElectronWindowManager electronWindowManager)
                {
                    _electronTabManager = electronWindowManager.GetWindowTabManager(CircuitContext.WindowId);
                }
            }

            // With no tab manager, tab activations are never seen and only the first render can
            // navigate.
            if (_electronTabManager != null)
            {
                _electronTabManager.OnTabActivated += HandleTabActivated;
            }

            // The update helper is optional. Without it, update events are not wired and
            // BeginInteractiveUpdate does nothing.
            _updateHelper = ServiceProvider.GetService<IUpdateHelper>();
            if (_updateHelper != null)
            {
                _updateHelper.OnUpdateFailed += UpdateFailedOrRejectedHandler;
                _updateHelper.OnApplyUpdateRejected += UpdateFailedOrRejectedHandler;
            }

            // These are assignments, so the last LoadingPage to initialize owns the startup-check
            // dialogs.
            StartupChecksService.ShowEulaDialogAsync = ShowEulaDialogAsync;
            StartupChecksService.ShowEulaUpdatedNotification = ShowEulaUpdatedNotification;
            StartupChecksService.ShowAlertAsync = ShowAlertAsync;
            StartupChecksService.BeginInteractiveUpdate = () => _updateHelper?.BeginInteractiveUpdate();
            StartupChecksService.OpenUrlAsync = async (url) => await ElectronNET.API.Electron.Shell.OpenExternalAsync(url);
            StartupChecksService.ChecksCompleted += OnStartupChecksCompleted;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender || _hasNavigated)
            {
                return;
            }

            // From here on, HandleTabActivated may check pending routes. Activations before this
            // are ignored.
            _firstRenderComplete = true;

            // Example: WindowId 3 and StartRoute "/b/x" give
            // "/window?windowId=3&startRoute=%2Fb%2Fx". With WindowId -1 the redirect is
            // "/window?startRoute=%2Fb%2Fx".
            var isPoolViewUrl = ElectronGlobalWebViewPoolManager.IsPoolViewUrl(NavigationManager.Uri);
            if (!isPoolViewUrl)
            {
                // We're still not sure what these URLs are for.
                var redirect = WindowId > 0
                    ? $"/window?windowId={WindowId}"
                    : "/window";
                if (!string.IsNullOrEmpty(StartRoute))
                {
                    redirect += (redirect.Contains('?') ? "&" : "?") + $"startRoute={Uri.EscapeDataString(StartRoute)}";
                }
                NavigateToRoute(redirect);
                return;
            }
            // Check if this is a tab replacement (crash recovery / sleeping refresh)
            // BuildLoadingUrl sets replaceTab=true for these flows
            if (ReplaceTab && SlotId >= 0 && _electronTabManager != null)
            {
                // Replacement needs all three: the query flag, a slot and a tab manager. Without
                // any of them the load falls through to the normal flow.
                await HandleReplaceTabAsync();
                return;
            }

            // For existing pool views (reused from the idle pool), always wait for the
            // boot sequence's completion signal.  This prevents a race where:
            //   1. Boot sequence is still running pool initialization
            //   2. Boot sequence completes, navigates to BrainView → pool view returned
            //   3. User clicks a brain → new LoadingPage mounted
            //   4. IsPoolInitialized may still be false → boot sequence overwrites
            //      the PendingRoute with the post-init route (wrong brain)
            //   5. Tab replacement / sleeping refresh hit the same window
            if (DekuStateManager.IsPerformingAppStartupChecks)
            {
                // Navigation resumes in HandleAppInitializationCompleted. The rest of this method
                // is not run.
                WaitForAppInitializationCompletion();
                return;
            }

            // If navigating to a specific brain URL, redirect directly without showing loading UI
            if (!string.IsNullOrEmpty(TargetRoute))
            {
                // Tab state is copied before navigating so the target page sees it.
                // HttpUtility.UrlDecode also turns '+' into a space.
                TryUpdateTabStateFromSlot();
                var decodedTargetRoute = HttpUtility.UrlDecode(TargetRoute);
                NavigateToRoute(decodedTargetRoute);
                return;
            }

            // ONLY check startup checks on FIRST render
            // After error recovery, we need to check for pending routes instead
            if (DekuStateManager.ShouldPerformAppStartupChecks)
            {
                // Navigation continues from OnStartupChecksCompleted, not here.
                await StartupChecksService.PerformStartupChecksAsync();
                // Note: Startup checks are NOT dispatch-guarded because no navigation
                // happens before them — the user just sees the loading page while checks run.
                // The pool is initialized by the boot sequence after checks complete (guarded).
                return;
            }

            // All other flows check for pending route and navigate immediately (one frame)
            // No delay needed - welrelio page's ForceBrainPageInitialize sets _initialized = false
            // which gives the session time to initialize properly
            await CheckPendingRouteAsync();
        }

        /// <summary>
        /// Guards against subscribing twice. Dispose reads it to decide whether to unsubscribe.
        /// </summary>
        private bool _isWaitingForAppInitCompletion = false;
        private void WaitForAppInitializationCompletion()
        {
            if (_isWaitingForAppInitCompletion)
            {
                return;
            }
            _isWaitingForAppInitCompletion = true;
            DekuStateManager.AppInitializationCompleted += HandleAppInitializationCompleted;
        }

        private void HandleAppInitializationCompleted(object? sender, EventArgs e)
        {
            // Unsubscribes first so the handler runs once. It then follows the same order as the
            // first render: TargetRoute before the pending route.
            DekuStateManager.AppInitializationCompleted -= HandleAppInitializationCompleted;
            _isWaitingForAppInitCompletion = false;

            // Re-check in case we already navigated before the event fired (e.g., tab restoration completed)
            if (_hasNavigated)
            {
                return;
            }

            if (!string.IsNullOrEmpty(TargetRoute))
            {
                TryUpdateTabStateFromSlot();
                var decodedTargetRoute = HttpUtility.UrlDecode(TargetRoute);
                NavigateToRoute(decodedTargetRoute);
                return;
            }

            _ = InvokeAsync(CheckPendingRouteAsync);
        }

        private Task<bool> ShowEulaDialogAsync()
        {
            // The splash is hidden so the dialog is visible. It stays hidden afterwards.
            ShowSplash = false;
            return EulaContent.ShowForAcceptanceAsync(HostedDialogService);
        }

        private void ShowEulaUpdatedNotification()
        {
            var notification = new VenusNotification(Venus.Model.NotificationType.EulaUpdated, DefaultNotificationId: EulaVersions.UpdatedNotificationId)
            {
                Title = Localizer["EulaDialog.UpdatedNoticeTitle"],
                Description = Localizer["EulaDialog.UpdatedNoticeDescription"]
            };
            // Shown by BuildRenderTree only once the splash is hidden.
            ClientInfo.AddNotification(notification);
        }

        private void UpdateFailedOrRejectedHandler(object? sender, EventArgs e)
        {
            // A failed update and a rejected update are handled the same way.
            StartupChecksService.OnUpdateFailedOrRejected();
        }

        private Task<int> ShowAlertAsync(string message, string title, string[] buttonLabels, bool allowHtml)
        {
            ShowSplash = false;
            // The task completes with the index of the clicked button. For example, with labels
            // ["OK", "Cancel"], clicking Cancel gives 1. With no labels, no handler exists, so
            // nothing here completes the task.
            var tcs = new TaskCompletionSource<int>();
            var handlers = new Func<Task>[buttonLabels.Length];
            for (int i = 0; i < buttonLabels.Length; i++)
            {
                // A for-loop variable is shared across iterations. Without this copy, every
                // handler would report buttonLabels.Length.
                var index = i;
                handlers[i] = () =>
                {
                    // TrySetResult keeps a second click from throwing.
                    tcs.TrySetResult(index);
                    return Task.CompletedTask;
                };
            }
            VenusSession.DisplayAlert(message, title, buttonLabels, handlers, allowHtml);
            return tcs.Task;
        }

        /// <summary>
        /// Handles tab replacement for crash recovery and sleeping tab refresh.
        /// Creates a NEW tab with the route from the old slot, closes the old tab,
        /// and reuses the slot — leaving tab count unchanged.
        /// </summary>
        private async Task HandleReplaceTabAsync()
        {
            // SlotId == pool slot ID (visual slot, always stable within the pool).
            // Persisted in TabState by UpdateCurrentTabBrainIdAsync on route change.
            var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);

            if (slot == null)
            {
                // Returns without setting _hasNavigated, so a later tab activation can still
                // navigate.
                logger.Error(LogMessage.Create($"ReplaceTab: Could not find slot {SlotId}"));
                return;
            }

            // Capture the tab being replaced and its route before we close it
            var oldTabId = slot.CurrentTabId;
            // A /loading route would reopen this page, so it falls back to /brains like a missing
            // route does.
            var route = slot.CurrentRoute ?? "/brains";
            if (route.StartsWith("/loading"))
            {
                route = "/brains";
            }

            var wasActive = oldTabId.HasValue && _electronTabManager!.IsActiveTab(oldTabId.Value);
            // Read before RemoveTabAsync changes the tab list. Afterwards, IndexOfTab would no
            // longer find the old tab.
            var oldIndex = oldTabId.HasValue ? IndexOfTab(oldTabId.Value) : -1;

            logger.Info(LogMessage.Create(
                $"Replacing crashed tab {oldTabId} (active={wasActive}, index={oldIndex}) with new tab, route={route}"));

            // Snapshot dialogs targeted at the crashed tab so we can re-open them against
            // the new tab once the slot has been reassigned. The reopen registers the new
            // tab with DialogWindowService and watches for tab close to clean up.
            var dialogWindowService = DialogWindowService as ElectronDialogWindowService;
            var tabDialogs = oldTabId.HasValue && dialogWindowService != null
                ? dialogWindowService.GetOpenTabDialogs(oldTabId.Value)
                : Array.Empty<ElectronDialogWindowService.DialogWindow>();

            // Create a new tab with the route — this reuses the current slot
            var newTab = await _electronTabManager!.CreateTabFromRouteAsync(route, wasActive);

            // If no new tab was made, its dialogs are not reopened. The old tab is still removed.
            if (newTab != null && tabDialogs.Count > 0)
            {
                dialogWindowService!.ReopenLater(newTab.Id, tabDialogs);
            }

            // Close the old crashed/sleeping tab. Force close (discardBrain: false) because the tab is
            // graceful in the "protected session" sense — TryGracefullyMoveSessionAsync already moved its
            // session, so welrelio is Online under the new tab and must not be cancelled. With discardBrain:
            // true, TabClosedInternal's cancellation path would race the new tab's TryReclaimSessionAsync and
            // permanently cancel the reclaimed session, so the crashed tab reopens empty.
            if (oldTabId.HasValue)
            {
                await _electronTabManager!.RemoveTabAsync(oldTabId.Value, discardBrain: false);
            }

            // Restore the tab's original position (e.g. crashed 2nd tab stays 2nd)
            if (oldIndex >= 0 && newTab != null)
            {
                var newIndex = IndexOfTab(newTab.Id);
                // The old tab's removal can shorten the list, so oldIndex is checked against the
                // current count. Example: with 3 tabs, a crash at index 1, and the new tab at the
                // end, removal leaves the new tab at 2, which is then moved to 1.
                if (newIndex >= 0 && newIndex != oldIndex && oldIndex < _electronTabManager!.Tabs.Count)
                {
                    _electronTabManager!.ReorderTab(newIndex, oldIndex);
                }
            }

            // Set even when no new tab was created, so no later check navigates this page.
            _hasNavigated = true;
        }

        /// <summary>
        /// Linear search. Returns -1 when the tab is not in the list.
        /// </summary>
        private int IndexOfTab(Guid tabId)
        {
            var tabs = _electronTabManager!.Tabs;
            for (var i = 0; i < tabs.Count; i++)
            {
                if (tabs[i].Id == tabId)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Event handler called when startup checks complete.
        /// </summary>
        private void OnStartupChecksCompleted(object? sender, EventArgs e)
        {
            // Check if we navigated to a specific brain URL while startup checks were in progress
            if (!string.IsNullOrEmpty(TargetRoute))
            {
                TryUpdateTabStateFromSlot();
                // Navigate to the specific brain instead of default page
                var decodedTargetRoute = HttpUtility.UrlDecode(TargetRoute);
                NavigateToRoute(decodedTargetRoute);
                return;
            }

            // Check if the underlying window has pending tabs waiting to be restored from state file.
            // The tabs for this specific window may not have been recreated yet even though the
            // global TabsInitialized flag is true - Inject all that comes from tab restoration may also
            // not be available yet. Waiting for the event.
            if (PersistentApplicationState is ElectronPersistentApplicationState tabPersistentState &&
                CircuitContext.WindowId > 0 &&
                tabPersistentState.IsWindowPendingTabRestore(CircuitContext.WindowId))
            {
                WaitForTabRestoration(tabPersistentState);
                return;
            }

            // Navigation with route is async and real navigation can not be reliably checked.
            // The tab may not even be sleeping if we are still restoring tabs as this codes runs.
            NavigateAfterStartupChecksAsync();
        }

        /// <summary>
        /// Kept in a field because removing a lambda needs the same delegate instance that was
        /// added.
        /// </summary>
        private Action<IPlatformWindow>? _tabRestorationHandler;
        private bool _isWaitingForTabRestoration;

        private void WaitForTabRestoration(ElectronPersistentApplicationState persistentState)
        {
            if (_isWaitingForTabRestoration)
            {
                return;
            }
            _isWaitingForTabRestoration = true;
            _tabRestorationHandler = (window) =>
            {
                _isWaitingForTabRestoration = false;
                // Removes itself, so it runs once per wait.
                persistentState.WindowTabsRestored -= _tabRestorationHandler;
                _tabRestorationHandler = null;

                // Re-check for pending routes now that tabs are restored
                _ = InvokeAsync(NavigateAfterStartupChecksAsync);
            };
            persistentState.WindowTabsRestored += _tabRestorationHandler;
        }

        /// <summary>
        /// If no explicit navigation happend while the startup checks were perfromed
        /// and only when this is no whole new session check if there are any pending
        /// routes from previous sleeping or new tabs we should be navigating to.
        /// In the case of a new session redirect to the main brains page.
        /// </summary>
        private async Task NavigateAfterStartupChecksAsync()
        {
            if (_hasNavigated)
            {
                return;
            }

            // CRITICAL: Wait for tab restoration to complete before navigating.
            // After error recovery (e.g., plain text JS error), the tabs may not be restored yet
            // when the startup checks complete. We need to wait for the restoration completion signal.
            if (PersistentApplicationState is ElectronPersistentApplicationState persistentState &&
                CircuitContext.WindowId > 0)
            {
                // A null source means there is no restore to wait for. After the 15-second timeout
                // the method carries on anyway.
                var completionSource = persistentState.GetRestorationCompletionSource(CircuitContext.WindowId);
                if (completionSource != null)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        await completionSource.Task.WaitAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        logger.Warn(LogMessage.Create($"Timeout waiting for tab restoration signal on window {CircuitContext.WindowId}"));
                    }
                }
            }

            // Check if there's a pending route for any existing tab that just became active (after edit operations)
            if (SlotId >= 0)
            {
                var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
                if (slot != null && !string.IsNullOrEmpty(slot.PendingRoute))
                {
                    UpdateTabStateFromSlot(slot);
                    var pendingRoute = slot.PendingRoute;
                    // Cleared before navigating so the route is used only once.
                    slot.PendingRoute = null;
                    NavigateToRoute(pendingRoute);
                    return;
                }
            }

            // Checked again because the wait above may have timed out while tabs are still
            // pending.
            if (PersistentApplicationState is ElectronPersistentApplicationState persistentState2 &&
                CircuitContext.WindowId > 0 &&
                persistentState2.IsWindowPendingTabRestore(CircuitContext.WindowId))
            {
                WaitForTabRestoration(persistentState2);
                return;
            }

            TryUpdateTabStateFromSlot();
            // Last fallback when there is no pending route and no restore under way.
            NavigateToRoute(Utils.GetBrainRoute(brainId: Guid.Empty));
        }

        /// <summary>
        /// Event handler called when a tab is activated (clicked and shown).
        /// Checks for pending routes (from edit operations) and re-navigates if needed.
        /// </summary>
        private void HandleTabActivated(object? sender, Guid tabId)
        {
            if (_hasNavigated)
            {
                return;
            }

            // Tab was clicked - called via InvokeAsync from ElectronWindowTabManager
            // to ensure we're on the Blazor sync context (no comparison needed)
            if (_firstRenderComplete)
            {
                // Ignored until the first render completes. The first render does its own check.
                _ = InvokeAsync(CheckPendingRoute);
            }
        }

        /// <summary>
        /// Consolidated check for pending route - called from both OnAfterRenderAsync and OnTabActivated.
        /// </summary>
        private void CheckPendingRoute()
        {
            if (_hasNavigated)
            {
                return;
            }

            if (SlotId < 0)
            {
                return;
            }

            var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
            if (slot == null)
            {
                return;
            }

            var pendingRoute = slot.PendingRoute;
            if (!string.IsNullOrEmpty(pendingRoute))
            {
                // Loading tab's Sleeping event may have already cleared PendingTabState.
                // Restore lastUsedBrainId from pending state before navigating to avoid loading demo brain.
                UpdateTabStateFromSlot(slot);
                slot.PendingRoute = null; // Clear after reading
                NavigateToRoute(pendingRoute);
                return;
            }

            // If there's no pending route, check if this window still has tabs waiting to be restored.
            // If the global TabsInitialized flag is true but this specific window hasn't had its tabs
            // restured yet (File I/O is still in progress), we MUST keep waiting to prevent the
            // default fallback (demo brain) from hijacking the user.
            if (PersistentApplicationState is ElectronPersistentApplicationState persistentState &&
                CircuitContext.WindowId > 0 &&
                persistentState.IsWindowPendingTabRestore(CircuitContext.WindowId))
            {
                // With no pending route and no restore under way, the page stays where it is.
                // Unlike NavigateAfterStartupChecksAsync, this has no default route.
                WaitForTabRestoration(persistentState);
            }
        }

        /// <summary>
        /// Async version of CheckPendingRoute that waits for tab restoration first.
        /// </summary>
        private async Task CheckPendingRouteAsync()
        {
            if (_hasNavigated)
            {
                return;
            }

            // Wait for tab restoration to complete before evaluating PendingRoute
            if (PersistentApplicationState is ElectronPersistentApplicationState persistentState &&
                CircuitContext.WindowId > 0)
            {
                var completionSource = persistentState.GetRestorationCompletionSource(CircuitContext.WindowId);
                if (completionSource != null)
                {
                    try
                    {
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        await completionSource.Task.WaitAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        logger.Warn(LogMessage.Create($"Timeout waiting for tab restoration signal on window {CircuitContext.WindowId}"));
                    }
                }
            }

            // Runs after the wait, or after the timeout.
            CheckPendingRoute();
        }

        private void TryUpdateTabStateFromSlot()
        {
            if (SlotId < 0)
            {
                return;
            }

            var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
            if (slot != null)
            {
                UpdateTabStateFromSlot(slot);
            }
        }

        private void UpdateTabStateFromSlot(ElectronGlobalWebViewSlot slot)
        {
            // Update TabState's lastUsedBrainId BEFORE navigating.
            // This is important when PendingTabState was set (e.g., from edit operations).
            // The Loading page sets TabState from this value before navigating to welrelio page.
            if (slot.PendingTabState != null)
            {
                TabState.SetProxyTabState(slot.PendingTabState);
                // Clear the pending state after copying - welrelio page will take over TabState
                slot.PendingTabState = null;
            }
        }

        /// <summary>
        /// Navigate to a route and ensure the current URL contains that route.
        /// After this method returns, NavigationManager.Uri should equal the target route
        /// until further navigation happens.
        /// </summary>
        private void NavigateToRoute(string route)
        {
            if (_hasNavigated)
            {
                return;
            }
            // Set before NavigateTo, so a repeat call is ignored even if navigation throws.
            _hasNavigated = true;

            // Store route info in slot for URL reconstruction
            if (SlotId >= 0)
            {
                var slot = GlobalWebViewPoolManager.GetSlotById(SlotId);
                if (slot != null)
                {
                    // HandleReplaceTabAsync reads this back to rebuild the tab after a crash.
                    slot.CurrentRoute = route;
                }
            }

            try
            {
                NavigationManager.NavigateTo(route, new NavigationOptions { HistoryEntryState = "replace-history-entry" });
            }
            catch (Microsoft.AspNetCore.Components.NavigationException)
            {
                // Navigation is async but exception is sync - ignore "Cannot navigate to fragment" errors
            }
        }

        public void Dispose()
        {
            // Unsubscribe from tab activation events
            if (_electronTabManager != null)
            {
                _electronTabManager.OnTabActivated -= HandleTabActivated;
            }

            // Only unsubscribes while the handler is still waiting. The handler removes itself
            // once it has run.
            if (_isWaitingForAppInitCompletion)
            {
                DekuStateManager.AppInitializationCompleted -= HandleAppInitializationCompleted;
            }

            // Unsubscribe from tab restoration event if still waiting
            if (_isWaitingForTabRestoration && _tabRestorationHandler != null &&
                PersistentApplicationState is ElectronPersistentApplicationState persistentState)
            {
                persistentState.WindowTabsRestored -= _tabRestorationHandler;
            }

            if (_updateHelper != null)
            {
                _updateHelper.OnUpdateFailed -= UpdateFailedOrRejectedHandler;
                _updateHelper.OnApplyUpdateRejected -= UpdateFailedOrRejectedHandler;
            }

            StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;
        }

        [Inject] private IDialogWindowService DialogWindowService { get; set; } = null!;
        [Inject] private HostedDialogService HostedDialogService { get; set; } = null!;
        [Inject] private ILocalizer Localizer { get; set; } = null!;
        [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
        [Inject] private VenusSession VenusSession { get; set; } = null!;
        [Inject] private StartupChecksService StartupChecksService { get; set; } = null!;
        [Inject] private DekuStateManager DekuStateManager { get; set; } = null!;
        [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
        [Inject] private IPersistentApplicationState PersistentApplicationState { get; set; } = null!;
        [Inject] private IWindowManager WindowManager { get; set; } = null!;  // Injected Electron or Local window manager
        [Inject] private ElectronGlobalWebViewPoolManager GlobalWebViewPoolManager { get; set; } = null!; // For persistent pooled WebView rendering
        [Inject] private ElectronCircuitContext CircuitContext { get; set; } = null!; // For reading window/circuit IDs at startup
        [Inject] private TabState TabState { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;

        /// <summary>
        /// -1 when absent. Only a value above 0 is passed on in the /window redirect.
        /// </summary>
        [SupplyParameterFromQuery(Name = "windowId")]
        public int WindowId { get; set; } = -1;
    }
}
