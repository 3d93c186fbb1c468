using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Deku.Services;
using Deku.Services.Controls;
using Deku.Services.Platform;
using Norvanex.Services;
using Norvanex.Services.Controls;
using KezaCore;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using TheBrain.Client;
using TheBrain.Client.Cloud;
using TheBrain.Client.Core;
using TheBrain.Client.Model;
using TheBrain.Core;
using TheBrain.Drawing;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Venus.CommandManager;
using Venus.Common.View;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Controls.Overlay;
using Venus.Models;
using Venus.Models.Attributes;
using Venus.Services.Model;
using VulcanShared;
using VulcanShared.Common;
using VulcanShared.Controls;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Core;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.Controls;
using VulcanShared.Services;

namespace Norvanex.Pages
{
    /// <summary>
    /// Container component for the Electron content view that loads WelreLio Cloud server.
    /// Variant of DekuWebPage that uses ElectronMainToolbar for proper toolbar messaging.
    /// </summary>
    public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        private VulcanShared.Pages.IPageContext? _pageContext;
        // ElectronMainToolbar must be the single instance that owns button visibility state (ShowRedo/ShowUndo).
        private Norvanex.Services.ElectronMainToolbar? _mainToolbar;

        // Content view's own download/activation dialogs. These are separate from MainWindow's dialogs
        // because DoDownloadAndLinkRemoteBrainAsync runs in the content view's InteractionManager circuit
        // and cannot invoke dialogs on MainWindow's manager.
        private VulcanShared.Controls.Dialogs.DownloadRemoteBrainDialog? _downloadRemoteBrainDialog;
        private Deku.Services.Controls.Dialogs.OfflineActivationDialog? _offlineActivationDialog;
        private Venus.Controls.Dialogs.SimpleTextInputDialog? _createTypeTagDialog;
        private string? _createTypeTagDialogListId;
        private IUpdateHelper? _updateHelper;

        [CascadingParameter]
        public IMainPage? MainPage { get; set; }

        [Parameter]
        public RenderFragment? PageFragment { get; set; }

        // IDekuContainer implementation
        public Deku.Services.IDekuMainToolbar DekuMainToolbar =>
            _mainToolbar ??= new Norvanex.Services.ElectronMainToolbar(PageHistory);
        
        // IDekuContainer interface implementation
        Deku.Services.IDekuMainToolbar Deku.Services.IDekuContainer.DekuMainToolbar => DekuMainToolbar;
        /// <summary>
        /// Callers must not read this before _pageContext is assigned. The null-forgiving operator
        /// only silences the compiler.
        /// </summary>
        public VulcanShared.Pages.IPageContext PageContext => _pageContext!;
        
        // Empty toolbar fragment for cascading - container doesn't need its own toolbar
        private RenderFragment _emptyToolbarFragment => __builder => { };

        /// <summary>
        /// Called when the new visible content is about to replace the old one.
        /// Abandons any in-flight menu pass and pushes an all-disabled snapshot
        /// before the new DekuMenuListControl can render.
        /// </summary>
        private void BeginMenuTransition()
        {
            // Ensure the in-flight pass discards its snapshot
            _menuPassAbandoned = true;

            // With no command ids yet, or when this is not the focused window's active tab,
            // nothing is published. The in-flight pass is still marked abandoned above, so its
            // stale snapshot is dropped either way.
            if (_menuCommandIds == null || !IsFocusedWindowActiveTab())
            {
                return;
            }

            try
            {
                // One entry per known command id, all disabled, so the snapshot always lists the
                // same ids as the full menu.
                var emptyItems = new List<MenuItemState>(_menuCommandIds.Count);
                foreach (var id in _menuCommandIds)
                {
                    emptyItems.Add(new MenuItemState { Id = id, Enabled = false });
                }
                
                var snapshot = new MenuStateSnapshot
                {
                    Items = emptyItems,
                    HasSelection = false
                };
                
                var snapshotJson = System.Text.Json.JsonSerializer.Serialize(snapshot);
                // Recorded as the last sent state so change detection compares later snapshots
                // against this all-disabled one rather than against the pre-transition state.
                _lastSentMenuStateJson = snapshotJson;
                
                CircuitMessageBus.Publish(new CircuitMessage(
                    "menu-state-update",
                    snapshotJson,
                    0,
                    CircuitMessageSource.ContentView));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a transition never throws. The abandon
                // flag stays set even when the clear snapshot was not sent.
                logger.Error(LogMessage.Create("Error sending menu clear snapshot: " + ex.Message));
            }
        }

