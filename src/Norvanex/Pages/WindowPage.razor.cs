using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Web;
using global::Venus;
using Deku.Services;
using Deku.Services.Controls;
using Deku.Services.Platform;
using Deku.Services.Services;
using Norvanex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using TheBrain.Core;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.Services;
using Venus.Controls;
using Venus.Services;
using WindowTheme = TheBrain.Core.Model.WindowTheme;

namespace Norvanex.Pages
{
    /// <summary>
    /// Window container page for multi-window support.
    /// This page lives OUTSIDE the window circuit and contains:
    /// - JSModuleHelperWidget (module isolation)
    /// - NorvanexWindowToolbar (tabs + window controls)
    ///
    /// This page uses ElectronCircuitContext for window circuits.
    /// </summary>
    [Route("/window")]
    public class WindowPage : VenusComponentBase, IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Pages.WindowPage");

        [Inject] private BrzFileOpenQueue BrzFileOpenQueue { get; set; } = null!;
        [Inject] private ElectronDekuBridge ElectronDekuBridge { get; set; } = null!;
        [Inject] private VenusSession VenusSession { get; set; } = null!;
        [Inject] private CoreConfiguration CoreConfiguration { get; set; } = null!;
        [Inject] private ElectronStartup Startup { get; set; } = null!;
        [Inject] private DekuStateManager DekuStateManager { get; set; } = null!;
        [Inject] private Deku.Services.StartupChecksService StartupChecksService { get; set; } = null!;
        [Inject] private VulcanJS VulcanJS { get; set; } = null!;
        [Inject] private VenusJS VenusJS { get; set; } = null!;
        [Inject] private IDeepLinkCoordinator DeepLinkCoordinator { get; set; } = null!;
        [Inject] private IPersistentApplicationState PersistentApplicationState { get; set; } = null!;
        [Inject] private ICircuitMessageBus CircuitMessageBus { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
        [Inject] private BrainBoxFileImporter BrainBoxFileImporter { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private ElectronCircuitContext CircuitContext { get; set; } = null!;
        [Inject] private ElectronGlobalWebViewPoolManager GlobalWebViewPoolManager { get; set; } = null!;
        [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
        [Inject] private IWindowManager WindowManager { get; set; } = null!;

        [SupplyParameterFromQuery(Name = "startRoute")]
        public string? StartRoute { get; set; }

        /// <summary>
        /// Window ID for this window instance.
        /// </summary>
        private int _windowId = -1;
        private ElectronWebViewPoolManager? _webViewPoolManager;
        private IWindowTabManager? _windowTabManager;
        private DotNetObjectReference<WindowPage>? _deepLinkObjRef;
        private DotNetObjectReference<WindowPage>? _brainBoxObjRef;
        private DotNetObjectReference<WindowPage>? _brzFilesObjRef;
        private bool _isInitialized = false;
        private bool _showToolbarOverlay = false;
        private string? _overlayId = null;
        private bool _isOverlayDismissible = true;
        private bool _isInMaintenanceMode = false;
        private bool _isPresentationMode = false;
        private VenusProbe? _venusProbe;
        private string FallbackToolbarHeightClass =>
            ClientInfo.UserSettings.TallTitleBar ? "h-[47px]" : "h-[31px]";
        private DotNetObjectReference<WindowPage>? _hintRedirectObjRef;
        public LocalStorage LocalStorage { get; private set; } = null!;

        /// <summary>
        /// Sequence numbers are literal constants, as the Blazor diff requires. Keep them fixed and
        /// unique when adding elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<VenusProbe>(0);
            // The captured probe is dereferenced with "!" by the theme code, so that code must
            // only run after a render has captured it.
            builder.AddComponentReferenceCapture(1, probe => _venusProbe = (VenusProbe)probe);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\n");
            builder.OpenComponent<JSModuleHelperWidget>(3);
            builder.CloseComponent();

            // Presentation mode renders neither the toolbar nor its placeholder.
            if (!_isPresentationMode)
            {
                if (Startup.IsStartedSuccessfully && !_isInMaintenanceMode)
                {
                    builder.OpenElement(4, "div");
                    builder.AddAttribute(5, "class", _showToolbarOverlay ? "drag-disabled" : "");
                    builder.AddAttribute(6, "data-local-file-drop");
                    // The tab manager is cascaded by name and can be null when WindowManager is
                    // not an ElectronWindowManager.
                    builder.OpenComponent<CascadingValue<IWindowTabManager>>(7);
                    builder.AddComponentParameter(8, "Value", _windowTabManager);
                    builder.AddComponentParameter(9, "Name", "WindowTabManager");
                    builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(toolbarBuilder =>
                    {
                        toolbarBuilder.OpenComponent<NorvanexWindowToolbar>(11);
                        toolbarBuilder.AddComponentParameter(12, "ShowTabs", true);
                        toolbarBuilder.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    // Draggable placeholder bar while the toolbar is not available
                    builder.OpenElement(13, "div");
                    builder.AddAttribute(14, "class", "bg-vapp-surface-1 " + FallbackToolbarHeightClass + " shrink-0" + (_showToolbarOverlay ? " drag-disabled" : ""));
                    // The drag region is dropped while an overlay is shown, so clicks on the bar
                    // reach the overlay instead of moving the window.
                    builder.AddAttribute(15, "style", _showToolbarOverlay ? "" : "-webkit-app-region: drag;");
                    builder.CloseElement();
                }
            }

            if (_showToolbarOverlay)
            {
                builder.OpenElement(16, "div");
                // A dismissible overlay covers the whole window to catch any click. A
                // non-dismissible one covers only the toolbar strip and stays a drag region, so
                // the window can still be moved.
                builder.AddAttribute(17, "class", "fixed left-0 top-0 w-full z-50 bg-transparent cursor-default " + (_isOverlayDismissible ? "h-full" : ""));
                builder.AddAttribute(18, "style", _isOverlayDismissible ? "" : $"height: {GlobalWebViewPoolManager.ToolbarHeight}px; -webkit-app-region: drag;");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToolbarOverlayClick));
                builder.AddAttribute(20, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, OnToolbarOverlayClick));
                // Click propagation is stopped and the context menu's default is suppressed. Both
                // left and right clicks therefore reach only OnToolbarOverlayClick.
                builder.AddEventStopPropagationAttribute(21, "onclick", true);
                builder.AddEventPreventDefaultAttribute(22, "oncontextmenu", true);
                builder.CloseElement();
            }
        }

        protected override void Initialize()
        {
            LocalStorage = LocalStorage ?? new(JSRuntime);
            // Get windowId from URL query parameter, or fall back to first valid window
            var uri = new Uri(NavigationManager.Uri);
            var query = HttpUtility.ParseQueryString(uri.Query);
            // Only a positive windowId is accepted. For example, "windowId=3" gives 3, while "0",
            // a negative or a non-number falls back below.
            if (int.TryParse(query["windowId"], out int queryWindowId) && queryWindowId > 0)
            {
                _windowId = queryWindowId;
            }
            else
            {
                // Fallback: try to determine windowId from WindowManager's valid browser windows
                var validWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
                // With no valid browser window, the id stays -1, which skips all of the per-window
                // registration gated on _windowId > 0.
                _windowId = validWindow?.Id ?? -1;
            }

            logger.Info(LogMessage.Create($"WindowPage initializing for window {_windowId}"));

            // Initialize CircuitContext early so services can access it.
            CircuitContext.Initialize(false, _windowId);

            // Get the tab manager from the window manager dictionary
            // The tab manager was already created before this circuit was started
            if (WindowManager is ElectronWindowManager electronWindowManager)
            {
                // Stays null when WindowManager is not an ElectronWindowManager. Later code
                // null-checks it.
                _windowTabManager = electronWindowManager.GetOrCreateWindowTabManager(_windowId, ServiceProvider);
            }

            // Update circuit reference in ElectronWindowTabManager and register with state manager
            if (_windowId > 0)
            {
                if (PersistentApplicationState is ElectronPersistentApplicationState electronState)
                {
                    electronState.RegisterWindowTabManager(_windowId, _windowTabManager);

                    // Update the tab manager's circuit reference to the new renderer
                    if (_windowTabManager is ElectronWindowTabManager etm)
                    {
                        etm.WindowId = _windowId;
                    }
                }
            }

            // Subscribe to tab changes
            if (_windowTabManager != null)
            {
                // Both tab subscriptions are removed in Dispose and moved when the window id is
                // recovered.
                _windowTabManager.OnTabsChanged += OnTabsChanged;
            }

            // Subscribe to tab activation at the WindowPage level so we can update
            // locators from any tab (including the Brains tab), not just web page tabs.
            // This must be registered before MarkWindowFullyInitialized so restored tab
            // activations can be observed after the window is marked ready.
            if (_windowTabManager is ElectronWindowTabManager electronTabManager)
            {
                electronTabManager.OnTabActivated += OnTabActivated;
            }

            // Subscribe to circuit messages
            CircuitMessageBus.OnMessage += HandleCircuitMessage;

            // Subscribe to theme changes
            VenusSession.IsDarkChanged += OnIsDarkChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // _isInitialized keeps this block to a single run per component instance.
            if (firstRender && !_isInitialized)
            {
                _isInitialized = true;

                // Recover windowId from sessionStorage if the URL/fallback lookup returned the wrong window.
                // This happens when reconnection replaces the main window's circuit — a duplicate WindowPage
                // with windowId=-1 can mark itself as fully initialized, breaking ActivePagesWindow.
                // sessionStorage is per-renderer (each Electron window has isolated sessionStorage).
                await RecoverWindowIdFromSessionStorageAsync();

                await InitializePoolAsync();
                await RegisterDeepLinkHandlerAsync();
                await RegisterBrzFilesHandlerAsync();
                await EnableHintRedirectModeAsync();

                // Initialize native drag-and-drop handling for local files
                await VulcanJS.DragAndDropHelperJSInvokeVoidAsync("initLocalFileDrops");
                // Without a successful startup, the JS handlers and pool are still set up, but tab
                // restore and theme are skipped.
                if (!Startup.IsStartedSuccessfully) return;

                // Check if this window needs tab restoration from the original session
                if (_windowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState electronState)
                {
                    if (electronState.IsWindowPendingTabRestore(_windowId))
                    {
                        // Restoration requires brain/auth services that aren't loaded until the deferred
                        // startup checks phase completes. Restoring too early causes no-op navigations
                        // to /roots, which publishes RootChanged and shows a query overlay incorrectly.
                        if (DekuStateManager.IsAppFullyInitializedAndReady)
                        {
                            await electronState.RestoreTabsAsync(_windowId);
                        }
                        else
                        {
                            // Removed by the handler itself or by Dispose, whichever comes first.
                            StartupChecksService.ChecksCompleted += OnStartupChecksCompleted;
                        }
                    }
                    else
                    {
                        // Mark window as fully initialized so signalr reconnect
                        // signals after this point are no-ops
                        electronState.MarkWindowFullyInitialized(_windowId);
                    }
                }

                // Apply window theme from user settings
                UpdateCurrentWindowTheme();
            }
        }

        /// <summary>
        /// Unsubscribes first so this runs at most once. The pending state is checked again because
        /// it may have changed since the subscription was made.
        /// </summary>
        private void OnStartupChecksCompleted(object? sender, EventArgs e)
        {
            StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;
            if (_windowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState electronState)
            {
                if (electronState.IsWindowPendingTabRestore(_windowId))
                {
                    // Restore runs on the component's dispatcher, since the event can be raised
                    // from outside it. Failures are logged rather than thrown.
                    _ = InvokeAsync(async () =>
                    {
                        await electronState.RestoreTabsAsync(_windowId);
                    }).EnableExceptionLogging();
                }
            }
        }

        /// <summary>
        /// The event may arrive off the dispatcher, so the re-render is marshalled. The title gets
        /// a null brain name when there is no active tab.
        /// </summary>
        private void OnTabsChanged(object? sender, EventArgs e)
        {
            // Re-render when tabs change
            InvokeAsync(StateHasChanged);
            // The window's title names the brain of its active tab
            ElectronDekuBridge.UpdateTitleBar(_windowTabManager?.GetActiveTab()?.BrainName, _windowId);
        }

        private void OnTabActivated(object? sender, Guid tabId)
        {
            // Both messages carry the activated tab as TargetTabId. The locator update runs in the
            // background, with failures logged.
            _ = SetCurrentLocatorsIfFocusedWindowAsync(tabId).EnableExceptionLogging();
            CircuitMessageBus.Publish(new CircuitMessage("request-theme", null, _windowId,
                CircuitMessageSource.WindowPage) { TargetTabId = tabId });
            CircuitMessageBus.Publish(new CircuitMessage("tab-activated", null, _windowId,
                CircuitMessageSource.WindowPage) { TargetTabId = tabId });
        }

        private async Task SetCurrentLocatorsIfFocusedWindowAsync(Guid tabId)
        {
            // Only update current locator keys when this window is the focused window
            // Use skipSupport: true to avoid creating a Support window if none is focused
            var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync(fallbackToFirst: false);
            // With fallbackToFirst false, no focused window yields null and nothing is updated.
            if (focusedWindow != null && focusedWindow.Id == _windowId)
            {
                ElectronWindowManager.SetCurrentLocatorsByTabId(tabId);
            }
        }

        /// <summary>
        /// Handle dark mode changes from VenusSession.
        /// Tells Electron natively so Windows 11 title bar / Mica backdrop
        /// stays in sync without a JS round-trip.
        /// </summary>
        private Task OnIsDarkChanged(object? sender, EventArgs args)
        {
            // Native theme calls need a real window id. An unknown dark state (null) is ignored.
            if (_windowId > 0)
            {
                if (VenusSession.IsDark.HasValue)
                {
                    // Set BrowserWindow.setDarkTheme() from the server
                    ElectronDekuBridge.SetWindowDarkMode(_windowId!, VenusSession.IsDark.Value);

                    // Set SetSystemBars(isDarkMode, windowId) for realtime native title bar update
                    ElectronDekuBridge.SetSystemBarsAsync(windowId: _windowId);
                }
            }
            return Task.CompletedTask;
        }

        private async Task InitializePoolManagerAsync()
        {
            // Initialize the global pool manager if not already done
            if (string.IsNullOrEmpty(GlobalWebViewPoolManager.ServerUrl))
            {
                var baseUri = NavigationManager.BaseUri.TrimEnd('/');
                GlobalWebViewPoolManager.Initialize(baseUri);

                // Set initial toolbar height before initializing slots so they render at the correct position
                // Use the user's TallTitleBar setting to ensure consistent heights with the toolbar display
                var toolbarHeight = ClientInfo.UserSettings.TallTitleBar ? 48 : 32;
                await GlobalWebViewPoolManager.SetToolbarHeightAsync(toolbarHeight);
            }

            // Get or create window-specific pool manager which grabs existing slots for this circuit
            _webViewPoolManager = GlobalWebViewPoolManager.GetOrCreateWindowPoolManager(_windowId);

            if (_windowTabManager is ElectronWindowTabManager boundEtm)
            {
                // The tab manager gets this window's pool manager so its tabs can be placed in the
                // pool's slots.
                boundEtm.WebViewPoolManager = _webViewPoolManager;
            }
        }

        /// <summary>
        /// Has three paths: a reconnecting circuit whose tab manager still holds tabs, a window
        /// waiting on tab restore, and a fresh window. Any exception falls through to
        /// RecoverFromPoolInitFailureAsync rather than propagating out of OnAfterRenderAsync.
        /// </summary>
        private async Task InitializePoolAsync()
        {
            try
            {
                // Initialize pool manager first (needed for all paths)
                await InitializePoolManagerAsync();

                // Check if circuit is restarting with existing tabs
                // This handles the case where SignalR disconnects/reconnects, creating a new circuit
                // but the tab manager still has its tabs intact
                if (_windowTabManager is ElectronWindowTabManager etm && etm.Tabs.Count > 0)
                {
                    // _webViewPoolManager was assigned by InitializePoolManagerAsync just above.
                    var existingSlots = _webViewPoolManager.GetSlotsForWindow();
                    logger.Info(LogMessage.Create($"Window {_windowId}: circuit restarted with {etm.Tabs.Count} existing tabs, " +
                        $"slots={existingSlots.Count}, " + $"messageBusSubscribers={CircuitMessageBus.SubscriberCount}, " +
                        "skipping pool initialization"));

                    // Slot container divs may have been destroyed when the old Blazor circuit disconnected.
                    // Recreate divs and circuits so slots are visible again after SignalR reconnection.
                    await _webViewPoolManager.RecreateAllCircuitsAsync(etm.Tabs);

                    // Re-activate the active tab - circuit messages will be routed to this circuit
                    var activeTab = etm.GetActiveTab();
                    if (activeTab != null)
                    {
                        await etm.ActivateTabAsync(activeTab);
                    }

                    // Returning here keeps the surviving tabs. Nothing below runs, so no extra
                    // initial tab is created.
                    return;
                }

                // Check if this window needs to restore tabs (from a previous session)
                // If so, initialize with a loading page instead of the user's start route
                var shouldRestoreTabs = PersistentApplicationState is ElectronPersistentApplicationState electronState
                    && electronState.IsWindowPendingTabRestore(_windowId);

                // Initialize window with first tab - use route-specific loading page
                // If restoring, we'll create the Brains tab on the loading page and restore user tabs after app init
                var startRoute = shouldRestoreTabs ? null : (string.IsNullOrEmpty(StartRoute) ? "/brains" : StartRoute);
                // startRoute is null while a restore is pending, so the window opens on a generic
                // loading page. An empty or missing StartRoute falls back to "/brains".
                var loadingPath = BrainTabHelper.GetLoadingPageUrl(startRoute);

                logger.Info(LogMessage.Create($"Initializing pool with loadingPath: {loadingPath}, hasPendingRestore: {shouldRestoreTabs}"));

                // IMPORTANT: Set up the restoration completion source BEFORE creating tabs and page load
                if (shouldRestoreTabs && PersistentApplicationState is ElectronPersistentApplicationState electronStateForRestore)
                {
                    electronStateForRestore.SetupRestorationCompletionSource(_windowId);
                }

                // Create initial tab first and mark it active before initializing the pool
                if (_windowTabManager is ElectronWindowTabManager etmForInit)
                {
                    // The tab is created without loading and made active before the pool
                    // initializes, so the pool receives a tab that is already the active one.
                    // Activation follows once the pool exists.
                    var initialTab = await etmForInit.CreateTabFromRouteAsync(startRoute, startLoading: false);
                    etmForInit.SetActiveTab(initialTab.Id);

                    await _webViewPoolManager.InitializeAsync(loadingPath, initialTab);

                    await etmForInit.ActivateTabAsync(initialTab);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Error initializing pool: " + ex.Message));

                await RecoverFromPoolInitFailureAsync();
            }
        }

        /// <summary>
        /// Clears the pending restore and marks the window initialized first, so the window is
        /// never left waiting on a restore that will not happen. Then all tabs are replaced with a
        /// single Brains tab.
        /// </summary>
        private async Task RecoverFromPoolInitFailureAsync()
        {
            try
            {
                logger.Warn(LogMessage.Create("Attempting recovery from pool initialization failure..."));

                if (PersistentApplicationState is ElectronPersistentApplicationState electronState)
                {
                    electronState.RemoveWindowPendingTabRestore(_windowId);
                    electronState.MarkWindowFullyInitialized(_windowId);
                }

                if (_windowTabManager is ElectronWindowTabManager etm)
                {
                    // Iterates a copy so tab removals do not alter the sequence being enumerated.
                    foreach (var tab in etm.Tabs.ToList())
                    {
                        await etm.RemoveTabAsync(tab.Id);
                    }

                    await Task.Delay(500);

                    var freshTab = await etm.CreateBrainsTabAsync();
                    etm.SetActiveTab(freshTab.Id);

                    var loadingPath = BrainTabHelper.GetLoadingPageUrl("/brains");
                    await _webViewPoolManager!.InitializeAsync(loadingPath, freshTab);
                    await etm.ActivateTabAsync(freshTab);

                    logger.Info(LogMessage.Create("Pool initialization recovery succeeded"));
                }
            }
            catch (Exception retryEx)
            {
                logger.Error(LogMessage.Create("Pool initialization recovery also failed: " + retryEx.Message));

                await TryRelaunchAfterPoolFailureAsync();
            }
        }

        /// <summary>
        /// Relaunches only as a last resort, and only when this is the sole valid browser window,
        /// so a failing secondary window never restarts the app under other open windows.
        /// </summary>
        private async Task TryRelaunchAfterPoolFailureAsync()
        {
            try
            {
                if (ElectronWindowManager.ValidBrowserWindows.Count() > 1)
                {
                    logger.Warn(LogMessage.Create("Pool initialization failed for a secondary window - not relaunching while other windows are open"));
                    return;
                }

                var markerPath = Path.Combine(CoreConfiguration.ApplicationDataDirectory, "pool-failure-relaunch.marker");

                // The marker file stops relaunch loops. If the marker was written less than 5
                // minutes ago, for example 3 minutes, the previous relaunch did not help and no
                // further relaunch is tried. At 6 minutes a relaunch is allowed again.
                if (File.Exists(markerPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(markerPath) < TimeSpan.FromMinutes(5))
                {
                    logger.Warn(LogMessage.Create("Pool initialization failed again shortly after an automatic relaunch - not relaunching again"));
                    return;
                }

                // The marker is written before the delay and the relaunch, so it still counts if
                // the relaunch itself throws.
                File.WriteAllText(markerPath, DateTime.UtcNow.ToString("O"));

                logger.Warn(LogMessage.Create("Relaunching the app to recover from pool initialization failure"));

                await Task.Delay(TimeSpan.FromSeconds(5));

                // Electron's relaunch only schedules a new instance for when this one exits, so
                // Quit must follow it.
                ElectronNET.API.Electron.App.Relaunch();
                ElectronNET.API.Electron.App.Quit();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to relaunch after pool initialization failure: " + ex.Message));
            }
        }

        /// <summary>
        /// Registers the .NET callback for brain:// and brain://auth0 deep links from Electron.
        /// </summary>
        private async Task RegisterDeepLinkHandlerAsync()
        {
            try
            {
                // The handler is registered before the pending check. A link arriving in between
                // reaches the handler, and one that arrived earlier is picked up by the check.
                _deepLinkObjRef = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("setDeepLinkHandler", _deepLinkObjRef);

                // Check if there's a pending deep link that arrived before the handler was registered
                var pendingDeepLink = await JSRuntime.InvokeAsync<string?>("checkPendingDeepLink");
                if (!string.IsNullOrEmpty(pendingDeepLink))
                {
                    HandleDeepLinkFromElectron(pendingDeepLink);
                }

                // Register for Send-to-BrainBox file hand-offs (brain:send-to-brainbox)
                _brainBoxObjRef = DotNetObjectReference.Create(this);
                // This shares the try block with deep links, so a failure above also skips
                // BrainBox registration.
                await JSRuntime.InvokeVoidAsync("setBrainBoxFilesHandler", _brainBoxObjRef);

                // Check if files arrived before the handler was registered
                var pendingBrainBoxFiles = await JSRuntime.InvokeAsync<string[]?>("checkPendingBrainBoxFiles");
                if (pendingBrainBoxFiles is { Length: > 0 })
                {
                    HandleBrainBoxFilesFromElectron(pendingBrainBoxFiles);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Error registering deep link handler: " + ex.Message));
            }
        }

        /// <summary>
        /// Registers the .NET callback for .brz file opens (double-click / Open with).
        /// Files routed to THIS window are picked up both now and on every container
        /// activation.
        /// </summary>
        private async Task RegisterBrzFilesHandlerAsync()
        {
            try
            {
                // Registering first means any file opened later triggers HandleBrzFilesAvailable.
                // The immediate take handles files that were already waiting.
                _brzFilesObjRef = DotNetObjectReference.Create(this);
                await JSRuntime.InvokeVoidAsync("setBrzFilesHandler", _brzFilesObjRef);

                await TakeBrzFilesFromElectronAsync();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Error registering .brz files handler: " + ex.Message));
            }
        }

        /// <summary>
        /// Called from JavaScript when a deep link is received.
        /// Handles both brain:// and brain://auth0 callback URLs.
        /// Any window can handle a brain:// URL - it doesn't need to wait for appInitialized.
        /// </summary>
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void HandleDeepLinkFromElectron(string url)
        {
            // Auth callbacks are detected both by the custom scheme and by any absolute URL whose
            // path is /auth/callback, whatever the host. They go straight to the auth provider and
            // are not logged.
            if (string.IsNullOrEmpty(url)) return;

            // Handle Auth0 callback URLs (brain://auth0/callback?... or https://host/auth/callback?...)
            if (url.StartsWith("brain://auth0/callback", StringComparison.OrdinalIgnoreCase) ||
                (Uri.TryCreate(url, UriKind.Absolute, out var authCheckUri) &&
                 authCheckUri.AbsolutePath.Equals("/auth/callback", StringComparison.OrdinalIgnoreCase)))
            {
                logger.Info(LogMessage.Create("WindowPage received Auth0 callback"));
                ExternalAuthProviderBase.HandleAuthCallback(url);
                return;
            }

            // Query strings may carry auth codes or tokens, so they are not logged
            var loggedUrl = url.Split('?', 2)[0];
            logger.Info(LogMessage.Create($"WindowPage received deep link: {loggedUrl}"));
            // DeepLinkCoordinator handles all deep links including brain://auth/callback
            // It stores the URL pending if the app isn't initialized yet
            _ = DeepLinkCoordinator.HandleDeepLinkAsync(url).EnableExceptionLogging();
        }

        /// <summary>
        /// Called from JavaScript when files are sent to BrainBox from another app
        /// (brain:send-to-brainbox). Files are added to BrainBox.
        /// </summary>
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void HandleBrainBoxFilesFromElectron(string[] paths)
        {
            // Null or empty path lists are ignored.
            if (paths == null || paths.Length == 0) return;

            logger.Info(LogMessage.Create($"WindowPage received {paths.Length} Send-to-BrainBox file(s)"));
            _ = BrainBoxFileImporter.AddFilesToBrainBoxAsync(paths).EnableExceptionLogging();
        }

        /// <summary>
        /// Called from JavaScript when .brz files were opened.
        /// </summary>
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void HandleBrzFilesAvailable()
        {
            // JS calls arrive outside the component's dispatcher, so the take is marshalled
            // through InvokeAsync.
            _ = InvokeAsync(TakeBrzFilesFromElectronAsync).EnableExceptionLogging();
        }

        private async Task TakeBrzFilesFromElectronAsync()
        {
            var paths = await JSRuntime.InvokeAsync<string[]?>("checkPendingBrzFiles");
            // Null or empty results mean there is nothing to open.
            if (paths is not { Length: > 0 }) return;

            logger.Info(LogMessage.Create($"WindowPage received {paths.Length} opened .brz file(s)"));

            // Paths are queued per window, and the active tab is then nudged to read the queue.
            BrzFileOpenQueue.Enqueue(_windowId, paths);
            NudgeActiveTabToOpenBrzFiles();
        }

        /// <summary>
        /// The brainbox tab checks for queued paths on activation; publish a message
        /// so a freshly connected circuit picks them up.
        /// </summary>
        private void NudgeActiveTabToOpenBrzFiles()
        {
            // Publishes only while this window's queue still has paths.
            if (BrzFileOpenQueue.HasPaths(_windowId))
            {
                // Window-wide: the brainbox handler no-ops unless its tab is active
                CircuitMessageBus.Publish("open-brz-files", null, _windowId, CircuitMessageSource.WindowPage);
            }
        }

        /// <summary>
        /// Enables hint redirect mode in the JavaScript globalOverlay module.
        /// When a hint is visible in a tab's iframe, mousemove events in the parent
        /// will call back to .NET so the hint can follow the mouse into this window.
        /// </summary>
        private async Task EnableHintRedirectModeAsync()
        {
            try
            {
                _hintRedirectObjRef = DotNetObjectReference.Create(this);
                await VenusJS.VenusUtilsInvokeVoidAsync("setHintRedirectModeFromDotNet", _hintRedirectObjRef);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Error enabling hint redirect mode: " + ex.Message));
            }
        }

        /// <summary>
        /// Called from JavaScript when mouse enters this window while a hint
        /// is showing from a different window's iframe. Shows the hint here
        /// at the horizontal transition point.
        /// </summary>
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void OnHintRedirect(string targetId, string text, double x, double y)
        {
            // The hint is placed at the horizontal transition point, so y is always sent as 0
            // whatever JS passes.
            var payload = JsonSerializer.Serialize(new { text, x, y = 0d });
            CircuitMessageBus.Publish("show-hint", payload, _windowId, CircuitMessageSource.WindowPage);
        }

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void OnHintHide()
        {
            CircuitMessageBus.Publish("hide-hint", null, _windowId, CircuitMessageSource.WindowPage);
        }

        /// <summary>
        /// Recovers the correct windowId from sessionStorage when the URL query parameter returned -1 (or a wrong window).
        /// This fixes a race condition where SignalR reconnection after a timeout replaces the main window's circuit,
        /// causing window ID lookup to fail and trigger a duplicate Support window.
        /// sessionStorage is per-renderer in Electron (each window has isolated storage).
        /// </summary>
        private async Task RecoverWindowIdFromSessionStorageAsync()
        {
            try
            {
                // Reads the id stored in this renderer's sessionStorage. parseInt of a missing key
                // gives NaN, and "|| 0" turns that into 0. A stored "5" gives 5, while a missing
                // key gives 0 and is ignored below.
                var sessionWindowId = await JSRuntime.InvokeAsync<int>("eval",
                    "parseInt(sessionStorage.getItem('norvanexWindowId')) || 0");

                // Only a positive id that differs from the current one triggers the switch.
                if (sessionWindowId > 0 && sessionWindowId != _windowId)
                {
                    logger.Info(LogMessage.Create($"WindowPage: recovered windowId={sessionWindowId} from sessionStorage (was {_windowId})"));
                    _windowId = sessionWindowId;

                    // Reinitialize the circuit context and get the window's tab manager
                    CircuitContext.Reinitialize(ElectronCircuitType.MainWindow, sessionWindowId);

                    if (WindowManager is ElectronWindowManager electronWindowManager)
                    {
                        // Handlers move from the old tab manager to the new one. Otherwise the old
                        // manager would keep driving title and locator updates tagged with the new
                        // _windowId.
                        if (_windowTabManager != null) _windowTabManager.OnTabsChanged -= OnTabsChanged;
                        if (_windowTabManager is ElectronWindowTabManager oldEtm) oldEtm.OnTabActivated -= OnTabActivated;
                        _windowTabManager = electronWindowManager.GetOrCreateWindowTabManager(_windowId, ServiceProvider);
                        if (_windowTabManager != null) _windowTabManager.OnTabsChanged += OnTabsChanged;
                        if (_windowTabManager is ElectronWindowTabManager newEtm) newEtm.OnTabActivated += OnTabActivated;
                    }

                    // Update circuit reference in state manager
                    if (_windowId > 0)
                    {
                        if (PersistentApplicationState is ElectronPersistentApplicationState electronState)
                        {
                            electronState.RegisterWindowTabManager(_windowId, _windowTabManager);

                            if (_windowTabManager is ElectronWindowTabManager etm)
                            {
                                etm.WindowId = _windowId;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"WindowPage: failed to recover windowId from sessionStorage: {ex.Message}"));
            }
        }

        /// <summary>
        /// A WindowId of 0 is a broadcast to every window. Only WebPage-sourced messages are
        /// handled, so this page's own WindowPage publications never loop back into it.
        /// </summary>
        private void HandleCircuitMessage(object? sender, CircuitMessage message)
        {
            // Skip messages for other windows (0 = all windows, for global theme changes, overlays etc.)
            if (message.WindowId != 0 && message.WindowId != _windowId)
            {
                return;
            }

            // Route WebPage messages for this window
            if (message.Source == CircuitMessageSource.WebPage)
            {
                // Theme messages from a tab other than the active one are ignored
                if (message.MessageType is "update-window-theme" or "apply-brain-theme" or "remove-brain-theme"
                    && message.SourceTabId is Guid sourceTabId
                    && sourceTabId != Guid.Empty
                    && _windowTabManager != null
                    && _windowTabManager.ActiveTabId != Guid.Empty
                    && sourceTabId != _windowTabManager.ActiveTabId)
                {
                    // Stale theme messages from a background tab are dropped. A message still
                    // passes when its source tab is missing or empty, or when no tab is active.
                    return;
                }

                switch (message.MessageType)
                {
                    case "update-window-theme":
                        UpdateCurrentWindowTheme(message.Payload);
                        break;
                    case "apply-brain-theme":
                        _ = InvokeAsync(() =>
                        {
                            return ApplyBrainThemeColorsAsync(message.Payload!);
                        }).EnableExceptionLogging();
                        break;
                    case "remove-brain-theme":
                        _ = InvokeAsync(RemoveBrainThemeColorsAsync).EnableExceptionLogging();
                        break;
                    case "overlay-showing":
                        // A new show replaces any previous overlay id and dismissibility.
                        ParseOverlayPayload(message.Payload, out var showId, out var showDismissible);
                        _overlayId = showId;
                        _isOverlayDismissible = showDismissible;
                        _showToolbarOverlay = true;
                        _ = InvokeAsync(StateHasChanged);
                        break;
                    case "overlay-hiding":
                        ParseOverlayPayload(message.Payload, out var hideId, out _);
                        // Only the overlay that is currently shown can be hidden by id. A late
                        // hide from an earlier overlay leaves a newer one in place. Two null ids
                        // also match, so an empty hide payload clears an overlay shown with an
                        // empty payload.
                        if (_overlayId == hideId)
                        {
                            _showToolbarOverlay = false;
                            _overlayId = null;
                            _isOverlayDismissible = true;
                            _ = InvokeAsync(StateHasChanged);
                        }
                        break;
                    case "account-state-changed":
                        _ = InvokeAsync(StateHasChanged);
                        break;
                    case "presentation-mode-changed":
                        // Only the exact payload "true" enables presentation mode. Any other
                        // value, including null, disables it. In presentation mode the toolbar
                        // height drops to 0 because no toolbar or placeholder is rendered.
                        _isPresentationMode = message.Payload == "true";
                        _ = InvokeAsync(async () =>
                        {
                            var height = _isPresentationMode ? 0 :
                                ClientInfo.UserSettings.TallTitleBar ? 48 : 32;
                            await GlobalWebViewPoolManager.SetToolbarHeightAsync(height);
                            StateHasChanged();
                        });
                        break;
                    case "entering-maintenance":
                        _isInMaintenanceMode = true;
                        _ = InvokeAsync(async () =>
                        {
                            // Maintenance always uses the 32px height, whatever the TallTitleBar
                            // setting.
                            await GlobalWebViewPoolManager.SetToolbarHeightAsync(32);
                            StateHasChanged();
                        });
                        break;
                    case "exiting-maintenance":
                        _isInMaintenanceMode = false;
                        _ = InvokeAsync(async () =>
                        {
                            // Use the user's TallTitleBar setting to ensure consistent heights with the toolbar display
                            var height = ClientInfo.UserSettings.TallTitleBar ? 48 : 32;
                            await GlobalWebViewPoolManager.SetToolbarHeightAsync(height);
                            StateHasChanged();
                        });
                        break;
                    case "container-activated":
                        // A container activation refreshes locators for the active tab, if there
                        // is one. It also gives queued .brz files another chance to be opened.
                        if (_windowTabManager is ElectronWindowTabManager etm2 && etm2.ActiveTabId != Guid.Empty)
                        {
                            _ = SetCurrentLocatorsIfFocusedWindowAsync(etm2.ActiveTabId).EnableExceptionLogging();
                        }
                        NudgeActiveTabToOpenBrzFiles();
                        break;
                }
            }
        }

        private void OnToolbarOverlayClick()
        {
            // Only a dismissible overlay with a known id is told about clicks.
            if (!string.IsNullOrEmpty(_overlayId) && _isOverlayDismissible)
            {
                CircuitMessageBus.Publish("toolbar-overlay-clicked", _overlayId, _windowId, CircuitMessageSource.WindowPage);
            }
        }

        /// <summary>
        /// Parses overlay show/hide payload. Format is "overlayId" or "overlayId|dismissible" (1 or 0).
        /// </summary>
        private static void ParseOverlayPayload(string? payload, out string? overlayId, out bool isDismissible)
        {
            // Examples: "abc" gives ("abc", true). "abc|0" gives ("abc", false). "abc|1" and
            // "abc|" give ("abc", true). Only the first pipe splits, so "a|b|0" gives ("a", true).
            // Null or empty gives (null, true).
            if (string.IsNullOrEmpty(payload))
            {
                overlayId = null;
                isDismissible = true;
                return;
            }

            var pipeIndex = payload.IndexOf('|');
            if (pipeIndex >= 0)
            {
                overlayId = payload[..pipeIndex];
                isDismissible = payload[(pipeIndex + 1)..] != "0";
            }
            else
            {
                overlayId = payload;
                isDismissible = true;
            }
        }

        /// <summary>
        /// The work is queued for the next render, where the probe reference is available. Default,
        /// and Brain without a brain theme, remove the stored key so the app default applies. Any
        /// other theme stores its enum name.
        /// </summary>
        public void UpdateCurrentWindowTheme(string? brainTheme = null)
        {
            if (ClientInfo.UserSettings != null)
            {
                VenusJS.QueueActionOnNextRender(async () =>
                {
                    var storageKey = await JSRuntime.InvokeAsync<string>("window.getThemeStorageKey");

                    // Use Deku's window theme (which uses enum names like "Default", "Classic", etc.)
                    // NOT ClientInfo.UserSettings.GeneralAppearances[0].Appearance which uses AppearanceType enum ("Brain", "Classic", etc.)
                    if (ClientInfo.UserSettings.DekuWindowTheme == WindowTheme.Default)
                    {
                        // Remove from local storage to let site.js and CSS use the app default theme
                        await LocalStorage.RemoveAsync(storageKey);
                        // Apply appropriate app theme based on device dark mode setting
                        await JSRuntime.InvokeVoidAsync("window.updateTheme");
                        await _venusProbe!.GetIsDarkAsync();
                    }
                    else if (ClientInfo.UserSettings.DekuWindowTheme == WindowTheme.Brain)
                    {
                        if (!string.IsNullOrEmpty(brainTheme))
                        {
                            await ApplyThemeAsync(brainTheme, storageKey);
                        }
                        else
                        {
                            await LocalStorage.RemoveAsync(storageKey);
                            await JSRuntime.InvokeVoidAsync("window.updateTheme");
                            await _venusProbe!.GetIsDarkAsync();
                        }
                    }
                    else
                    {
                        await ApplyThemeAsync(ClientInfo.UserSettings.DekuWindowTheme.ToString(), storageKey);
                    }
                });
            }
        }


        private async Task ApplyThemeAsync(string theme, string? storageKey = null)
        {
            // The storage key is fetched from JS only when the caller did not pass one.
            storageKey ??= await JSRuntime.InvokeAsync<string>("window.getThemeStorageKey");
            await LocalStorage.SetAsync(storageKey, theme);
            // Try to apply theme immediately for fastest state hand off on initial load
            await JSRuntime.InvokeVoidAsync("window.updateTheme");
            await _venusProbe!.GetIsDarkAsync();
        }

        private async Task ApplyBrainThemeColorsAsync(string themeColors)
        {
            // Colors that do not parse are ignored.
            if (BrainThemeColors.TryParse(themeColors, out var colors))
            {
                await colors!.ApplyAsync(VenusJS);
            }
        }

        private async Task RemoveBrainThemeColorsAsync()
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("removeAppCssVars");
            // The system bars are refreshed after the CSS variables are removed, so they pick up
            // the default colors.
            await ElectronDekuBridge.SetSystemBarsAsync(windowId: _windowId);
        }

        public void Dispose()
        {
            VenusSession.IsDarkChanged -= OnIsDarkChanged;
            CircuitMessageBus.OnMessage -= HandleCircuitMessage;
            if (StartupChecksService != null)
            {
                // Covers a page disposed before the startup checks complete.
                StartupChecksService.ChecksCompleted -= OnStartupChecksCompleted;
            }
            if (_windowTabManager != null)
            {
                _windowTabManager.OnTabsChanged -= OnTabsChanged;
            }
            if (_windowTabManager is ElectronWindowTabManager etm)
            {
                etm.OnTabActivated -= OnTabActivated;
            }
            VenusJS.VenusUtilsInvokeVoidAsync("clearHintRedirectMode");
            // The object references are released after all unsubscriptions. A null reference means
            // that registration never ran.
            _deepLinkObjRef?.Dispose();
            _brainBoxObjRef?.Dispose();
            _brzFilesObjRef?.Dispose();
            _hintRedirectObjRef?.Dispose();
        }
    }
}