        /// <summary>
        /// Read from NativeHandlers on every access; nothing is cached.
        /// </summary>
        private double BaseFontSize => NativeHandlers.GetBaseFontSize();

        /// <summary>
        /// Gets the current window reference via the cascaded MainPage parameter.
        /// </summary>
        private IPlatformWindow? CurrentWindow => MainPage?.Window;

        // Track initialization state
        private bool _isInitialized;
        private bool _isReady;
        private bool _isDeepLinkSubscribed;
        // The tab id this circuit already opened for the subscribed deep link in Initialize().
        private Guid _deepLinkTabId;
        private DotNetObjectReference<NorvanexContainer>? _objRef;
        private bool _isDisposed;

        // Maintenance mode state tracking
        private bool _showMaintenanceMode;
        private string? _maintenanceMessage;
        private double _maintenanceProgressValue;
        private IProgress<double>? _maintenanceProgress;
        private bool _maintenanceCompleted;
        private bool _isWorkingOnSync;

        // Pending update state - prevents navigation away from early update page
        private bool _showPendingUpdatePage;

        // --- Native Menu State ---
        // Hardcoded toolbar menu data ("Here" location)
        private Venus.MenuData? _toolbarMenuData;
        // Cached popover reference for showing dropdowns
        private Venus.Controls.Popover? _toolbarMenuPopover;
        private Venus.Controls.Popover? _brainsListPopover;
        private Venus.Controls.Popover? _tabOverflowPopover;

        /// <summary>
        /// Starts from CircuitContext in Initialize and follows WindowIdChanged, so message
        /// filtering and deep link registration always use the current window.
        /// </summary>
        private int _windowId;
        private System.Threading.Timer? _multiDeviceCheckTimer;
        private bool _showingMultiDeviceWarning = false;

        /// <summary>
        /// Null unless the window manager is an ElectronWindowManager. Replaced when the window id
        /// changes.
        /// </summary>
        private IWindowTabManager? _windowTabManager;

        // Undo/Redo menu items for the Edit menu (populated via circuit messages)
        private List<MenuItem>? _undoMenuItems;
        private List<MenuItem>? _redoMenuItems;
        
        // Keep event subscriptions for menu state updates (single subscription on content view side)
        // Track which BrainGraph is currently subscribed so OnGraphCreated can handle re-wiring.
        private BrainGraph? _subscribedBrainGraph;
        private BrainContext? _subscribedMenuBrainContext;
        private IInteractionContext? _subscribedSelectionContext;
        private Venus.Services.NotesEditorEventBus? _subscribedEditorEventBus;
        private Venus.Services.FocusManager? _subscribedFocusManager;
        /// <summary>
        /// Holds the manager the tabs-changed handler is attached to, so a later re-point can
        /// detach it from exactly that instance.
        /// </summary>
        private IWindowTabManager? _subscribedMenuTabManager;
        
        // Track the currently active thought so we can re-evaluate menu state when
        // IsStatefulMenuTextAvailable changes asynchronously (happens after FlushItemsAsync,
        // which runs after SelectionChanged fires).
        private Guid? _menuActiveThoughtId = null;
        
        // Command status manager service (resolved from services)
        private CommandStatusHub? _commandStatusHub;

        // Native menu state values are sent to the main window in a single batched message
        // instead of one IPC message per command. This avoids flooding the circuit bus during
        // a full menu pass (which can include hundreds of dynamic list rows).
        private List<string>? _menuCommandIds;
        private List<string>? _menuDynamicListIds;

        // Command IDs that require the text editor to have focus — always disabled during navigation
        private HashSet<string>? _menuVisibilityGatedIds = null;
        private HashSet<string>? _menuCheckableIds = null;
        private HashSet<string>? _menuEditorFocusGatedIds = null;

        /// <summary>
        /// Cache of serialized snapshots for change detection.
        /// </summary>
        private string? _lastSentMenuStateJson = null;

        // A menu update pass is abandoned when a navigation transition is detected.
        // UpdateMenuStateOnNavigationAsync checks this flag and discards the snapshot
        // built during the stale pass rather than overwriting the all-disabled snapshot.
        private volatile bool _menuPassAbandoned = false;
        // Per-category pulls that were slow on the last full menu pass (diagnostic)
        private string? _lastPassSlowPulls = null;

        // Edit menu anchors to the left (below) the toolbar button so it extends into the
        // content area. All other menus anchor to the right (below) the button.
        private bool _toolbarMenuAnchorRight = true;
        // Right edge (login labels column) X screen coordinate
        private double _toolbarMenuRightEdge = 0;

        // Non-reentrant guard: skip a scheduled update while one is already in progress.
        private int _menuSnapshotPushing = 0;

        // Set when a menu update is skipped by the reentrancy guard so the in-flight
        // call can re-run a fresh pass once the busy one finishes.
        private bool _menuSnapshotRerunQueued = false;

        // Initial menu-state delay (ms) so the first snapshot lands after the iframe loads,
        // and the max wait before giving up.
        private const int InitialMenuSnapshotDelayMs = 1500;
        /// <summary>
        /// The first snapshot waits 1500 ms after start, and attempts stop once 5000 ms have
        /// passed.
        /// </summary>
        private const int MaxInitialMenuSnapshotWaitMs = 5000;

        // In-memory cache of dynamic (multi-row) menu lists on the content-view circuit.
        // Keyed by list id -> full row set, so a tabs/selection
        // change rebuilds from the cache instead of re-running every list query.
        private const int MaxDynamicListRows = 400;
        /// <summary>
        /// Null until lists are first built. MarkMenuListsDirty forces the next update to rebuild
        /// rather than reuse these rows.
        /// </summary>
        private Dictionary<string, List<DynamicMenuItem>>? _menuDynamicListsCache = null;
        private int _menuListsRetryScheduled = 0;
        // Timing/version diagnostics for the most recent menu pass (logged, not in snapshot).
        private long _lastPassListMs = 0;
        private bool _lastPassRebuiltLists = false;
        private string? _lastMenuRegistrationPayload = null;

        /// <summary>
        /// Initializes the content-view container: window id, tab manager, circuit messaging,
        /// navigation tracking, action handlers and event subscriptions.
        /// </summary>
        protected override void Initialize()
        {
            // Fallback for circuits started without the loading page: pool view flag, window id
            // and slot id are parsed from the current URL instead.
            if (!CircuitContext.IsInitialized)
            {
                logger.Warn(LogMessage.Create("CircuitContext not initialized - this circuit didn't go through LoadingPage"));
                // Initialize from URL (fallback)
                bool isPoolViewUrl = ElectronGlobalWebViewPoolManager.IsPoolViewUrl(NavigationManager.Uri);
                int windowIdFromUrl = ElectronGlobalWebViewPoolManager.GetWindowIdFromUrl(NavigationManager.Uri);
                int slotIdFromUrl = ElectronGlobalWebViewPoolManager.GetSlotIdFromUrl(NavigationManager.Uri);
                CircuitContext.Initialize(isPoolViewUrl, windowIdFromUrl, slotIdFromUrl);
            }

            // Read only after CircuitContext is known to be initialized. HandleWindowIdChanged can
            // change it later.
            _windowId = CircuitContext.WindowId;
            logger.Debug(LogMessage.Create($"NorvanexContainer (content view) initialized, WindowId={_windowId}"));

            // Any other window manager leaves _windowTabManager null. Tab-dependent actions below
            // then do nothing, and the menu subscription stays empty.
            if (WindowManager is ElectronWindowManager ewm)
            {
                _windowTabManager = ewm.GetWindowTabManager(_windowId);
            }
            // Safe to call when both managers are null. The reference check returns at once, so no
            // handler is attached.
            SubscribeToWindowTabManagerForMenu();
            
            // Subscribe to circuit messages from main window
            CircuitMessageBus.OnMessage += HandleCircuitMessage;
            
            // The hub is optional. Without it, no executor is installed and native menu commands
            // are not routed through it.
            _commandStatusHub = ServiceProviderServiceExtensions.GetService<CommandStatusHub>(InteractionManager.ServiceProvider);
            if (_commandStatusHub != null)
                _commandStatusHub.Executor = commandId =>
                {
                    // A command the command manager holds runs; one it doesn't hold did not run.
                    if (VulcanCommandManager.GetCommandById(InteractionManager, commandId) == null)
                        return false;
                    // Fire-and-forget: true means the command was found and started, not that it
                    // finished or succeeded. Exceptions are only logged.
                    ExecuteNativeMenuCommandAsync(commandId).EnableExceptionLogging("NorvanexContainer.ExecuteNativeMenuCommand");
                    return true;
                };

            // Request command IDs from main window (for native menu building)
            // Send with the current window's ID so main window can send response to the correct window's main window
            CircuitMessageBus.Publish("menu-command-ids-request", null, _windowId, CircuitMessageSource.ContentView);
            
            // Subscribe to window ID changes - update WindowTabManager if it changes
            CircuitContext.WindowIdChanged += HandleWindowIdChanged;

            // If a deep link is pending for this window, deliver it now through the
            // main window's DeepLinkCoordinator.
            var pendingDeepLink = DeepLinkCoordinator.RegisterContainerAndGetPendingDeepLink(_windowId);
            // A null or empty pending link means nothing to deliver.
            if (!string.IsNullOrEmpty(pendingDeepLink))
            {
                // Delivered through InvokeAsync rather than inline, so Initialize finishes wiring
                // handlers before the deep link is processed. Failures are only logged.
                InvokeAsync(() => HandleDeepLinkViaMessageBus(pendingDeepLink))
                    .EnableExceptionLogging("NorvanexContainer.PendingDeepLink");
            }

            // Subscribe to navigation state changes for sidebar forward/back button state.
            PageHistory.NavigationStateChanged += OnNavigationStateChanged;

            // Subscribe to navigation changes to sync URL with active tab's route
            NavigationManager.LocationChanged += HandleLocationChangedForTabSync;

            var initRoute = new Uri(NavigationManager.Uri).AbsolutePath;
            PageHistory.SetInitialLocation(initRoute);

            // Set up deep link handling AFTER PageHistory is initialized
            RegisterForTabDeepLinks();

            // Register container with locator.
            // This must happen before any navigation methods are called.
            DekuContainerLocator.SetCurrent(this);

            // Set up action handlers
            NativeHandlers.BaseFontSizeAction = BaseFontSizeChangedHandler;
            CoreAppActions.OnNavigateToBrain = HandleNavigateToBrainAsync;
            // When there is no active tab, or its brain id is Guid.Empty or equals brainId, the
            // current tab navigates in place. Only a tab already showing a different brain makes
            // the thought open elsewhere.
            CoreAppActions.OnActivateThought = async (brainId, thoughtId) =>
            {
                // Another brain's tab keeps its brain: the thought opens in a tab of its own.
                if (_windowTabManager?.GetActiveTab() is { } shown && shown.BrainId != brainId && shown.BrainId != Guid.Empty)
                    await HandleNavigateToBrainAsync(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(brainId, thoughtId) });
                else
                    NavigationManager.NavigateTo(Utils.GetBrainRoute(brainId, thoughtId));
            };
            CoreAppActions.OnOpenBrainLink = url =>
            {
                // Opens (or activates) the tab for the link through the deep link coordinator.
                return DeepLinkCoordinator.HandleDeepLinkAsync(url);
            };
            CoreAppActions.OnExecuteBrainBoxCommand = HandleBrainBoxClickAsync;
            CoreAppActions.OnExecuteQuickThoughtsCommand = HandleQuickThoughtsClickAsync;
            CoreAppActions.OnCloseTab = async tabId =>
            {
                // Without a tab manager, closing a tab does nothing and no menu transition starts.
                if (_windowTabManager != null)
                {
                    // If closing the currently-displayed tab, push an all-disabled menu snapshot
                    // synchronously before triggering removal. This ensures stale
                    // state is never seen while the tab is being removed.
                    if (tabId == TabState.TabId)
                    {
                        BeginMenuTransition();
                    }
                    await _windowTabManager.RemoveTabAsync(tabId, notifyCloudServer: true);
                }
            };
            // Wire up BrainBox forwarding - MainWindow handles the actual check + publish
            DekuStateManager.IsBrainBoxDialogShowingFunc = () => !_isDisposed && (InteractionManager.ActiveBrainDialogs?.IsBrainBoxDialogShowing ?? false);

            // Subscribe to window tabs restored to ensure current tab is activated
            // after persisted window tabs are recreated
            PersistentApplicationState.WindowTabsRestored += WindowTabsRestoredHandler;

            // Subscribe to account change events - refreshes UI when user profile is updated
            // (e.g., display name/initials changes), or when account is unregistered
            EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);

            // Subscribe to presentation mode changes - re-renders when popup blocking mode changes
            ClientInfo.PresentationModeChanged += OnPresentationModeChanged;

            EnsureDeepLinkSubscription();

            // Wire up update helper for manual update trigger
            // Resolve optionally - not all platforms support helper-assisted updates (e.g., Android)
            try
            {
                // The resolver may throw or return null. Both leave _updateHelper without a
                // handler.
                _updateHelper = DependencyResolver.Resolve<IUpdateHelper>();
                if (_updateHelper != null)
                {
                    _updateHelper.OnUpdateTriggered += UpdateTriggeredHandler;
                }
            }
            catch
            {
                // IUpdateHelper is not registered on this platform - skip
                logger.Warn(LogMessage.Create("IUpdateHelper not registered - skipping update helper initialization."));
            }

            // Start ASDV polling once the user is known (only logged-in users with a UserId).
            if (ClientInfo.UserId != Guid.Empty)
            {
                AsdvHelper.StartAsync().EnableExceptionLogging("NorvanexContainer.StartAsdv");
            }

            // Mark as initialized
            _isInitialized = true;
        }

        /// <summary>
        /// Handles window ID changes (e.g., when a pool view is activated and its window ID changes).
        /// Updates WindowTabManager to use the new window ID and re-registers with the coordinator.
        /// </summary>
        private void HandleWindowIdChanged(object? sender, int newWindowId)
        {
            var oldWindowId = _windowId;
            logger.Info(LogMessage.Create($"NorvanexContainer window ID changed from {oldWindowId} to {newWindowId}"));
            
            // Update our window ID to the new value
            _windowId = newWindowId;
            
            // Re-register with the coordinator using the new window ID
            // First unregister from old window ID, then register with new window ID
            // This prevents the container from receiving duplicate deep link messages.
            DeepLinkCoordinator.UnregisterContainer(oldWindowId);
            var pendingDeepLink = DeepLinkCoordinator.RegisterContainerAndGetPendingDeepLink(newWindowId);

            if (WindowManager is ElectronWindowManager newEwm)
            {
                _windowTabManager = newEwm.GetWindowTabManager(newWindowId);
            }
            SubscribeToWindowTabManagerForMenu();

            // If a deep link is pending for the new window, deliver it now.
            if (!string.IsNullOrEmpty(pendingDeepLink))
            {
                // Queued only after _windowTabManager and the menu subscription point at the new
                // window, so the deep link is handled against the new window's tabs.
                InvokeAsync(() => HandleDeepLinkViaMessageBus(pendingDeepLink))
                    .EnableExceptionLogging("NorvanexContainer.PendingDeepLink");
            }
        }

        /// <summary>
        /// Re-points menu tabs-changed subscription when WindowTabManager instance changes (window id / pool).
        /// </summary>
        private void SubscribeToWindowTabManagerForMenu()
        {
            // Calling this again with the same manager is a no-op, so OnTabsChangedForMenu is
            // never attached twice.
            if (ReferenceEquals(_subscribedMenuTabManager, _windowTabManager))
            {
                return;
            }

            // The old manager is unhooked before re-pointing. Otherwise its tab changes would keep
            // refreshing this window's menu after a window id change.
            if (_subscribedMenuTabManager != null)
            {
                _subscribedMenuTabManager.OnTabsChanged -= OnTabsChangedForMenu;
            }

            _subscribedMenuTabManager = _windowTabManager;

            if (_subscribedMenuTabManager != null)
            {
                _subscribedMenuTabManager.OnTabsChanged += OnTabsChangedForMenu;
            }
        }

        /// <summary>Refreshes native menu when tabs are added, removed, or reordered (e.g. after reopening from a cached window).</summary>
        private void OnTabsChangedForMenu(object? sender, EventArgs e)
        {
            // Tab count and order drive the Tabs menu and the dynamic window/tab lists, so the
            // menu lists are dirty. Force a rebuild on the next update.
            MarkMenuListsDirty();
            // Marshalled through InvokeAsync because the tab manager raises this event outside the
            // component's render context. Failures are only logged.
            InvokeAsync(SendMenuStateSnapshotAsync)
                .EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshotOnTabsChanged");
        }

        /// <summary>
        /// Handles circuit messages from MainWindow and E2E messages.
        /// Target matching ensures only the correct content view instance processes each message.
        /// </summary>
        private void HandleCircuitMessage(object? sender, CircuitMessage message)
        {
            // ONLY process messages for THIS window - do not process other windows' messages
            if (message.WindowId != 0 && message.WindowId != _windowId)
            {
                return;
            }
            
            // The window page, its toolbar, the host, the menu and the app's services publish what this container handles.
            if (message.Source is CircuitMessageSource.MainWindow or CircuitMessageSource.WindowPage or CircuitMessageSource.Host
                or CircuitMessageSource.ServerApp or CircuitMessageSource.Server or CircuitMessageSource.External or CircuitMessageSource.E2E)
            {
                // Defense-in-depth: only process messages whose target matches this circuit's
                // single active tab.
                if (message.TargetTabId.HasValue)
                {
                    // A message aimed at a tab is handled only by the circuit showing that tab,
                    // even when it is not the active one. An untargeted message is handled only by
                    // the active tab, so each message is acted on once per window.
                    if (TabState.TabId != message.TargetTabId.Value) return;
                }
                else if (!TabState.IsActiveTab)
                {
                    return;
                }
                
                // Logging needs the concrete bus type so the suppressed-type list can be read. Any
                // other bus implementation never logs here.
                if (CircuitMessageBus is VulcanShared.Services.CircuitMessageBus bus && !bus.SuppressedLogMessageTypes.Contains(message.MessageType))
                {
                    logger.Info(LogMessage.Create($"Content view handling message from {message.Source}: type={message.MessageType}, windowId={message.WindowId}"));
                }
                
                if (message.Source == CircuitMessageSource.E2E)
                {
                    // App Control acts in the focused brain window; a tab is closed by whichever window holds it.
                    if (message.MessageType == "e2e:close-tab")
                        HandleE2EMessage(message);
                    else
                        InvokeAsync(async () =>
                        {
                            // Every E2E message except close-tab is acted on only when this window
                            // has focus. The window id comes from the Electron tab manager when
                            // there is one, falling back to the circuit's window id, so the check
                            // still works after a pool view changes windows.
                            if ((await ElectronWindowManager.GetFocusedWindowAsync())?.Id == ((_windowTabManager as ElectronWindowTabManager)?.WindowId ?? _windowId))
                                HandleE2EMessage(message);
                        }).EnableExceptionLogging("NorvanexContainer.HandleE2EMessage");
                    // E2E messages stop here and never reach HandleMainWindowMessage, whether or
                    // not the focus check passed.
                    return;
                }

                HandleMainWindowMessage(message);
            }
            // Content view doesn't handle messages from other content view circuits
        }
    }
}
