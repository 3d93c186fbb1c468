using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Norvanex.Pages;
using Deku.Services;
using Deku.Services.Platform;
using Deku.Services.Logging;
using Deku.Services.Data.Search;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Client;
using TheBrain.Client.Sync;
using TheBrain.Core;
using TheBrain.Search;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Pages;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Norvanex.Services
{
    /// <summary>
    /// Each construction overwrites _instanceRef, so static members always act on the most recently
    /// built instance.
    /// </summary>
    public class ElectronWindowManager : IWindowManager
    {
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronWindowManager");

        /// <summary>
        /// Instance copy of the persistent state, used by the instance event wiring, tab-to-window
        /// lookup, PersistApplicationState and the quit path. Static code reads _persistentStateRef
        /// instead, which is set in CompleteFirstWindowSetup.
        /// </summary>
        private readonly IPersistentApplicationState _persistentState;
        /// <summary>
        /// The sync orchestrator, reminder service, index checker, searcher and file system
        /// processor are paused by PauseBackgroundServicesAsync and resumed by
        /// ResumeBackgroundServices. The checks on the optional ones let each be null.
        /// </summary>
        private readonly IClientSyncOrchestrator _syncOrchestrator;
        private readonly ReminderBackgroundService _reminderBackgroundService;
        private readonly IndexIntegrityChecker _indexIntegrityChecker;
        private readonly ISearcher _searcher;
        /// <summary>
        /// Maintenance mode reads the brain data manager's context count and flushes the short-use
        /// cache until no brain context is left open.
        /// </summary>
        private readonly BrainDataManager _brainDataManager;
        private readonly ShortUseBrainContextCache _shortUseBrainContextCache;
        private readonly IFileSystemEventProcessor _fileSystemEventProcessor;
        /// <summary>
        /// The reminder service is paused by disposing it. This flag records that, so
        /// ResumeBackgroundServices only calls Start when maintenance did the pausing.
        /// </summary>
        private bool _reminderServicePaused;
        /// <summary>
        /// The pause lasts until this handle is disposed. It is null whenever file system events
        /// are not paused for maintenance.
        /// </summary>
        private IDisposable _fileSystemEventProcessorPauseHandle;
        /// <summary>
        /// The progress sink handed to every container and to the maintenance task. It is null
        /// outside maintenance mode.
        /// </summary>
        private Progress<double> _maintenanceProgress;

        /// <summary>
        /// Id of the main window that last had focus. It is updated by HandleWindowFocused and
        /// GetFocusedWindowAsync, and seeded with the first window's id. It stays 0 until one of
        /// these sets it.
        /// </summary>
        private static int _lastFocusedWindowId;
        /// <summary>
        /// Tab of the lightweight dialog window that has focus. It is null while a main window has
        /// focus, and takes precedence in GetFocusedWindowActiveTabId and IsMenuTab.
        /// </summary>
        private static Guid? _focusedDialogTabId;
        /// <summary>
        /// Time of the last main-window focus that was handled. Focus events repeated for the same
        /// window within 300 ms of it are dropped.
        /// </summary>
        private static DateTime _lastFocusEventTime;
        /// <summary>
        /// Static handle to the persistent state, used by every static path. HasStarted and the
        /// dock handler treat null as "setup not finished yet".
        /// </summary>
        private static IPersistentApplicationState _persistentStateRef;
        /// <summary>
        /// Its ChecksCompleted event gates the restore of the secondary windows at startup.
        /// </summary>
        private static StartupChecksService _startupChecksServiceRef;

        /// <summary>
        /// Used by ExitWithoutMainWindowAsync to close all windows
        /// when the user closes the last window without exiting the app.
        /// </summary>
        private static ElectronWindowManager _instanceRef;

        /// <summary>
        /// Service references filled in by the static setters below. Every read is guarded by a
        /// null check, so until a reference is set, the step that uses it is skipped.
        /// </summary>
        private static ElectronGlobalWebViewPoolManager _globalPoolManagerRef;
        private static ElectronWindowStateService _windowStateServiceRef;
        private static ElectronWindowControlActionService _windowControlActionServiceRef;
        private static ElectronWindowEventService _windowEventServiceRef;
        private static CircuitMessageBus _circuitMessageBusRef;
        private static BrainPageLocator _brainPageLocatorRef;
        private static PageContainerLocator _pageContainerLocatorRef;
        private static BrainsListPageLocator _brainsListPageLocatorRef;
        private static ElectronDekuContainerLocator _dekuContainerLocatorRef;

        /// <summary>
        /// Window resize debounce tracking
        /// </summary>
        private static readonly ConcurrentDictionary<int, DateTime> _lastResizeTime = new();
        /// <summary>
        /// Last move time per window id, read by the debounce loop in HandleWindowMoved.
        /// </summary>
        private static readonly ConcurrentDictionary<int, DateTime> _lastMoveTime = new();
        /// <summary>
        /// Per-window flags marking that a debounce task is already running. TryAdd on these lets
        /// only the first event of a burst start a task.
        /// </summary>
        private static readonly ConcurrentDictionary<int, bool> _resizeTaskRunning = new();
        private static readonly ConcurrentDictionary<int, bool> _moveTaskRunning = new();
        /// <summary>
        /// A burst ends once 150 ms pass with no new event, and then state is persisted once.
        /// </summary>
        private const int RESIZE_DEBOUNCE_MS = 150;
        private const int MOVE_DEBOUNCE_MS = 150;

        /// <summary>
        /// Awaited inside WillQuit so that asynchronous writes can finish before the process ends.
        /// </summary>
        private static Func<Task> _onAppExitAsync;
        /// <summary>
        /// The first main window, kept for the hidden launch and for the start without a brain
        /// window.
        /// </summary>
        private static BrowserWindow _firstWindow;
        /// <summary>
        /// Holds 0 or 1. Interlocked.Exchange on it lets exactly one of the timeout path and
        /// FinishStartingWithoutBrainWindowAsync decide whether the first window shows.
        /// </summary>
        private static int _startWithoutBrainWindowFinished;
        /// <summary>
        /// Becomes true the first time a tab manager is created and is never reset. It is volatile
        /// because it is read from other threads.
        /// </summary>
        private static volatile bool _hasHadBrainWindow;
        /// <summary>
        /// The reopen that is running, shared so that concurrent ShowMainWindowAsync calls all
        /// await the same work. Access goes through _reopenLock.
        /// </summary>
        private static Task _reopenTask;
        private static readonly object _reopenLock = new();
        /// <summary>
        /// Holds 0 or 1, so that a second dock click does nothing while the first is still being
        /// handled.
        /// </summary>
        private static int _macDockActivateInFlight;

        /// <summary>
        /// Each offscreen window moved to the primary display shifts this many pixels right and
        /// down from the last one. The count is reset before each restore pass.
        /// </summary>
        private const int CascadeOffsetPixels = 30;
        private static int _cascadeOffsetCount;

        /// <summary>
        /// Set once by Interlocked.Exchange, so that repeated exit requests run the shutdown only
        /// once.
        /// </summary>
        private int _closeAllWindowsAndExitStarted;

        /// <summary>
        /// Lives for the whole session and hides rather than closes. The semaphore serializes its
        /// creation, showing and destroying.
        /// </summary>
        private static BrowserWindow _quickCaptureWindow;
        private static readonly SemaphoreSlim _quickCaptureLock = new(1, 1);

        /// <summary>
        /// Completed when the first main window is created, before any
        /// post-startup work.
        /// </summary>
        private static readonly TaskCompletionSource<BrowserWindow> _firstWindowTcs = new();

        /// <summary>
        /// How long the standalone content windows get to come back before
        /// ending the focus-less startup on welrelio window.
        /// </summary>
        private static readonly TimeSpan StandaloneWindowsShowTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The longest a focus-less start waits for the standalone content
        /// windows to come back. Restoration can stall past
        /// <see cref="StandaloneWindowsShowTimeout"/>, which would otherwise
        /// strand the app with no window and no way into the tray.
        /// </summary>
        private static readonly TimeSpan StartWithoutBrainWindowTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Set only after background services have paused, and cleared in ExitMaintenanceModeAsync.
        /// A second entry returns false while it is set.
        /// </summary>
        public bool IsInMaintenanceMode { get; private set; }

        /// <summary>
        /// Scheme and authority that window URLs are built on. When it is empty, the creation
        /// methods derive it from the URL of the first valid window.
        /// </summary>
        public static string BaseUrl { get; set; }

        /// <summary>
        /// The main windows: the registered ones when there are any, otherwise every
        /// window that is not lightweight, closed, or the quick capture window.
        /// </summary>
        public static IEnumerable<BrowserWindow> ValidBrowserWindows
        {
            // Recomputed on each read, so callers that enumerate more than once should take a list
            // first.
            get
            {
                // Once any window id is registered, the registered set alone decides which windows
                // count, whatever the other maps hold.
                var registeredIds = (_persistentStateRef as ElectronPersistentApplicationState)?.GetRegisteredWindowIds();
                if (registeredIds != null && registeredIds.Count > 0)
                    return Electron.WindowManager.BrowserWindows.Where(w => registeredIds.Contains(w.Id));

                // When there is no quick capture window, the id compared against is 0.
                var quickCaptureWindowId = _quickCaptureWindow?.Id ?? 0;
                return Electron.WindowManager.BrowserWindows.Where(w =>
                    !_lightweightWindows.ContainsKey(w.Id) && !_closedWindows.ContainsKey(w.Id) && w.Id != quickCaptureWindowId);
            }
        }

        /// <summary>
        /// The window a dialog should open over: the focused lightweight window,
        /// otherwise the focused main window.
        /// </summary>
        public static async Task<BrowserWindow> GetDialogParentWindowAsync()
        {
            // The focused-id lookup returns -1 for no lightweight window. TryGetValue also covers
            // a window that was forgotten between the two calls.
            var lightweightWindowId = await GetFocusedLightweightWindowIdAsync();
            if (lightweightWindowId > 0 && _lightweightWindows.TryGetValue(lightweightWindowId, out var lightweightWindow))
                return lightweightWindow;

            // With the fallback, a dialog gets a parent whenever any main window exists.
            return await GetFocusedWindowAsync(true);
        }

        public static async Task<BrowserWindow> GetFocusedWindowAsync(bool fallbackToFirst = true)
        {
            // A snapshot, so that closes during the awaits below do not change what is searched.
            var validWindows = ValidBrowserWindows.ToList();
            if (validWindows.Count == 0)
                return null;

            // The cached id wins without asking Electron, even if that window has since lost
            // focus. It is only used while that window is still valid.
            if (_lastFocusedWindowId > 0)
            {
                var lastFocused = validWindows.FirstOrDefault(w => w.Id == _lastFocusedWindowId);
                if (lastFocused != null)
                    return lastFocused;
            }

            // Otherwise each window is asked in turn, and the first focused one becomes the cached
            // id. A window whose focus query throws is skipped.
            foreach (var window in validWindows)
            {
                try
                {
                    if (await window.IsFocusedAsync())
                    {
                        _lastFocusedWindowId = window.Id;
                        return window;
                    }
                }
                catch
                {
                }
            }

            // With no focused window, the first valid window is returned, or null when the
            // fallback is off.
            return fallbackToFirst ? validWindows.FirstOrDefault() : null;
        }

        /// <summary>
        /// Set by CloseAllWindowsAndExitAsync. It counts toward IsQuitPath and skips the per-window
        /// persistence in HandleWindowClosedAsync.
        /// </summary>
        public bool IsClosingAllWindows { get; set; }

        public static int LastFocusedWindowId => _lastFocusedWindowId;

        /// <summary>
        /// The tab of the focused dialog window, otherwise the active tab of the
        /// last focused main window, or null when there is none.
        /// </summary>
        public static Guid? GetFocusedWindowActiveTabId()
        {
            // A focused dialog outranks the main window, so menu commands reach the dialog's tab.
            if (_focusedDialogTabId is { } dialogTabId)
                return dialogTabId;

            // Guid.Empty from the tab manager is treated as no active tab.
            var activeTabId = _instanceRef?.GetWindowTabManager(_lastFocusedWindowId)?.ActiveTabId;
            if (activeTabId is { } tabId && tabId != Guid.Empty)
                return tabId;

            return null;
        }

        public static Guid? FocusedDialogTabId => _focusedDialogTabId;

        /// <summary>
        /// Whether a tab should act on menu commands. For example, with no dialog focused, window 3
        /// last focused and a tab active in window 3, the result is true. The active tab of window
        /// 4 gives false.
        /// </summary>
        public static bool IsMenuTab(Guid tabId, bool isActiveTab, int windowId)
        {
            if (_focusedDialogTabId is { } dialogTabId)
                return tabId == dialogTabId;

            return isActiveTab && _lastFocusedWindowId == windowId;
        }

        public ElectronWindowTabManager GetOrCreateWindowTabManager(int windowId, IServiceProvider serviceProvider)
        {
            // Lock-free fast path. The lock and the second lookup below stop two racing callers
            // from building two managers for one window.
            if (_windowTabManagers.TryGetValue(windowId, out var existing))
                return existing;

            lock (_tabManagerLock)
            {
                if (_windowTabManagers.TryGetValue(windowId, out existing))
                    return existing;

                // The dependencies are resolved from the given provider, not from this instance's
                // constructor arguments.
                var tabManager = new ElectronWindowTabManager(
                    serviceProvider.GetRequiredService<BrainProvider>(),
                    serviceProvider.GetRequiredService<VulcanClientInfo>(),
                    serviceProvider.GetRequiredService<BrainIconManager>(),
                    serviceProvider.GetRequiredService<ILocalizer>(),
                    serviceProvider.GetRequiredService<EventBus>(),
                    serviceProvider.GetRequiredService<DekuStateManager>(),
                    serviceProvider.GetRequiredService<IPersistentApplicationState>(),
                    serviceProvider.GetRequiredService<ElectronBrowserViewManager>(),
                    serviceProvider.GetRequiredService<BrainTabEventBus>(),
                    serviceProvider.GetRequiredService<BrainPageLocator>(),
                    serviceProvider.GetRequiredService<ICircuitMessageBus>(),
                    serviceProvider.GetRequiredService<ClosedTabHistory>());

                _windowTabManagers[windowId] = tabManager;
                // Records that a brain window has existed, and clears the persisted
                // standalone-windows-without-brain-window flag.
                _hasHadBrainWindow = true;
                (_persistentStateRef as ElectronPersistentApplicationState)?.SetStandaloneContentWindowsWithoutBrainWindow(false);
                logger.Info(LogMessage.Create($"Created window tab manager for window {windowId}"));
                return tabManager;
            }
        }

        public ElectronWindowTabManager GetWindowTabManager(int windowId)
        {
            // Returns null for a window that has no manager.
            _windowTabManagers.TryGetValue(windowId, out var tabManager);
            return tabManager;
        }

        public void RemoveWindowTabManager(int windowId)
        {
            // Logs only when an entry was actually removed, so repeated calls on a closed window
            // stay quiet.
            if (_windowTabManagers.TryRemove(windowId, out _))
                logger.Info(LogMessage.Create($"Removed window tab manager for window {windowId}"));
        }

        public IReadOnlyDictionary<int, ElectronWindowTabManager> GetAllWindowTabManagers()
        {
            // A copy, so callers can enumerate it while windows are added or removed.
            return _windowTabManagers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }

        /// <summary>
        /// Managers keyed by window id. The lock below is only taken to create one.
        /// </summary>
        private readonly ConcurrentDictionary<int, ElectronWindowTabManager> _windowTabManagers = new();
        private readonly object _tabManagerLock = new();

        public ElectronWindowManager(
            IPersistentApplicationState persistentState,
            IClientSyncOrchestrator syncOrchestrator,
            ReminderBackgroundService reminderBackgroundService,
            IndexIntegrityChecker indexIntegrityChecker,
            ISearcher searcher,
            BrainDataManager brainDataManager,
            ShortUseBrainContextCache shortUseBrainContextCache,
            IFileSystemEventProcessor fileSystemEventProcessor)
        {
            _persistentState = persistentState;
            _syncOrchestrator = syncOrchestrator;
            _reminderBackgroundService = reminderBackgroundService;
            _indexIntegrityChecker = indexIntegrityChecker;
            _searcher = searcher;
            _brainDataManager = brainDataManager;
            _shortUseBrainContextCache = shortUseBrainContextCache;
            _fileSystemEventProcessor = fileSystemEventProcessor;
            // Static code reaches instance members through this: close handling, focus lookups,
            // quitting when no windows remain, and ExitWithoutMainWindowAsync.
            _instanceRef = this;
        }

        /// <summary>
        /// The static setters below are called by the hosting code. Until each runs, the static
        /// Electron callbacks skip the step that needs it.
        /// </summary>
        public static void SetGlobalPoolManager(ElectronGlobalWebViewPoolManager poolManager)
        {
            _globalPoolManagerRef = poolManager;
        }

        public static void SetWindowStateService(ElectronWindowStateService windowStateService)
        {
            _windowStateServiceRef = windowStateService;
        }

        public static void SetWindowControlActionService(ElectronWindowControlActionService windowControlActionService)
        {
            _windowControlActionServiceRef = windowControlActionService;
        }

        public static void SetCircuitMessageBus(CircuitMessageBus circuitMessageBus)
        {
            _circuitMessageBusRef = circuitMessageBus;
        }

        public static void SetBrainPageLocator(BrainPageLocator brainPageLocator)
        {
            _brainPageLocatorRef = brainPageLocator;
        }

        public static void SetDekuContainerLocator(ElectronDekuContainerLocator dekuContainerLocator)
        {
            _dekuContainerLocatorRef = dekuContainerLocator;
        }

        public static void SetPageLocators(PageContainerLocator pageContainerLocator, BrainsListPageLocator brainsListPageLocator)
        {
            _pageContainerLocatorRef = pageContainerLocator;
            _brainsListPageLocatorRef = brainsListPageLocator;
        }

        /// <summary>
        /// Whether the app keeps running in the tray once the last window closes.
        /// </summary>
        public static bool KeepAliveInTray { get; set; }

        /// <summary>
        /// Invoked when the last main window closes while the app keeps running in the tray.
        /// </summary>
        public static Action OnResidentLastMainWindowClosed { get; set; }

        public static void InitializeAppEvents()
        {
            // The app name is set before any event handler is attached.
            Electron.App.Name = DevelopmentIsolation.AppName;

            // With KeepAliveInTray set, the process keeps running after the last window closes.
            // Otherwise it quits, and any error from Electron while quitting is ignored.
            Electron.App.WindowAllClosed += () =>
            {
                if (KeepAliveInTray)
                    return;

                try { Electron.App.Quit(); } catch { }
            };

            // On macOS, a dock click with no visible window is handled by HandleMacDockActivate.
            if (OperatingSystem.IsMacOS())
                Electron.App.On("activate", HandleMacDockActivate);

            // The shutdown flags are set first, so code checking them stops calling into Electron.
            // Then the event service is released and the exit callback is awaited. Any exception
            // is swallowed.
            Electron.App.WillQuit += async _ =>
            {
                try
                {
                    ElectronShutdownGuard.SetAppQuitting();
                    ElectronShutdownGuard.SetElectronUnavailable();
                    _windowEventServiceRef?.Dispose();
                    _windowEventServiceRef = null;
                    if (_onAppExitAsync != null)
                        await _onAppExitAsync();
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Creates the first main window at its stored bounds, or centered on the
        /// primary display when there are none.
        /// </summary>
        public static async Task<BrowserWindow> CreateFirstWindowAsync(PersistentWindowState storedState)
        {
            // A fresh restore pass, so offscreen windows again start cascading from the center.
            ResetCascadeOffset();

            int windowX;
            int windowY;
            int windowWidth;
            int windowHeight;
            bool isMaximized;

            // Stored bounds with zero or negative size count as no stored state, and the window
            // gets the default size.
            if (storedState != null && storedState.Width > 0 && storedState.Height > 0)
            {
                isMaximized = storedState.IsMaximized;
                (windowX, windowY, windowWidth, windowHeight) = await ValidateWindowBoundsAsync(
                    storedState.X, storedState.Y, storedState.Width, storedState.Height);
            }
            else
            {
                // For a 1920×1040 work area, the window is 1536×832 at (192, 104). On a 2560-wide
                // area, 0.8 gives 2048, which the cap lowers to 1600. Positions are measured from
                // 0 rather than from the work area's origin.
                var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
                var workWidth = primaryDisplay.WorkAreaSize.Width;
                var workHeight = primaryDisplay.WorkAreaSize.Height;
                windowWidth = Math.Min((int)(workWidth * 0.8), 1600);
                windowHeight = Math.Min((int)(workHeight * 0.8), 1600);
                windowX = (workWidth - windowWidth) / 2;
                windowY = (workHeight - windowHeight) / 2;
                isMaximized = false;
            }

            var windowOptions = CreateStandardWindowOptions(windowX, windowY, windowWidth, windowHeight);
            // The standard options set Show = false, so the window stays hidden until shown below.
            var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");

            // On Windows, the stored bounds are applied again after creation, and only for a
            // stored window that is not maximized.
            if (!isMaximized && storedState != null && OperatingSystem.IsWindows())
                window.SetBounds(new Rectangle { X = windowX, Y = windowY, Width = windowWidth, Height = windowHeight });

            if (isMaximized)
                window.Maximize();

            // The stored always-on-top state applies to the native window here.
            // CompleteFirstWindowSetupAsync tells the window state service.
            if (storedState?.IsAlwaysOnTop == true)
                window.SetAlwaysOnTop(true);

            // TrySetResult completes the task once, and a later call leaves it unchanged. Setup
            // code that is already waiting on it resumes here.
            _firstWindow = window;
            _firstWindowTcs.TrySetResult(window);

            // In a start without a brain window, the window stays hidden and only the timeout path
            // may show it. Otherwise it shows at once.
            if (StartsWithoutBrainWindow)
                ShowFirstWindowIfStartStalls(window);
            else
                window.Show();

            return window;
        }

        /// <summary>
        /// Whether the app starts without showing welrelio window, waiting for the
        /// standalone content windows to come back instead.
        /// </summary>
        public static bool StartsWithoutBrainWindow { get; set; }

        /// <summary>
        /// Shows welrelio window if restoration stalled past
        /// <see cref="StartWithoutBrainWindowTimeout"/>. The flag keeps the
        /// restored standalone content windows from being closed once shown.
        /// </summary>
        private static void ShowFirstWindowIfStartStalls(BrowserWindow window)
        {
            // The task runs in the background, so window creation returns without waiting the 30
            // seconds.
            Task.Run(async () =>
            {
                await Task.Delay(StartWithoutBrainWindowTimeout);

                // Nothing shows on a hidden launch. Exchange also claims the decision, so a later
                // FinishStartingWithoutBrainWindowAsync returns without acting.
                if (IsHiddenLaunch || Interlocked.Exchange(ref _startWithoutBrainWindowFinished, 1) == 1)
                    return;

                logger.Info(LogMessage.Create("The standalone content windows did not come back in time, so welrelio window shows"));
                window.Show();
            }).EnableExceptionLogging("ElectronWindowManager.ShowFirstWindowIfStartStalls");
        }

        /// <summary>
        /// Stops waiting for the standalone content windows and ends the
        /// focus-less start: the first window closes once the restored
        /// windows are back, and shows if there are none.
        /// </summary>
        public static async Task FinishStartingWithoutBrainWindowAsync()
        {
            // A local copy, so the whole method works with one window reference.
            var window = _firstWindow;
            if (!StartsWithoutBrainWindow || IsHiddenLaunch || window == null)
                return;

            var deadline = DateTime.UtcNow + StandaloneWindowsShowTimeout;
            // Polls every 200 ms for up to 10 seconds, about 50 checks. It stops early as soon as
            // a standalone window is listed, or when no session is left to restore.
            while (DateTime.UtcNow < deadline && StandaloneContentWindows.ListWindows().Count == 0 && StandaloneContentWindows.OpenSessions.Count > 0)
                await Task.Delay(200);

            // If the timeout path already ran, its decision stands.
            if (Interlocked.Exchange(ref _startWithoutBrainWindowFinished, 1) == 1)
                return;

            // The hidden first window closes only when standalone windows exist. A window that is
            // already visible stays.
            var haveStandaloneWindows = StandaloneContentWindows.ListWindows().Count > 0;
            if (haveStandaloneWindows && !await window.IsVisibleAsync())
            {
                logger.Info(LogMessage.Create("The standalone content windows came back, so the hidden brain window closes"));
                window.Close();
            }
            else
            {
                // With no standalone windows back, the first window shows, so the app is never
                // left without a window.
                window.Show();
            }
        }

        /// <summary>
        /// Completes first window setup after persistent state is ready.
        /// Marks the first window for restore and spawns task to create additional windows.
        /// </summary>
        /// <param name="persistentState">The persistent state service</param>
        /// <param name="preloadedWindowStates">Window states loaded at startup for task creation</param>
        /// <param name="onAppExitAsync">Callback invoked when the app is quitting - use for flushing async writes</param>
        public static void CompleteFirstWindowSetup(
            IPersistentApplicationState persistentState,
            StartupChecksService startupChecksService,
            List<PersistentWindowState> preloadedWindowStates,
            Func<Task> onAppExitAsync,
            Func<Task> onPostStartupAsync)
        {
            // These static references are stored before the setup starts, because the closing and
            // exit paths read them.
            _persistentStateRef = persistentState;
            _startupChecksServiceRef = startupChecksService;
            _onAppExitAsync = onAppExitAsync;
            // Fire-and-forget. The returned task is not awaited, and its failures are logged.
            CompleteFirstWindowSetupAsync(persistentState, preloadedWindowStates, onPostStartupAsync)
                .EnableExceptionLogging("ElectronWindowManager.CompleteFirstWindowSetupAsync");
        }

        private static async Task CompleteFirstWindowSetupAsync(
            IPersistentApplicationState persistentState,
            List<PersistentWindowState> preloadedWindowStates,
            Func<Task> onPostStartupAsync)
        {
            // The first window may not have been created yet, so this step
            // waits on the task signaled when it is.
            var firstWindow = await _firstWindowTcs.Task;

            if (persistentState is ElectronPersistentApplicationState electronState)
            {
                // The first window takes stored state index 0. The secondary restore begins at
                // index 1.
                electronState.SetupFirstWindowForRestore(firstWindow.Id);
                logger.Info(LogMessage.Create($"First window {firstWindow.Id} is marked for tab restore"));
            }

            // The first window's events read state through the static reference that was just
            // stored.
            WireUpWindowEventsCore(firstWindow, () => _persistentStateRef as ElectronPersistentApplicationState);
            // Seeded so that focus lookups find the first window before any native focus event
            // arrives.
            _lastFocusedWindowId = firstWindow.Id;

            // Set initial always-on-top state from preloaded state
            if (preloadedWindowStates.Count > 0 && preloadedWindowStates[0].IsAlwaysOnTop)
                _windowStateServiceRef?.SetAlwaysOnTop(firstWindow.Id, true);

            // Spawn background task to create additional windows after startup checks
            Task.Run(async () =>
            {
                try
                {
                    // The list is the one loaded at startup. Its count includes the first window's
                    // state.
                    logger.Info(LogMessage.Create($"Post-startup: preloadedWindowStates.Count = {preloadedWindowStates.Count}"));

                    // Run post-startup initialization (searches, notification clicks, preload sub-brains, backup monitor)
                    await onPostStartupAsync();
                    logger.Info(LogMessage.Create("Post-startup: the post-startup callback finished"));

                    // Wait for startup checks to complete before restoring windows.
                    // This prevents the update/compatibility dialog from competing
                    // with tab initialization and failing when the tab isn't registered yet.
                    if (_startupChecksServiceRef is {} checksService)
                    {
                        // A one-shot handler that unsubscribes itself on the first
                        // ChecksCompleted.
                        var tcs = new TaskCompletionSource<bool>();
                        void onChecksCompleted(object s, EventArgs e)
                        {
                            checksService.ChecksCompleted -= onChecksCompleted;
                            tcs.TrySetResult(true);
                        }
                        // If ChecksCompleted was raised before this subscription, nothing
                        // completes the task, and the 60-second timeout ends the wait.
                        checksService.ChecksCompleted += onChecksCompleted;

                        // Wait up to 60 seconds for startup checks
                        var timeout = Task.Delay(TimeSpan.FromSeconds(60));
                        var completed = await Task.WhenAny(tcs.Task, timeout);
                        if (completed == timeout)
                        {
                            logger.Warn(LogMessage.Create("Timeout waiting for startup checks to complete"));
                            // On timeout the handler is removed, so a late event has no effect.
                            checksService.ChecksCompleted -= onChecksCompleted;
                        }
                    }

                    // Then restore other windows
                    await RestoreSecondaryWindowsAsync(persistentState, preloadedWindowStates);
                }
                catch (Exception ex)
                {
                    // A failure in post-startup work or in the checks wait skips the restore of
                    // the secondary windows. The failure is logged.
                    logger.Error(LogMessage.Create($"Post-startup tasks failed: {ex.Message}"));
                }
            }).EnableExceptionLogging("ElectronWindowManager.CompleteFirstWindowSetupAsync");
        }

        /// <summary>
        /// Task 2: Restore secondary windows from a single preloaded state (1 to N).
        /// Windows are restored from the state loaded at startup.
        /// </summary>
        private static async Task RestoreSecondaryWindowsAsync(
            IPersistentApplicationState persistentState,
            List<PersistentWindowState> windowStates)
        {
            var electronState = persistentState as ElectronPersistentApplicationState;
            // Without the Electron-specific state there is no way to tie a window to a state
            // index, so nothing is restored.
            if (electronState == null) return;

            // Skip restoration if Ctrl was held during startup
            if (electronState.IsRestorationSkipped)
            {
                logger.Info(LogMessage.Create("Session restoration is skipped, so no secondary windows are restored"));
                return;
            }

            // One state or none means only the first window's, which is already open.
            if (windowStates.Count <= 1)
            {
                logger.Info(LogMessage.Create("No secondary windows to restore"));
                return;
            }

            logger.Info(LogMessage.Create($"Creating {windowStates.Count - 1} secondary windows"));

            // Start at index 1 because index 0 is handled by the first window
            for (int i = 1; i < windowStates.Count; i++)
            {
                var state = windowStates[i];
                // Windows are created one at a time and in order, so each gets the state at its
                // own index.
                var windowId = await CreateWindowForRestoreAsync(
                    state.X, state.Y, state.Width, state.Height, electronState, i, state.IsMaximized);

                // A failed creation returns -1, and that window is skipped without stopping the
                // rest.
                if (windowId > 0)
                {
                    // Set always-on-top from preloaded state
                    if (state.IsAlwaysOnTop)
                    {
                        // The native window is found by id to pin it, and the window state service
                        // is told as well.
                        var window = Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == windowId);
                        window?.SetAlwaysOnTop(true);
                        _windowStateServiceRef?.SetAlwaysOnTop(windowId, true);
                    }
                    logger.Info(LogMessage.Create($"Created secondary window {windowId} with state index {i}"));
                }
            }
        }

        /// <summary>
        /// True once setup has run and at least one tab manager has been created.
        /// </summary>
        public static bool HasStarted => _persistentStateRef != null && _hasHadBrainWindow;

        public static bool HasRegisteredMainWindow
        {
            get
            {
                // A registered id only counts while Electron still lists a window with it.
                var registeredIds = (_persistentStateRef as ElectronPersistentApplicationState)?.GetRegisteredWindowIds();
                return registeredIds != null && registeredIds.Count > 0
                    && Electron.WindowManager.BrowserWindows.Any(w => registeredIds.Contains(w.Id));
            }
        }

        /// <summary>
        /// Brings a main window to the front, reopening the main windows of the
        /// last session when none is open.
        /// </summary>
        public static async Task ShowMainWindowAsync()
        {
            try
            {
                var registeredIds = (_persistentStateRef as ElectronPersistentApplicationState)?.GetRegisteredWindowIds();
                if (registeredIds != null && registeredIds.Count > 0)
                {
                    // An open main window, even minimized or hidden, is restored, shown and
                    // focused. No reopen happens in that case.
                    var window = Electron.WindowManager.BrowserWindows.FirstOrDefault(w => registeredIds.Contains(w.Id));
                    if (window != null)
                    {
                        window.Restore();
                        window.Show();
                        window.Focus();
                        return;
                    }
                }

                Task reopen;
                // The first caller starts the reopen, and callers that arrive while it runs await
                // the same task.
                lock (_reopenLock)
                {
                    _reopenTask ??= ReopenMainWindowsAsync();
                    reopen = _reopenTask;
                }

                try
                {
                    await reopen;
                }
                finally
                {
                    // The field is cleared only if it still holds this task, so a newer reopen
                    // started meanwhile is not dropped.
                    lock (_reopenLock)
                    {
                        if (_reopenTask == reopen)
                            _reopenTask = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and never thrown, because dock and tray handlers call this.
                logger.Error(LogMessage.Create($"Failed to show the main window: {ex.Message}"));
            }
        }

        private static async Task ReopenMainWindowsAsync()
        {
            var electronState = _persistentStateRef as ElectronPersistentApplicationState;
            var firstWindowId = -1;

            if (electronState != null)
            {
                // The persisted session provides the window states to reopen.
                var windowStates = electronState.PrepareReopenSession();
                ResetCascadeOffset();

                for (int i = 0; i < windowStates.Count; i++)
                {
                    var state = windowStates[i];
                    // A state with no size or no tabs is skipped, so empty windows do not come
                    // back.
                    if (state.Width <= 0 || state.Height <= 0 || state.TabStates.Count == 0)
                        continue;

                    // The index is passed so that each window restores its own state. Failed
                    // creations return -1 and are skipped.
                    var windowId = await CreateWindowForRestoreAsync(
                        state.X, state.Y, state.Width, state.Height, electronState, i, state.IsMaximized);
                    if (windowId <= 0)
                        continue;

                    if (state.IsAlwaysOnTop)
                    {
                        Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == windowId)?.SetAlwaysOnTop(true);
                        _windowStateServiceRef?.SetAlwaysOnTop(windowId, true);
                    }

                    // The first window that opened is the one whose registration the caller waits
                    // for.
                    if (firstWindowId < 0)
                        firstWindowId = windowId;
                }
            }

            // Nothing to reopen: open a fresh window centered on the primary display.
            if (firstWindowId < 0)
            {
                // Same default size as the first window, 80% of the work area capped at 1600,
                // opened on the brain route for Guid.Empty.
                var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
                var workWidth = primaryDisplay.WorkAreaSize.Width;
                var workHeight = primaryDisplay.WorkAreaSize.Height;
                var width = Math.Min((int)(workWidth * 0.8), 1600);
                var height = Math.Min((int)(workHeight * 0.8), 1600);
                firstWindowId = await CreateNewWindowInternalAsync(
                    (workWidth - width) / 2, (workHeight - height) / 2, width, height, Utils.GetBrainRoute(Guid.Empty));
            }

            // Wait until the window has registered, so callers find it.
            if (firstWindowId > 0 && electronState != null)
            {
                // Polls every 100 ms for up to 15 seconds. If the window never registers, the
                // method still returns.
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (!electronState.GetRegisteredWindowIds().Contains(firstWindowId) && DateTime.UtcNow < deadline)
                    await Task.Delay(100);
            }
        }

        /// <summary>
        /// Handles a click on the dock icon on macOS: when no window is visible,
        /// shows the main window, or the standalone window last in focus.
        /// </summary>
        private static void HandleMacDockActivate()
        {
            // Does nothing while shutting down, or before setup has stored the persistent state.
            if (ElectronShutdownGuard.IsAppQuitting || ElectronShutdownGuard.IsElectronUnavailable || _persistentStateRef == null)
                return;

            // Returns at once if a previous dock click is still being handled.
            if (Interlocked.Exchange(ref _macDockActivateInFlight, 1) == 1)
                return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var registeredIds = (_persistentStateRef as ElectronPersistentApplicationState)?.GetRegisteredWindowIds();
                    // Main windows are the registered ones. Standalone windows are the open
                    // lightweight windows marked as outliving brain windows.
                    var brainWindows = registeredIds != null && registeredIds.Count > 0
                        ? Electron.WindowManager.BrowserWindows.Where(w => registeredIds.Contains(w.Id)).ToList()
                        : new List<BrowserWindow>();
                    var standaloneWindows = _lightweightWindows.Where(entry => IsWindowThatOutlivesBrainWindows(entry.Key)).ToList();

                    // Any visible main or standalone window means the click needs no action.
                    foreach (var window in brainWindows.Concat(standaloneWindows.Select(entry => entry.Value)))
                    {
                        if (await window.IsVisibleAsync())
                            return;
                    }

                    // If main windows exist but are hidden, or there is no standalone window, the
                    // main-window path runs, and it reopens the last session when no main window
                    // is open.
                    if (brainWindows.Count > 0 || standaloneWindows.Count == 0)
                    {
                        await ShowMainWindowAsync();
                        return;
                    }

                    // Prefers the standalone window that last had focus while it is still open and
                    // still standalone. Otherwise it takes the first in the map's enumeration.
                    var shown = _lightweightWindows.TryGetValue(_focusedStandaloneWindowId, out var focused) && IsWindowThatOutlivesBrainWindows(_focusedStandaloneWindowId)
                        ? focused
                        : standaloneWindows[0].Value;

                    if (await shown.IsMinimizedAsync())
                        shown.Restore();
                    shown.Show();
                    shown.Focus();
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"Dock-activate reopen failed: {ex.Message}"));
                }
                finally
                {
                    // Always cleared, including after an early return or an exception, so the next
                    // click is handled.
                    Interlocked.Exchange(ref _macDockActivateInFlight, 0);
                }
            });
        }

        /// <summary>
        /// Set by HideFirstWindow. It stops both paths of the start without a brain window from
        /// showing the first window.
        /// </summary>
        public static bool IsHiddenLaunch { get; private set; }

        public static void HideFirstWindow()
        {
            // The flag is set before hiding, so the startup paths respect it even if Hide throws.
            IsHiddenLaunch = true;
            try
            {
                _firstWindow?.Hide();
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to hide the first window for a hidden launch: {ex.Message}"));
            }
        }

        /// <summary>
        /// Static creation used by the reopen fallback. It returns the new window id, or -1 on any
        /// failure.
        /// </summary>
        private static async Task<int> CreateNewWindowInternalAsync(int x, int y, int width, int height, string startPath)
        {
            try
            {
                // With no BaseUrl, the first window's address is cut down to scheme and authority,
                // for example from a page URL on localhost:5000 to the origin alone.
                var baseUrl = BaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                {
                    var firstWindow = ValidBrowserWindows.FirstOrDefault();
                    if (firstWindow != null)
                    {
                        var currentUrl = await firstWindow.WebContents.GetUrl();
                        if (!string.IsNullOrEmpty(currentUrl))
                        {
                            var uri = new Uri(currentUrl);
                            baseUrl = $"{uri.Scheme}://{uri.Authority}";
                        }
                    }
                }

                if (string.IsNullOrEmpty(baseUrl))
                {
                    logger.Error(LogMessage.Create("Cannot create new window - no base URL available"));
                    return -1;
                }

                var windowOptions = CreateStandardWindowOptions(x, y, width, height);

                var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");
                // On Windows the bounds are applied again after creation.
                if (OperatingSystem.IsWindows())
                    window.SetBounds(new Rectangle { X = x, Y = y, Width = width, Height = height });
                // The route is escaped whole, so "/brain/x" is sent as "%2Fbrain%2Fx" inside the
                // query.
                var encodedPath = Uri.EscapeDataString(startPath);
                var windowId = window.Id;
                var newUrl = $"{baseUrl}?startRoute={encodedPath}&windowId={windowId}";

                // The page loads before the window shows. Events are wired through the static
                // persistent-state reference.
                await window.WebContents.LoadURLAsync(newUrl);
                window.Show();
                WireUpWindowEventsStatic(window);

                logger.Info(LogMessage.Create($"Created new window {windowId} for route: {startPath}"));
                return windowId;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to create window: {ex.Message}"));
                return -1;
            }
        }

        /// <summary>
        /// Creates a window for restoration with a specific state index.
        /// </summary>
        private static async Task<int> CreateWindowForRestoreAsync(
            int x, int y, int width, int height,
            ElectronPersistentApplicationState persistentState,
            int stateIndex,
            bool isMaximized = false)
        {
            try
            {
                // Base URL lookup as in the other creation methods. A window cannot be created
                // without it.
                var baseUrl = BaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                {
                    var firstWindow = ValidBrowserWindows.FirstOrDefault();
                    if (firstWindow != null)
                    {
                        var currentUrl = await firstWindow.WebContents.GetUrl();
                        if (!string.IsNullOrEmpty(currentUrl))
                        {
                            var uri = new Uri(currentUrl);
                            baseUrl = $"{uri.Scheme}://{uri.Authority}";
                        }
                    }
                }

                if (string.IsNullOrEmpty(baseUrl))
                {
                    logger.Error(LogMessage.Create("Cannot create window for restore - no base URL available"));
                    return -1;
                }

                // Validate bounds are on a visible display (catches disconnected monitors, offscreen windows)
                var (validX, validY, validWidth, validHeight) = await ValidateWindowBoundsAsync(x, y, width, height);

                var windowOptions = CreateStandardWindowOptions(validX, validY, validWidth, validHeight);

                var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");
                if (OperatingSystem.IsWindows())
                    window.SetBounds(new Rectangle { X = validX, Y = validY, Width = validWidth, Height = validHeight });
                var windowId = window.Id;

                // The state index is tied to the window id before the page loads. The URL itself
                // carries only the window id and no start route.
                persistentState.SetupWindowForRestore(windowId, stateIndex);

                var newUrl = $"{baseUrl}?windowId={windowId}";
                await window.WebContents.LoadURLAsync(newUrl);

                // The maximized state is set after loading rather than during creation,
                // so the window spawns at its saved bounds.
                if (isMaximized)
                    window.Maximize();

                // The window shows only after the load and the maximize, and events are wired
                // after that.
                window.Show();
                WireUpWindowEventsStatic(window);

                logger.Info(LogMessage.Create($"Created window {windowId} for restoration (state index {stateIndex})"));
                return windowId;
            }
            catch (Exception ex)
            {
                // Any failure becomes -1, which the restore loops skip.
                logger.Error(LogMessage.Create($"Failed to create window for restore: {ex.Message}"));
                return -1;
            }
        }

        /// <summary>
        /// Wires up window event handlers for a newly created window
        /// </summary>
        private void WireUpWindowEvents(BrowserWindow window)
        {
            // The instance variant reads the instance's own persistent state. It is used by the
            // instance window-creation path.
            WireUpWindowEventsCore(window, () => _persistentState as ElectronPersistentApplicationState);
        }

        /// <summary>
        /// Static version of window event handler wiring for use during initial setup
        /// </summary>
        private static void WireUpWindowEventsStatic(BrowserWindow window)
        {
            // The static variant reads _persistentStateRef. It is used by startup, restore and
            // reopen.
            WireUpWindowEventsCore(window, () => _persistentStateRef as ElectronPersistentApplicationState);
        }

        /// <summary>
        /// On the quit path, close approval and the write flush are skipped.
        /// </summary>
        private static bool IsQuitPath() =>
            _instanceRef?.IsClosingAllWindows == true || ElectronShutdownGuard.IsAppQuitting;

        /// <summary>
        /// Core window event wiring. <paramref name="getElectronState"/> returns the
        /// active persistent state service to use for cleanup on close.
        /// </summary>
        private static void WireUpWindowEventsCore(BrowserWindow window, Func<ElectronPersistentApplicationState> getElectronState)
        {
            // The id is captured once, so the handlers still know it after the window is gone.
            var windowId = window.Id;
            // The handlers are kept in locals so that cleanup can unsubscribe the very same
            // delegates.
            Action onMovedHandler = () => HandleWindowMoved(windowId);
            Action onResizeHandler = () => HandleWindowResized(windowId);

            async Task cleanup()
            {
                // Both OnClose and OnClosed lead here. TryAdd lets only the first one run the
                // cleanup for the window.
                if (!_closeCleanupDone.TryAdd(windowId, 0))
                    return;

                // Marking the window closed removes it from ValidBrowserWindows before Electron
                // drops it.
                _closedWindows.TryAdd(windowId, 0);
                window.OnMoved -= onMovedHandler;
                window.OnResize -= onResizeHandler;
                await HandleWindowClosedAsync(windowId, getElectronState);
            }

            window.OnMoved += onMovedHandler;
            window.OnResize += onResizeHandler;
            // Outside the quit path, only a close approved by HandleWindowCloseRequestedAsync
            // cleans up here. TryRemove consumes the approval, so it counts once.
            window.OnClose += async () =>
            {
                if (!IsQuitPath() && !_approvedCloses.TryRemove(windowId, out _))
                {
                    logger.Debug(LogMessage.Create($"Window {windowId}: close relayed before approval, waiting for the approved close"));
                    return;
                }

                await cleanup();
            };
            // OnClosed always tries the cleanup, which the once-only guard above still limits to a
            // single run.
            window.OnClosed += async () => await cleanup();
        }

        private static async Task HandleWindowClosedAsync(int windowId, Func<ElectronPersistentApplicationState> getElectronState)
        {
            try
            {
                // Lightweight windows owned by this window are closed first.
                CloseOwnedLightweightWindows(windowId);
                _minimizedMainWindows.TryRemove(windowId, out _);
                _windowStateServiceRef?.RemoveWindow(windowId);
                _windowControlActionServiceRef?.RemoveWindow(windowId);

                var electronState = getElectronState();
                var isLastWindow = false;
                // During a close-all the per-window persist is skipped, because the exit path
                // persists once for all windows.
                if (electronState != null && !(_instanceRef?.IsClosingAllWindows ?? false))
                {
                    var registeredIds = electronState.GetRegisteredWindowIds();
                    // For example, with registered windows {5}, closing 5 persists with 0. With
                    // {5, 7}, closing 5 persists with 5.
                    isLastWindow = registeredIds.Count == 1 && registeredIds.Contains(windowId);
                    await electronState.PersistAsync(true, isLastWindow ? 0 : windowId);
                }

                if (_globalPoolManagerRef != null)
                {
                    try
                    {
                        // A pool failure is logged so that the rest of the cleanup still runs.
                        await _globalPoolManagerRef.RemoveWindowPoolManagerAsync(windowId);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error cleaning up pool manager for window {windowId}: {ex.Message}"));
                    }
                }

                // The window's persisted entry and tab manager are dropped after the persist
                // above, so the persist still saw them.
                electronState?.CleanupClosedWindow(windowId);
                _instanceRef?.RemoveWindowTabManager(windowId);

                // If standalone windows remain after the last main window, that is recorded in
                // persisted state.
                var standaloneWindowsRemain = isLastWindow && _instanceRef != null && _instanceRef.HasWindowsThatOutliveBrainWindows;
                if (standaloneWindowsRemain)
                    electronState?.SetStandaloneContentWindowsWithoutBrainWindow(true);

                // The tray callback runs only when the last main window closed and no standalone
                // window keeps the app open.
                if (isLastWindow && KeepAliveInTray && !standaloneWindowsRemain)
                    OnResidentLastMainWindowClosed?.Invoke();

                // When the last main window closes, every lightweight window whose owner chain
                // reaches no standalone window closes with it.
                if (isLastWindow && _instanceRef != null)
                    await _instanceRef.CloseLightweightWindowsAsync(id => !_instanceRef.OutlivesBrainWindows(id));

                // The hidden quick capture window may be destroyed now as well, if nothing else is
                // open.
                await CloseQuickCaptureWindowWhenNothingElseIsOpenAsync();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error handling window close for window {windowId}: {ex.Message}"));
            }
        }

        /// <summary>
        /// Each move stamps its time, and only the first move of a burst starts a task. With moves
        /// at 0, 100 and 200 ms, the task checks at 150 ms (last move 50 ms ago), at 300 ms (100 ms
        /// ago) and at 450 ms (250 ms ago), and then persists once.
        /// </summary>
        private static void HandleWindowMoved(int windowId)
        {
            _lastMoveTime[windowId] = DateTime.UtcNow;
            if (!_moveTaskRunning.TryAdd(windowId, true))
                return;

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(MOVE_DEBOUNCE_MS);
                        if (_lastMoveTime.TryGetValue(windowId, out var lastMove)
                            && (DateTime.UtcNow - lastMove).TotalMilliseconds >= MOVE_DEBOUNCE_MS)
                            break;
                    }

                    _persistentStateRef?.Persist();
                }
                finally
                {
                    // Both entries are cleared, so the next move starts a new task.
                    _moveTaskRunning.TryRemove(windowId, out _);
                    _lastMoveTime.TryRemove(windowId, out _);
                }
            }).EnableExceptionLogging("ElectronWindowManager.HandleWindowMoved");
        }

        /// <summary>
        /// Same debounce as for moves, with its own maps, so resizing and moving do not end each
        /// other's bursts.
        /// </summary>
        private static void HandleWindowResized(int windowId)
        {
            _lastResizeTime[windowId] = DateTime.UtcNow;
            if (!_resizeTaskRunning.TryAdd(windowId, true))
                return;

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(RESIZE_DEBOUNCE_MS);
                        if (_lastResizeTime.TryGetValue(windowId, out var lastResize)
                            && (DateTime.UtcNow - lastResize).TotalMilliseconds >= RESIZE_DEBOUNCE_MS)
                            break;
                    }

                    _persistentStateRef?.Persist();
                }
                finally
                {
                    _resizeTaskRunning.TryRemove(windowId, out _);
                    _lastResizeTime.TryRemove(windowId, out _);
                }
            }).EnableExceptionLogging("ElectronWindowManager.HandleWindowResized");
        }

        public static void SetWindowEventService(ElectronWindowEventService windowEventService)
        {
            // Native events arrive through this service. Each handler gets the window id and
            // dispatches to the static handlers below.
            _windowEventServiceRef = windowEventService;
            windowEventService.OnWindowFocus += (_, windowId) => HandleWindowFocused(windowId);
            windowEventService.OnWindowBlur += (_, windowId) => HandleWindowBlurred(windowId);
            windowEventService.OnWindowMaximize += (_, windowId) => HandleWindowMaximized(windowId);
            windowEventService.OnWindowUnmaximize += (_, windowId) => HandleWindowUnmaximized(windowId);
            windowEventService.OnWindowMinimize += (_, windowId) => HandleWindowMinimized(windowId);
            windowEventService.OnWindowRestore += (_, windowId) => HandleWindowRestored(windowId);
            windowEventService.OnWindowEnterFullScreen += (_, windowId) => HandleWindowEnteredFullScreen(windowId);
            windowEventService.OnWindowLeaveFullScreen += (_, windowId) => HandleWindowLeftFullScreen(windowId);
            // The close request is started without awaiting it. Its result reaches Electron
            // through the approve hook.
            windowEventService.OnWindowCloseRequested += (sender, windowId) => { _ = HandleWindowCloseRequestedAsync(windowId); };
            logger.Info(LogMessage.Create("Native window event handlers configured"));
        }

        /// <summary>
        /// Holds a requested close until the window's content and its pending writes
        /// have settled, then approves it.
        /// </summary>
        private static async Task HandleWindowCloseRequestedAsync(int windowId)
        {
            // The quit state is read once here. It is read again before the flush, because
            // quitting can begin while this method waits.
            var isQuitting = IsQuitPath();

            // For a lightweight window, the close is held for up to 2 seconds and its content is
            // asked. A refusal returns without approval, so the window stays open.
            if (!isQuitting && _lightweightWindows.ContainsKey(windowId))
            {
                await HostHookHelper.CallAsync<ApproveCloseResult>("window-holdClose", TimeSpan.FromSeconds(2), logger, JsonSerializer.Serialize(new { windowId }));
                if (!await CanCloseLightweightWindowAsync(windowId))
                    return;
            }

            // Pending local file open requests for this window get up to 2 seconds to finish.
            if (!isQuitting)
                await LocalFileOpenRequests.LetWindowCloseAsync(windowId, LocalFileOpenTimeout);

            // Lightweight windows owned by the closing one are collected. When there are any, the
            // close is held and their content is told to let go, without being asked.
            var ownedWindowIds = _lightweightWindowOwners
                .Where(owned => owned.Value == windowId)
                .Select(owned => owned.Key)
                .ToList();
            if (!isQuitting && ownedWindowIds.Count > 0)
            {
                await HostHookHelper.CallAsync<ApproveCloseResult>("window-holdClose", TimeSpan.FromSeconds(2), logger, JsonSerializer.Serialize(new { windowId }));
                await LetLightweightContentsCloseAsync(ownedWindowIds);
            }

            try
            {
                // Pending writes get up to 5 seconds to flush. The return inside the try still
                // runs the finally block, so the close is approved whether the flush completed,
                // timed out or threw.
                if (!IsQuitPath())
                {
                    var flushResult = await PendingWriteTracker.Default.FlushAndWaitAsync(CloseFlushTimeout);
                    if (flushResult.Completed)
                    {
                        logger.Debug(LogMessage.Create($"Window {windowId} close requested: pending writes settled ({flushResult})"));
                        return;
                    }

                    logger.Warn(LogMessage.Create($"Window {windowId} close requested: approving with writes still pending after {CloseFlushTimeout.TotalSeconds}s: {flushResult}"));
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Window {windowId} close requested: flush failed, approving anyway: {ex.Message}"));
            }
            finally
            {
                // The approval is recorded before the hook call, so that the OnClose that follows
                // finds it.
                _approvedCloses[windowId] = 0;
                await HostHookHelper.CallAsync<ApproveCloseResult>("window-approveClose", TimeSpan.FromSeconds(2), logger, JsonSerializer.Serialize(new { windowId }));
            }
        }

        /// <summary>
        /// Raised for main windows only, one handler at a time.
        /// </summary>
        public static event Action<int> MainWindowFocused;

        private static void HandleWindowFocused(int windowId)
        {
            // Focus on a lightweight window leaves _lastFocusedWindowId unchanged. It publishes
            // undo and redo as both enabled, records the dialog's tab, and sets the standalone
            // focus to the window's owner chain root, or -1 when it has none.
            if (_lightweightWindows.ContainsKey(windowId))
            {
                _circuitMessageBusRef?.Publish(new CircuitMessage("undo-redo-labels-update", JsonSerializer.Serialize(new { canUndo = true, canRedo = true }), windowId, CircuitMessageSource.Host));
                _focusedDialogTabId = ElectronDialogWindowService.GetTabOfDialogWindow(windowId);
                SetFocusedStandaloneWindow(FindWindowThatOutlivesBrainWindows(windowId));
                if (_focusedDialogTabId is { } dialogTabId)
                {
                    // Routes the page locators and the menu to the dialog's tab, when it has one.
                    SetCurrentLocatorsByTabId(dialogTabId);
                    _circuitMessageBusRef?.Publish(new CircuitMessage("menu-tab-focused", null, windowId, CircuitMessageSource.Host) { TargetTabId = dialogTabId });
                }
                // Cleared, so that returning to the previous main window is never dropped as a
                // duplicate.
                _lastFocusEventTime = default;
                return;
            }

            // Focus on a main window clears the dialog tab and the standalone focus.
            _focusedDialogTabId = null;
            SetFocusedStandaloneWindow(-1);

            var now = DateTime.UtcNow;
            // A repeated focus event for the same window within 300 ms is ignored.
            if (windowId == _lastFocusedWindowId && (now - _lastFocusEventTime).TotalMilliseconds < 300)
                return;

            logger.Debug(LogMessage.Create($"Window {windowId} focused (previous: {_lastFocusedWindowId})"));
            _lastFocusedWindowId = windowId;
            _lastFocusEventTime = now;

            // Each handler runs on its own, so one that throws is logged and the rest still run.
            foreach (var handler in MainWindowFocused?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((Action<int>)handler)(windowId);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"A window-focused handler failed: {ex.Message}"));
                }
            }

            // The locators follow the active tab. The message targets that tab, or no tab when the
            // window has none.
            var activeTabId = _instanceRef?.GetWindowTabManager(windowId)?.ActiveTabId ?? Guid.Empty;
            if (activeTabId != Guid.Empty)
                SetCurrentLocatorsByTabId(activeTabId);

            _circuitMessageBusRef?.Publish(new CircuitMessage("window-focused", null, windowId, CircuitMessageSource.Host)
            {
                TargetTabId = activeTabId != Guid.Empty ? activeTabId : null
            });
        }

        internal static void SetCurrentLocatorsByTabId(Guid tabId)
        {
            // Each locator is switched to the tab, or skipped when its reference is not set.
            _pageContainerLocatorRef?.SetCurrentByTabId(tabId);
            _brainPageLocatorRef?.SetCurrentByTabId(tabId);
            _brainsListPageLocatorRef?.SetCurrentByTabId(tabId);
        }

        private static void HandleWindowBlurred(int windowId)
        {
            // Losing focus is a persist point as well as a published event.
            _persistentStateRef?.Persist();
            _circuitMessageBusRef?.Publish("window-blurred", null, windowId, CircuitMessageSource.Host);
        }

        private static void HandleWindowMaximized(int windowId)
        {
            // Maximize state is kept by the control action service and persisted at once.
            _windowControlActionServiceRef?.SetMaximized(windowId, true);
            _persistentStateRef?.Persist();
        }

        private static void HandleWindowUnmaximized(int windowId)
        {
            _windowControlActionServiceRef?.SetMaximized(windowId, false);
            _persistentStateRef?.Persist();
        }

        /// <summary>Raised when a window is minimized or restored, so idle work can pause while the windows are out of sight.</summary>
        public static event Action<int> MainWindowMinimizedChanged;

        public static bool IsMainWindowMinimized(int windowId) => _minimizedMainWindows.ContainsKey(windowId);

        /// <summary>
        /// Lightweight windows are ignored. TryAdd drops a repeated minimize, so the event fires
        /// once per change.
        /// </summary>
        private static void HandleWindowMinimized(int windowId)
        {
            if (_lightweightWindows.ContainsKey(windowId) || !_minimizedMainWindows.TryAdd(windowId, 0))
                return;

            MainWindowMinimizedChanged?.Invoke(windowId);
        }

        private static void HandleWindowRestored(int windowId)
        {
            // The restore event fires only for a window recorded as minimized.
            if (_minimizedMainWindows.TryRemove(windowId, out _))
                MainWindowMinimizedChanged?.Invoke(windowId);
        }

        private static void HandleWindowEnteredFullScreen(int windowId)
        {
            // Fullscreen state is kept by the window state service and persisted at once.
            _windowStateServiceRef?.SetFullscreen(windowId, true);
            _persistentStateRef?.Persist();
        }

        private static void HandleWindowLeftFullScreen(int windowId)
        {
            _windowStateServiceRef?.SetFullscreen(windowId, false);
            _persistentStateRef?.Persist();
        }

        public static BrowserWindowOptions CreateStandardWindowOptions(int x, int y, int width, int height)
        {
            // Every main window starts hidden with a minimum width of 800. Node integration is on,
            // context isolation off, and background throttling off.
            var windowOptions = new BrowserWindowOptions
            {
                X = x,
                Y = y,
                Width = width,
                Height = height,
                MinWidth = 800,
                Title = "WelreLio",
                Show = false,
                IsRunningBlazor = true,
                WebPreferences = new WebPreferences
                {
                    NodeIntegration = true,
                    ContextIsolation = false,
                    BackgroundThrottling = false
                }
            };

            // On Windows the title bar is hidden and an overlay 31 px high draws the caption
            // buttons.
            if (OperatingSystem.IsWindows())
            {
                windowOptions.TitleBarStyle = TitleBarStyle.Hidden;
                windowOptions.TitleBarOverlay = new TitleBarOverlay
                {
                    Color = "#05080e",
                    SymbolColor = "#727f98",
                    Height = 31
                };
            }
            else if (OperatingSystem.IsMacOS())
            {
                // On macOS the traffic lights are inset at (8, 16).
                windowOptions.TitleBarStyle = TitleBarStyle.HiddenInset;
                windowOptions.TrafficLightPosition = new Point { X = 8, Y = 16 };
                windowOptions.HasShadow = true;
            }
            else if (OperatingSystem.IsLinux())
            {
                // On Linux the title bar is hidden and the window icon is set.
                windowOptions.TitleBarStyle = TitleBarStyle.Hidden;
                windowOptions.Icon = LinuxWindowIconPath;
            }

            return windowOptions;
        }

        public static void ResetCascadeOffset()
        {
            // The next offscreen window moved to the primary display sits at the exact center
            // again.
            _cascadeOffsetCount = 0;
        }

        /// <summary>
        /// Keeps window bounds on a connected display. A window that lies off every
        /// display moves to the primary display, cascaded from the windows moved there before it.
        /// </summary>
        private static async Task<(int X, int Y, int Width, int Height)> ValidateWindowBoundsAsync(int x, int y, int width, int height)
        {
            try
            {
                var displays = await Electron.Screen.GetAllDisplaysAsync();
                // With no display information, the bounds are returned unchanged.
                if (displays == null || displays.Length == 0)
                    return (x, y, width, height);

                const int margin = 10;
                var isVisible = false;
                foreach (var display in displays)
                {
                    var area = display.WorkArea;
                    // A window counts as visible when it overlaps any work area widened by 10 px.
                    // For an area at (0, 0, 1920, 1040), a window at x = -1200 that is 1200 wide
                    // ends at 0 > -10 and is visible, while one at x = -1220 ends at -20 and is
                    // not.
                    if (x < area.X + area.Width + margin && x + width > area.X - margin
                        && y < area.Y + area.Height + margin && y + height > area.Y - margin)
                    {
                        isVisible = true;
                        break;
                    }
                }

                if (isVisible)
                    return (x, y, width, height);

                logger.Info(LogMessage.Create($"Window at ({x}, {y}) is offscreen, repositioning to primary display"));

                var primaryDisplay = await Electron.Screen.GetPrimaryDisplayAsync();
                var workArea = primaryDisplay.WorkArea;
                // A window moved to the primary display shrinks to at most 80% of the work area
                // and is centered in it.
                var newWidth = Math.Min(width, (int)(workArea.Width * 0.8));
                var newHeight = Math.Min(height, (int)(workArea.Height * 0.8));
                var centeredX = workArea.X + (workArea.Width - newWidth) / 2;
                var centeredY = workArea.Y + (workArea.Height - newHeight) / 2;

                int offset;
                // For a 1920×1040 work area and a 1200×800 window, the free space is 360 by 120,
                // so there are 120 / 30 = 4 steps. Successive windows are offset 0, 30, 60, 90 and
                // then 0 again.
                var spaceX = (workArea.Width - newWidth) / 2;
                var spaceY = (workArea.Height - newHeight) / 2;
                if (spaceX > 0 && spaceY > 0)
                {
                    var maxSteps = Math.Min(spaceX, spaceY) / CascadeOffsetPixels;
                    offset = maxSteps > 0 ? _cascadeOffsetCount % maxSteps * CascadeOffsetPixels : 0;
                }
                else
                {
                    offset = 0;
                }

                // The count advances even when the offset is 0, so later windows still step
                // through the cycle.
                _cascadeOffsetCount++;
                return (centeredX + offset, centeredY + offset, newWidth, newHeight);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to validate window bounds: {ex.Message}"));
                // Any failure leaves the bounds unchanged.
                return (x, y, width, height);
            }
        }

        public void CreateNewWindow(double? x = null, double? y = null, double? width = null, double? height = null, string startPath = null)
        {
            // Fire-and-forget. A failure is only logged inside the creation method.
            _ = CreateNewWindowAsync(x, y, width, height, startPath, null);
        }

        public Task OpenBrainWindowAsync()
        {
            // With no registered main window, this reopens the last session rather than opening a
            // blank window.
            if (!HasRegisteredMainWindow)
                return ShowMainWindowAsync();

            return CreateNewWindowAsync(null, null, null, null, Utils.GetBrainRoute(Guid.Empty), null);
        }

        public async Task CreateNewWindowAsync(double? x, double? y, double? width, double? height, string startPath, TabState sourceTabState = null)
        {
            await CreateNewWindowInternalAsync(x, y, width, height, startPath, sourceTabState);
        }

        /// <summary>
        /// Instance creation. Missing values default to (100, 100) and 1200×800, and a missing path
        /// becomes "/".
        /// </summary>
        public async Task<int> CreateNewWindowInternalAsync(double? x, double? y, double? width, double? height, string startPath, TabState sourceTabState = null)
        {
            try
            {
                var baseUrl = BaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                {
                    var firstWindow = ValidBrowserWindows.FirstOrDefault();
                    if (firstWindow != null)
                    {
                        var currentUrl = await firstWindow.WebContents.GetUrl();
                        if (!string.IsNullOrEmpty(currentUrl))
                        {
                            var uri = new Uri(currentUrl);
                            baseUrl = $"{uri.Scheme}://{uri.Authority}";
                        }
                    }
                }

                if (string.IsNullOrEmpty(baseUrl))
                {
                    logger.Error(LogMessage.Create("Cannot create new window - no base URL available"));
                    return -1;
                }

                // The doubles are truncated by the cast, so 100.9 becomes 100.
                var windowX = (int)(x ?? 100);
                var windowY = (int)(y ?? 100);
                var windowWidth = (int)(width ?? 1200);
                var windowHeight = (int)(height ?? 800);

                var windowOptions = CreateStandardWindowOptions(windowX, windowY, windowWidth, windowHeight);

                var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "http://localhost");
                if (OperatingSystem.IsWindows())
                    window.SetBounds(new Rectangle { X = windowX, Y = windowY, Width = windowWidth, Height = windowHeight });
                var encodedPath = Uri.EscapeDataString(startPath ?? "/");
                var windowId = window.Id;
                var newUrl = $"{baseUrl}?startRoute={encodedPath}&windowId={windowId}";

                // The source tab's state is handed to the pool manager under the new window id
                // before the page loads.
                if (sourceTabState != null && _globalPoolManagerRef != null)
                    _globalPoolManagerRef.SetPendingTabStateForWindow(windowId, sourceTabState);

                await window.WebContents.LoadURLAsync(newUrl);
                window.Show();
                // The instance variant of the wiring, which reads this instance's persistent state
                // on close.
                WireUpWindowEvents(window);

                logger.Info(LogMessage.Create($"Created new window {windowId} for route: {startPath}"));
                return windowId;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to create window: {ex.Message}"));
                return -1;
            }
        }

        public Task CloseWindowForBrainTabAsync(Guid brainTabId)
        {
            // A tab with no known window gives 0, and then nothing is closed.
            var windowId = (_persistentState as ElectronPersistentApplicationState)?.GetWindowIdForTab(brainTabId) ?? 0;
            if (windowId > 0)
                ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId)?.Close();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Saves notes and state, closes every window, and quits. A watchdog forces
        /// the quit when shutdown stalls.
        /// </summary>
        public async Task CloseAllWindowsAndExitAsync()
        {
            // Only the first call runs the shutdown, and later calls return at once.
            if (Interlocked.Exchange(ref _closeAllWindowsAndExitStarted, 1) == 1)
                return;

            logger.Info(LogMessage.Create("CloseAllWindowsAndExitAsync - initiating shutdown"));
            // Both flags are set before any window closes, so the closes skip approval and
            // per-window persistence.
            IsClosingAllWindows = true;
            ElectronShutdownGuard.SetAppQuitting();

            // Watchdog: after 15 + 5 = 20 seconds it quits if Electron is still reachable. Two
            // seconds later it ends the process pair if WillQuit still has not run.
            _ = Task.Run(async () =>
            {
                await Task.Delay(QuitNotesSaveTimeout + TimeSpan.FromSeconds(5));
                if (ElectronShutdownGuard.IsElectronUnavailable)
                    return;

                logger.Warn(LogMessage.Create("CloseAllWindowsAndExitAsync - shutdown timeout, forcing quit"));
                try { Electron.App.Quit(); } catch { }

                await Task.Delay(TimeSpan.FromSeconds(2));
                if (ElectronShutdownGuard.IsElectronUnavailable)
                    return;

                await ElectronShutdownGuard.ForceExitProcessPairAsync("shutdown did not reach WillQuit");
            });

            try
            {
                // Saving notes is bounded by 15 seconds, after which shutdown goes on without it.
                if (_brainPageLocatorRef != null)
                    await _brainPageLocatorRef.SaveAllNotesAsync().WaitAsync(QuitNotesSaveTimeout);
            }
            catch (TimeoutException)
            {
                logger.Warn(LogMessage.Create($"CloseAllWindowsAndExitAsync - notes not saved within {QuitNotesSaveTimeout.TotalSeconds}s, closing anyway"));
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"CloseAllWindowsAndExitAsync - error saving notes: {ex.Message}"));
            }

            try
            {
                // State is persisted once for all windows before any of them closes.
                if (_persistentState is ElectronPersistentApplicationState electronState)
                    await electronState.PersistAsync(true, 0);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"CloseAllWindowsAndExitAsync - error persisting state: {ex.Message}"));
            }

            // Lightweight windows close first, and their content is told before they do.
            await CloseAllLightweightWindowsAsync();

            var windows = ValidBrowserWindows.ToList();
            logger.Info(LogMessage.Create($"CloseAllWindowsAndExitAsync - closing {windows.Count} windows"));
            // Each close is guarded on its own, so one failure does not keep the rest open.
            foreach (var window in windows)
            {
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error closing window {window.Id}: {ex.Message}"));
                }
            }

            try { Electron.App.Quit(); } catch { }
        }

        public void PersistApplicationState()
        {
            _persistentState.Persist();
        }

        /// <summary>
        /// Pauses background work, puts every container into maintenance mode, and runs
        /// the maintenance task. Returns false when maintenance could not start.
        /// </summary>
        public async Task<bool> EnterMaintenanceModeAsync(string message, Func<IProgress<double>, Task> maintenanceTask, object currentWindow = null)
        {
            // Maintenance mode does not nest, so a second request returns false.
            if (IsInMaintenanceMode)
                return false;

            logger.Info(LogMessage.Create($"Entering maintenance mode: {message}"));

            logger.Info(LogMessage.Create("Pausing background services and syncs for maintenance mode"));
            // If pausing fails, the mode never starts and the user sees the failure alert.
            if (!await PauseBackgroundServicesAsync())
            {
                logger.Error(LogMessage.Create("Failed to pause services - maintenance mode aborted"));
                ShowMaintenanceFailureAlert();
                return false;
            }

            // Set before the containers switch, so that a failure below goes through
            // ExitMaintenanceModeAsync.
            IsInMaintenanceMode = true;
            try
            {
                _maintenanceProgress = new Progress<double>();

                var containers = _dekuContainerLocatorRef?.AllContainers;
                if (containers != null)
                {
                    // Containers switch one after another, all sharing the same progress sink.
                    foreach (var container in containers)
                        await container.EnterMaintenanceMode(message, _maintenanceProgress);
                }

                // Flushes the short-use cache up to 10 times, 100 ms apart, which is about one
                // second, until no brain context is in use.
                for (var waitCount = 0; _brainDataManager.BrainContextCount > 0 && waitCount < 10; waitCount++)
                {
                    _shortUseBrainContextCache.FlushCache();
                    await Task.Delay(100);
                }

                // Contexts that are still open abort maintenance. Services resume and the alert
                // shows.
                if (_brainDataManager.BrainContextCount > 0)
                {
                    logger.Error(LogMessage.Create($"BrainContexts are still in use. Aborting. Count: {_brainDataManager.BrainContextCount}. Maintenance mode aborted"));
                    await ExitMaintenanceModeAsync();
                    ShowMaintenanceFailureAlert();
                    return false;
                }

                // A null task is allowed. After returning true the mode stays on until the caller
                // calls ExitMaintenanceModeAsync.
                if (maintenanceTask != null)
                    await maintenanceTask(_maintenanceProgress);

                return true;
            }
            catch (Exception ex)
            {
                // On an exception the mode is exited, which resumes services, and the exception is
                // rethrown to the caller.
                logger.Error(LogMessage.Create($"Maintenance mode failed - resuming background services.\nException:{ex}"));
                await ExitMaintenanceModeAsync();
                throw;
            }
        }

        private void ShowMaintenanceFailureAlert()
        {
            // The alert goes to the current container. Without one, the failure is only logged.
            var container = _dekuContainerLocatorRef?.Current;
            if (container != null)
            {
                container.DisplayVenusSessionAlert(
                    Localization.GetText("Maintenance.FailedMessage", 0, false),
                    Localization.GetText("Maintenance.FailedTitle", 0, false),
                    null, null, false, false);
                return;
            }

            logger.Error(LogMessage.Create("No container available to show maintenance failure alert"));
        }

        private async Task<bool> PauseBackgroundServicesAsync()
        {
            // Indexing is stopped and then polled every 500 ms up to 20 times, which is 10
            // seconds. If indexing is still running, the pause fails.
            if (_searcher != null && await _searcher.IsAnyBrainIndexingAsync())
            {
                var brainsStoppedForMaintenance = await _searcher.GetBrainsBeingIndexedAsync();
                logger.Info(LogMessage.Create($"Stopping indexing for {brainsStoppedForMaintenance.Count} brains before maintenance"));
                await _searcher.StopAllIndexingAsync();
                if (brainsStoppedForMaintenance.Count > 0)
                    logger.Info(LogMessage.Create($"Stopped indexing of these {brainsStoppedForMaintenance.Count} brains: {string.Join(", ", brainsStoppedForMaintenance)}"));

                var waitCount = 0;
                while (await _searcher.IsAnyBrainIndexingAsync() && waitCount < 20)
                {
                    await Task.Delay(500);
                    waitCount++;
                }

                if (await _searcher.IsAnyBrainIndexingAsync())
                {
                    logger.Error(LogMessage.Create("Failed to stop all brain indexing"));
                    return false;
                }
            }

            logger.Info(LogMessage.Create("Cancelling all running syncs"));
            // If syncs do not stop, the orchestrator leaves maintenance mode again at once and the
            // pause fails.
            if (!await _syncOrchestrator.EnterMaintenanceModeAsync())
            {
                logger.Error(LogMessage.Create("Failed to cancel all syncs"));
                _syncOrchestrator.ExitMaintenanceMode();
                return false;
            }

            if (_reminderBackgroundService != null)
            {
                // The reminder service is paused by disposing it, and ResumeBackgroundServices
                // calls Start on it.
                _reminderBackgroundService.Dispose();
                _reminderServicePaused = true;
                logger.Info(LogMessage.Create("ReminderBackgroundService paused"));
            }

            if (_indexIntegrityChecker != null)
            {
                _indexIntegrityChecker.Stop();
                logger.Info(LogMessage.Create("IndexIntegrityChecker stopped"));
            }

            if (_fileSystemEventProcessor != null)
            {
                // Holding this handle keeps file system events paused until
                // ResumeBackgroundServices disposes it.
                _fileSystemEventProcessorPauseHandle = _fileSystemEventProcessor.GetPauseHandle(null, true);
                logger.Info(LogMessage.Create("File system event processing paused"));
            }

            return true;
        }

        private void ResumeBackgroundServices()
        {
            // Each service is resumed only if it was paused, except the sync orchestrator and the
            // index checker, which are always told to resume.
            if (_fileSystemEventProcessorPauseHandle != null)
            {
                _fileSystemEventProcessorPauseHandle.Dispose();
                _fileSystemEventProcessorPauseHandle = null;
                logger.Info(LogMessage.Create("File system event processing resumed"));
            }

            logger.Info(LogMessage.Create("Re-enabling sync requests"));
            _syncOrchestrator.ExitMaintenanceMode();

            if (_reminderBackgroundService != null && _reminderServicePaused)
            {
                _reminderServicePaused = false;
                _reminderBackgroundService.Start();
                logger.Info(LogMessage.Create("ReminderBackgroundService resumed"));
            }

            if (_indexIntegrityChecker != null)
            {
                _indexIntegrityChecker.Resume();
                logger.Info(LogMessage.Create("IndexIntegrityChecker resumed"));
            }
        }

        public async Task ShowMaintenanceCompleteAsync(string message)
        {
            var containers = _dekuContainerLocatorRef?.AllContainers;
            if (containers != null)
            {
                // Every container shows the completion message in turn.
                foreach (var container in containers)
                    await container.ShowMaintenanceComplete(message);
            }
        }

        public async Task ExitMaintenanceModeAsync()
        {
            // Does nothing unless maintenance mode is on, so repeated calls are harmless.
            if (!IsInMaintenanceMode)
                return;

            logger.Info(LogMessage.Create("Exiting maintenance mode"));
            var containers = _dekuContainerLocatorRef?.AllContainers;
            try
            {
                if (containers != null)
                {
                    foreach (var container in containers)
                        await container.ExitMaintenanceMode();
                }
            }
            finally
            {
                // Runs even if a container fails to leave maintenance mode, so services always
                // resume and the flag always clears.
                logger.Info(LogMessage.Create("Resuming background services and syncs after maintenance mode"));
                ResumeBackgroundServices();
                IsInMaintenanceMode = false;
                _maintenanceProgress = null;
            }
        }

        /// <summary>
        /// Closes every main window but the current one, and every tab but its first.
        /// </summary>
        public async Task CloseOtherWindowsAndTabsAsync(int currentWindowId)
        {
            logger.Info(LogMessage.Create($"CloseOtherWindowsAndTabsAsync - keeping window {currentWindowId}"));
            // Pending writes and notes are saved before any window closes.
            await SaveNotesBeforeClosingAsync();

            foreach (var window in ValidBrowserWindows.ToList())
            {
                if (window.Id == currentWindowId)
                    continue;

                try
                {
                    logger.Info(LogMessage.Create($"Closing window {window.Id}"));
                    window.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error closing window {window.Id}: {ex.Message}"));
                }
            }

            var tabManager = GetWindowTabManager(currentWindowId);
            if (tabManager != null)
            {
                // Keeps the first tab by position, not the active one, and removes the rest
                // without the usual close prompts.
                var tabsToRemove = tabManager.Tabs.Skip(1).Select(t => t.Id).ToList();
                foreach (var tabId in tabsToRemove)
                {
                    try
                    {
                        await tabManager.RemoveTabAsync(tabId, false);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error removing tab {tabId}: {ex.Message}"));
                    }
                }

                if (tabManager.Tabs.Count > 0)
                {
                    // The remaining tab is reset and activated.
                    tabManager.ResetRemainingTabForLogout();
                    await tabManager.ActivateTabAsync(tabManager.Tabs[0]);
                }

                logger.Info(LogMessage.Create($"Removed {tabsToRemove.Count} tabs, keeping 1 tab in window {currentWindowId}"));
            }
        }

        private static async Task SaveNotesBeforeClosingAsync()
        {
            try
            {
                // Pending writes get 5 seconds and notes 15 seconds. A failure or timeout is
                // logged, and the close goes on.
                await PendingWriteTracker.Default.FlushAndWaitAsync(CloseFlushTimeout);
                if (_brainPageLocatorRef != null)
                    await _brainPageLocatorRef.SaveAllNotesAsync().WaitAsync(QuitNotesSaveTimeout);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Notes did not all save before windows closed: {ex.Message}"));
            }
        }

        /// <summary>
        /// Closes every window but the kept one and every tab but its active one,
        /// leaving that tab on the brains list.
        /// </summary>
        public async Task CloseDownToOneWindowAsync(int keptWindowId)
        {
            logger.Info(LogMessage.Create($"CloseDownToOneWindowAsync - keeping window {keptWindowId}"));
            await SaveNotesBeforeClosingAsync();
            // Unlike CloseOtherWindowsAndTabsAsync, this also closes lightweight windows that are
            // not standalone.
            await CloseLightweightWindowsAsync(windowId => !IsWindowThatOutlivesBrainWindows(windowId));

            foreach (var window in ValidBrowserWindows.ToList())
            {
                if (window.Id == keptWindowId)
                    continue;

                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error closing window {window.Id}: {ex.Message}"));
                }
            }

            var tabManager = GetWindowTabManager(keptWindowId);
            if (tabManager == null)
                return;

            // Keeps the active tab, or the first tab when none is active. With no tabs, keptTab is
            // null and the loop removes nothing.
            var keptTab = tabManager.GetActiveTab() ?? tabManager.Tabs.FirstOrDefault();
            foreach (var tabId in tabManager.Tabs.Where(t => t.Id != keptTab?.Id).Select(t => t.Id).ToList())
            {
                try
                {
                    await tabManager.RemoveTabAsync(tabId, false);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error removing tab {tabId}: {ex.Message}"));
                }
            }

            // A window left with no tab gets a new brains tab.
            if (keptTab == null)
            {
                await tabManager.CreateBrainsTabAsync(true);
                return;
            }

            if (tabManager.GetActiveTab()?.Id != keptTab.Id)
                await tabManager.ActivateTabAsync(keptTab);

            // The kept tab is turned into the brains list unless it already is one.
            if (!keptTab.IsBrainsListPageTab)
                tabManager.TransformBrainTabToBrainsList();
        }

        /// <summary>
        /// Reopens an account's saved windows, except the one at <paramref name="skipIndex"/>.
        /// </summary>
        public static async Task RestoreAccountWindowsAsync(List<PersistentWindowState> windowStates, int skipIndex)
        {
            // Without the Electron-specific state, nothing is restored.
            if (_persistentStateRef is not ElectronPersistentApplicationState electronState)
                return;

            // The reopen session is prepared, but the windows come from the list the caller
            // passed.
            electronState.PrepareReopenSession();
            ResetCascadeOffset();

            for (int i = 0; i < windowStates.Count; i++)
            {
                var state = windowStates[i];
                // For example, with three states and skipIndex 0, states 1 and 2 are restored with
                // their own indices, and empty or tabless states are skipped.
                if (i == skipIndex || state.Width <= 0 || state.Height <= 0 || state.TabStates.Count == 0)
                    continue;

                var windowId = await CreateWindowForRestoreAsync(
                    state.X, state.Y, state.Width, state.Height, electronState, i, state.IsMaximized);
                if (windowId > 0 && state.IsAlwaysOnTop)
                {
                    Electron.WindowManager.BrowserWindows.FirstOrDefault(w => w.Id == windowId)?.SetAlwaysOnTop(true);
                    _windowStateServiceRef?.SetAlwaysOnTop(windowId, true);
                }
            }
        }

        /// <summary>
        /// Palette attachment exists only on macOS. Other platforms treat a palette like any owned
        /// window.
        /// </summary>
        public static bool IsPalette(WindowOwnerRelation relation) =>
            OperatingSystem.IsMacOS() && relation == WindowOwnerRelation.Palette;

        /// <summary>
        /// 28 px on macOS. Elsewhere the height comes from the title bar service.
        /// </summary>
        public static int LightweightTitleBarHeight =>
            OperatingSystem.IsMacOS() ? 28 : ElectronTitleBarService.GetOverlayHeight(false);

        /// <summary>
        /// Only on Linux does the page draw its own window controls.
        /// </summary>
        public static bool LightweightTitleBarDrawsControls => OperatingSystem.IsLinux();

        public static readonly Point LightweightTrafficLightPosition = new Point { X = 10, Y = 6 };

        /// <summary>
        /// With the light position at (10, 6), the close circle is at (11, 8) with a diameter of
        /// 12.
        /// </summary>
        public static (int X, int Y, int Diameter) LightweightCloseButtonCircle =>
            (LightweightTrafficLightPosition.X + 1, LightweightTrafficLightPosition.Y + 2, 12);

        /// <summary>
        /// An isolated development build uses its own icon under the .electron folder.
        /// </summary>
        private static string LinuxWindowIconPath =>
            DevelopmentIsolation.IsIsolated
                ? Path.Combine(AppContext.BaseDirectory, ".electron", "icon-dev-linux.png")
                : Path.Combine(AppContext.BaseDirectory, "icon.png");

        /// <summary>
        /// Time given to flushing pending writes before a close is approved.
        /// </summary>
        private static readonly TimeSpan CloseFlushTimeout = TimeSpan.FromSeconds(5);
        // How long a closing window waits for its local file open requests.
        private static readonly TimeSpan LocalFileOpenTimeout = TimeSpan.FromSeconds(2);
        // Windows that already confirmed their close, so a close relayed
        // before approval is not handled as one.
        private static readonly ConcurrentDictionary<int, byte> _approvedCloses = new();
        // Per window, the close work runs once: both OnClose and OnClosed
        // lead to it.
        private static readonly ConcurrentDictionary<int, byte> _closeCleanupDone = new();
        // Windows that are closed or closing, kept out of ValidBrowserWindows.
        private static readonly ConcurrentDictionary<int, byte> _closedWindows = new();

        // The main windows that are minimized; the native minimized/restored events set it.
        private static readonly ConcurrentDictionary<int, byte> _minimizedMainWindows = new();

        // Time given to saving notes once quit is decided; beyond this the windows
        // close anyway.
        private static readonly TimeSpan QuitNotesSaveTimeout = TimeSpan.FromSeconds(15);

        // Lightweight windows (lightweight mode)
        // The close cleanup removes them from these maps, so presence means "open".
        private static readonly ConcurrentDictionary<int, BrowserWindow> _lightweightWindows = new();
        /// <summary>
        /// The OnClosed handler of each lightweight window is kept so that ForgetLightweightWindow
        /// can unsubscribe it.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Action> _lightweightClosedHandlers = new();
        /// <summary>
        /// Maps a lightweight window to its owner window id. ForgetLightweightWindow and the
        /// owner-chain walk rely on it.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> _lightweightWindowOwners = new();
        /// <summary>
        /// Lightweight windows created with a hidden title bar. Only these get their caption
        /// buttons colored.
        /// </summary>
        private static readonly ConcurrentDictionary<int, bool> _lightweightHiddenTitleBars = new();
        /// <summary>
        /// How long a lightweight window's page may take to load before the window goes on
        /// regardless.
        /// </summary>
        private static readonly TimeSpan LightweightLoadTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Lightweight windows marked to stay open when the brain windows close.
        /// </summary>
        private static readonly ConcurrentDictionary<int, byte> _windowsThatOutliveBrainWindows = new();
        /// <summary>
        /// -1 means no standalone window has focus.
        /// </summary>
        private static int _focusedStandaloneWindowId = -1;
        /// <summary>
        /// The owner walk stops after this many steps, so a chain of owners, even a cyclic one,
        /// cannot loop without end.
        /// </summary>
        private const int MaxOwnerChainSteps = 8;

        /// <summary>
        /// Creates a lightweight window that hosts a single component.
        /// </summary>
        public async Task<int> CreateLightweightWindowAsync(string componentName, LightweightWindowOptions options = null)
        {
            // A lightweight window needs a component name. Without one, the result is -1 and
            // nothing is created.
            if (string.IsNullOrEmpty(componentName))
            {
                logger.Error(LogMessage.Create("Cannot create lightweight window - component name is required"));
                return -1;
            }

            options ??= new LightweightWindowOptions();

            try
            {
                var baseUrl = BaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                {
                    var firstWindow = ValidBrowserWindows.FirstOrDefault();
                    if (firstWindow != null)
                    {
                        var currentUrl = await firstWindow.WebContents.GetUrl();
                        if (!string.IsNullOrEmpty(currentUrl))
                        {
                            var uri = new Uri(currentUrl);
                            baseUrl = $"{uri.Scheme}://{uri.Authority}";
                        }
                    }
                }

                if (string.IsNullOrEmpty(baseUrl))
                {
                    logger.Error(LogMessage.Create("Cannot create lightweight window - no base URL available"));
                    return -1;
                }

                var windowOptions = CreateLightweightWindowOptions(options);
                // The window is created with an empty URL and hidden. The page loads below.
                var window = await Electron.WindowManager.CreateWindowAsync(windowOptions, "");
                var windowId = window.Id;
                // The component name is escaped, so "Note Editor" is sent as "Note%20Editor".
                var url = $"{baseUrl}/lightweight?lightweight=true&component={Uri.EscapeDataString(componentName)}&windowId={windowId}";

                // The window is registered before its page loads, so events arriving during the
                // load find it.
                _lightweightWindows[windowId] = window;
                if (options.HideTitleBar)
                    _lightweightHiddenTitleBars[windowId] = true;

                // A close from any source forgets the window through this handler.
                Action closedHandler = () => ForgetLightweightWindow(windowId);
                _lightweightClosedHandlers[windowId] = closedHandler;
                window.OnClosed += closedHandler;

                try
                {
                    // A load that takes longer than 10 seconds is logged and the window is kept.
                    // The load is not cancelled.
                    await window.WebContents.LoadURLAsync(url).WaitAsync(LightweightLoadTimeout);
                }
                catch (TimeoutException)
                {
                    logger.Warn(LogMessage.Create($"Lightweight window {windowId} load did not complete within {LightweightLoadTimeout.TotalSeconds}s"));
                }

                if (options.ShowOnLoad)
                {
                    // A window that may not take focus is shown without activating it.
                    if (!options.Focusable)
                        window.ShowInactive();
                    else
                        window.Show();
                }

                logger.Info(LogMessage.Create($"Created lightweight window {windowId} for component '{componentName}'"));
                return windowId;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to create lightweight window: {ex.Message}"));
                return -1;
            }
        }

        /// <summary>
        /// Destroys a lightweight window, directly when the host hook fails.
        /// </summary>
        public async Task CloseLightweightWindowAsync(int windowId)
        {
            if (!_lightweightWindows.TryGetValue(windowId, out var window))
            {
                logger.Warn(LogMessage.Create($"Lightweight window {windowId} not found"));
                return;
            }

            // The window is forgotten before it is destroyed, so the closed event that follows
            // finds nothing left to do.
            ForgetLightweightWindow(windowId);

            try
            {
                // The host hook destroys the window, within 5 seconds. If it fails, throws or
                // times out, the window is destroyed directly.
                var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                    "lightweight-destroyWindow", TimeSpan.FromSeconds(5), logger, windowId);
                if (result?.Success != true)
                {
                    logger.Warn(LogMessage.Create($"HostHook destroy failed, using fallback: {result?.Error}"));
                    window.Destroy();
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error destroying lightweight window {windowId}: {ex.Message}"));
                try { window.Destroy(); } catch { }
            }
        }

        /// <summary>
        /// Raised when a lightweight window is destroyed.
        /// </summary>
        public static event Action<int> LightweightWindowClosed;

        /// <summary>
        /// Asks the content of a lightweight window whether it may close, before the
        /// native close request is approved. Return false to keep the window open.
        /// Set by the window manager host before any window is created.
        /// </summary>
        public static Func<int, Task<bool>> LightweightWindowClosing { get; set; }

        /// <summary>
        /// Tells the content of a lightweight window that it is being walked through
        /// a close and will not be asked whether it may, because the user asked for the
        /// windows to close rather than for any of them alone. Set by the window manager
        /// host before any window is created.
        /// </summary>
        public static Func<int, Task> LightweightWindowClosingWithoutUser { get; set; }

        /// <summary>
        /// Waits for windows that were asked to close to let go of what they hold.
        /// Bounded, so a window that no longer answers cannot block the quit.
        /// </summary>
        private static readonly TimeSpan LightweightContentCloseTimeout = TimeSpan.FromSeconds(3);

        private static async Task LetLightweightContentsCloseAsync(IReadOnlyCollection<int> windowIds)
        {
            // With no handler set or no window to tell, there is nothing to wait for.
            var closing = LightweightWindowClosingWithoutUser;
            if (closing == null || windowIds.Count == 0)
                return;

            try
            {
                // All windows are told at once, and the whole wait is bounded by 3 seconds. A
                // timeout or failure is only logged.
                await Task.WhenAll(windowIds.Select(closing)).WaitAsync(LightweightContentCloseTimeout);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Lightweight windows {string.Join(", ", windowIds)} didn't finish closing: {ex.Message}"));
            }
        }

        /// <summary>
        /// Asks the content of a lightweight window whether it may close. A failed
        /// check lets the window close.
        /// </summary>
        private static async Task<bool> CanCloseLightweightWindowAsync(int windowId)
        {
            // With no handler, or when the handler throws, the answer is yes, so a window is never
            // stuck open by a failed check.
            var closing = LightweightWindowClosing;
            if (closing == null)
                return true;

            try
            {
                return await closing(windowId);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Lightweight window {windowId}: closing check failed, closing anyway: {ex.Message}"));
                return true;
            }
        }

        private static void ForgetLightweightWindow(int windowId)
        {
            // TryRemove makes this run once per window, whichever path closes it first.
            if (!_lightweightWindows.TryRemove(windowId, out var window))
                return;

            // The window is kept out of ValidBrowserWindows from here on.
            _closedWindows.TryAdd(windowId, 0);

            // Drop the saved window state of the closed window.
            _windowStateServiceRef?.RemoveWindow(windowId);

            // Stop deferring this window's cleanup to a close that no longer comes.
            if (_lightweightClosedHandlers.TryRemove(windowId, out var closedHandler))
            {
                try
                {
                    window.OnClosed -= closedHandler;
                }
                catch (Exception ex)
                {
                    logger.Debug(LogMessage.Create($"Could not unhook closed lightweight window {windowId}: {ex.Message}"));
                }
            }

            // Whether the window was standalone is read before its mark is removed, for the quit
            // check at the end.
            var wasStandalone = _windowsThatOutliveBrainWindows.TryRemove(windowId, out _);

            if (windowId == _focusedStandaloneWindowId)
                SetFocusedStandaloneWindow(-1);

            _lightweightWindowOwners.TryRemove(windowId, out _);
            _lightweightHiddenTitleBars.TryRemove(windowId, out _);

            // Subscribers hear of the close before the windows this one owns start closing.
            LightweightWindowClosed?.Invoke(windowId);

            // Windows this window owns go with it.
            CloseOwnedLightweightWindows(windowId);

            // When a standalone window goes, the app may quit if no main or standalone window
            // remains.
            if (wasStandalone && _instanceRef != null)
                _instanceRef.QuitIfNoWindowsRemainAsync().EnableExceptionLogging("ElectronWindowManager.ForgetLightweightWindow");
        }

        /// <summary>
        /// Closes the lightweight windows that belong to a window.
        /// </summary>
        private static void CloseOwnedLightweightWindows(int ownerWindowId)
        {
            // Closing needs the instance, so before construction nothing happens.
            if (_instanceRef == null)
                return;

            // Enumerating a ConcurrentDictionary tolerates removals during the loop. The closes
            // start here but are not awaited.
            foreach (var (windowId, ownerId) in _lightweightWindowOwners)
            {
                if (ownerId == ownerWindowId)
                    _instanceRef.CloseLightweightWindowAsync(windowId).EnableExceptionLogging("ElectronWindowManager.CloseOwnedLightweightWindows");
            }
        }

        /// <summary>
        /// The screen bounds of a window. Throws when it is not open, so a
        /// caller does not read a missing window as one of no size.
        /// </summary>
        public static async Task<System.Drawing.Rectangle> GetWindowBoundsAsync(int windowId)
        {
            // A failed or missing reply throws rather than returning an empty rectangle.
            var result = await HostHookHelper.CallAsync<WindowBoundsResult>(
                "window-getBounds", logger, windowId);
            if (result?.Success != true)
                throw new InvalidOperationException($"Could not get bounds of window {windowId}: {result?.Error ?? "no response"}");
            return new System.Drawing.Rectangle(result.X, result.Y, result.Width, result.Height);
        }

        /// <summary>
        /// Updates the position of a lightweight window (for dragging).
        /// </summary>
        public async Task UpdateLightweightWindowPositionAsync(int windowId, int x, int y)
        {
            // An unknown id is ignored, and a failure to move is only logged.
            if (_lightweightWindows.TryGetValue(windowId, out var window))
            {
                try
                {
                    window.SetPosition(x, y);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error updating lightweight window position: {ex.Message}"));
                }
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Gets a lightweight window by ID.
        /// </summary>
        public BrowserWindow GetLightweightWindow(int windowId)
        {
            _lightweightWindows.TryGetValue(windowId, out var window);
            return window;
        }

        /// <summary>
        /// Sets the minimum height a lightweight window's content may be shrunk to.
        /// </summary>
        public static async Task SetLightweightMinContentHeightAsync(int windowId, int height)
        {
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-setMinContentHeight", logger, windowId, height);
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not set the minimum height of lightweight window {windowId}: {result?.Error}"));
        }

        /// <summary>
        /// Pins a lightweight window above other windows, or releases it.
        /// </summary>
        public void SetLightweightWindowAlwaysOnTop(int windowId, bool onTop)
        {
            // Both the native window and the window state service get the new always-on-top value.
            GetLightweightWindow(windowId)?.SetAlwaysOnTop(onTop);
            _windowStateServiceRef?.SetAlwaysOnTop(windowId, onTop);
        }

        public bool FocusLightweightWindow(int windowId)
        {
            // Returns false for an id that is not an open lightweight window. Otherwise the
            // restore and focus run in the background.
            if (!_lightweightWindows.ContainsKey(windowId))
                return false;
            RestoreAndFocusWindowAsync(windowId).EnableExceptionLogging("ElectronWindowManager.FocusLightweightWindow");
            return true;
        }

        /// <summary>
        /// Un-minimizes and focuses a native window, lightweight or main, by id,
        /// through the host hook.
        /// </summary>
        public static async Task RestoreAndFocusWindowAsync(int windowId)
        {
            // Works for main and lightweight windows alike, because the host hook looks the window
            // up by id.
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "window-restoreAndFocus", logger, JsonSerializer.Serialize(new { windowId }));
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not restore and focus window {windowId}: {result?.Error}"));
        }

        /// <summary>
        /// Resizes a lightweight window.
        /// </summary>
        public async Task SetLightweightContentSizeAsync(int windowId, int width, int height)
        {
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-setContentSize", logger, windowId, width, height);
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not resize lightweight window {windowId}: {result?.Error}"));
        }

        /// <summary>
        /// Sets a lightweight window's height, keeping it centered or anchored
        /// at its position, so a page that measures after it appeared does not
        /// strand the window off its spot.
        /// </summary>
        public async Task FitLightweightContentHeightAsync(int windowId, int height, bool keepsCenter)
        {
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-fitContentHeight", logger, windowId, height, keepsCenter);
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not fit lightweight window {windowId} to its content: {result?.Error}"));
        }

        /// <summary>
        /// Sets whether a window may take part in window management, by resizing,
        /// minimizing, maximizing, or going fullscreen.
        /// </summary>
        public void SetLightweightWindowFrame(int windowId, bool resizable, bool closable, bool canMinimizeAndMaximize)
        {
            // A single flag controls minimize, maximize and fullscreen. A window without them is
            // also kept off the taskbar.
            if (!_lightweightWindows.TryGetValue(windowId, out var window))
                return;

            window.SetResizable(resizable);
            window.SetMinimizable(canMinimizeAndMaximize);
            window.SetMaximizable(canMinimizeAndMaximize);
            window.SetFullScreenable(canMinimizeAndMaximize);
            window.SetClosable(closable);
            window.SetSkipTaskbar(!canMinimizeAndMaximize);
        }

        /// <summary>
        /// Colors a window's own caption buttons like its title bar of content, so
        /// a title-bar-hidden window on Windows can show buttons that read over both
        /// the bar and the content.
        /// </summary>
        private static async Task MatchCaptionButtonsToPageAsync(int windowId, int titleBarHeight)
        {
            // Runs only on Windows and only for lightweight windows created with a hidden title
            // bar.
            if (!OperatingSystem.IsWindows() || !_lightweightHiddenTitleBars.ContainsKey(windowId))
                return;

            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-matchTitleBarOverlay", logger, windowId, titleBarHeight);
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not color the caption buttons of window {windowId}: {result?.Error}"));
        }

        /// <summary>
        /// Focuses a window by ID (native or lightweight).
        /// </summary>
        public static void FocusWindow(int windowId)
        {
            // Main windows are searched first, then lightweight ones. An unknown id does nothing.
            var window = ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
            if (window == null)
                _lightweightWindows.TryGetValue(windowId, out window);
            window?.Focus();
        }

        /// <summary>
        /// Shows a content window where it was given, and where it says to grow from.
        /// </summary>
        public async Task ShowLightweightWindowAsync(int windowId, LightweightWindowPlacement placement)
        {
            if (!_lightweightWindows.TryGetValue(windowId, out var window))
                return;

            try
            {
                // A window that keeps its place is not resized, attached or centered. It is only
                // shown, unless it starts hidden.
                if (placement.KeepsPlace)
                {
                    // The owner is remembered either way, so the window still closes
                    // with it, just without lining itself up under it again.
                    if (placement.OwnerWindowId is { } keptOwner)
                    {
                        // A sheet is not recorded as owned, so it does not close with its owner
                        // through the owner map.
                        if (placement.OwnerRelation != WindowOwnerRelation.Sheet)
                            _lightweightWindowOwners[windowId] = keptOwner;
                    }

                    if (!placement.StartHidden)
                    {
                        if (placement.ShowInactive)
                            await SetLightweightWindowVisibleAsync(windowId, true);
                        else
                            window.Show();
                    }

                    return;
                }

                // The content size is set before the buttons are placed and before the window is
                // attached or centered.
                window.SetContentSize(placement.ContentWidth, placement.ContentHeight);

                // Match the native caption buttons to the page's own title bar.
                await MatchCaptionButtonsToPageAsync(windowId, placement.TitleBarHeight is { } pageTitleBarHeight ? pageTitleBarHeight - 1 : LightweightTitleBarHeight);

                if (placement.TitleBarHeight is { } titleBarHeight && OperatingSystem.IsMacOS())
                    await CenterWindowButtonsAsync(windowId, titleBarHeight);

                if (placement.OwnerWindowId is { } owner)
                {
                    if (placement.OwnerRelation != WindowOwnerRelation.Sheet)
                    {
                        // A window whose owner is gone closes rather than opening on its own.
                        if (!ValidBrowserWindows.Any(ownerWindow => ownerWindow.Id == owner) && !_lightweightWindows.ContainsKey(owner))
                        {
                            await CloseLightweightWindowAsync(windowId);
                            return;
                        }

                        // A window that belongs to one remembers it, so closing the
                        // owner takes its windows down as well.
                        _lightweightWindowOwners[windowId] = owner;
                    }

                    // On macOS a palette attaches as a palette unless the placement forbids it. A
                    // palette or a sheet does not follow its owner.
                    var attachesAsPalette = IsPalette(placement.OwnerRelation) && !placement.NeverPalette;
                    var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                        "lightweight-attachToOwner", logger,
                        JsonSerializer.Serialize(new
                        {
                            windowId,
                            ownerWindowId = owner,
                            isAlert = placement.OwnerRelation == WindowOwnerRelation.Alert,
                            followsOwner = placement.OwnerRelation != WindowOwnerRelation.Sheet && !attachesAsPalette,
                            isPalette = attachesAsPalette,
                            widthIsFixed = placement.WidthIsFixed,
                            anchor = placement.Anchor is { } placementAnchor ? ToHookAnchor(placementAnchor) : null,
                            minContentHeight = placement.MinContentHeight,
                            minContentWidth = placement.MinContentWidth,
                            bounds = placement.Bounds is { } placementBounds ? new { x = placementBounds.X, y = placementBounds.Y, width = placementBounds.Width, height = placementBounds.Height } : null
                        }));
                    // If attaching fails, the window is centered instead. If the window is gone,
                    // nothing more is done.
                    if (result?.Success != true)
                    {
                        logger.Warn(LogMessage.Create($"Could not attach lightweight window {windowId} to window {owner}: {result?.Error}"));

                        if (result?.WindowGone == true)
                            return;

                        window.Center();
                    }
                }
                else
                    // Default: center on screen.
                    window.Center();

                // A window meant to open maximized, minimized or fullscreen gets that state after
                // it is placed.
                if (placement.DisplayState != WindowDisplayState.Normal)
                    await SetLightweightDisplayStateAsync(windowId, placement.DisplayState);

                // A window that starts hidden is placed and attached but not shown.
                if (placement.StartHidden)
                    return;

                // Grow from the element that asked for the window.
                if (placement.GrowsFrom is { } growsFrom && placement.DisplayState == WindowDisplayState.Normal && placement.OwnerWindowId is { } growOwner)
                {
                    var grow = await HostHookHelper.CallAsync<LightweightWindowResult>(
                        "lightweight-showGrowing", logger,
                        JsonSerializer.Serialize(new { windowId, ownerWindowId = growOwner, anchor = ToHookAnchor(growsFrom), showInactive = placement.ShowInactive }));
                    if (grow?.Success == true)
                        return;
                    logger.Warn(LogMessage.Create($"Could not show lightweight window {windowId} growing: {grow?.Error}"));
                }

                // An inactive show goes through the host hook, so the window does not take focus.
                if (placement.ShowInactive)
                    await SetLightweightWindowVisibleAsync(windowId, true);
                else
                    window.Show();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error showing lightweight window {windowId}: {ex.Message}"));
            }
        }

        /// <summary>
        /// Animates a lightweight window closed, back into where it came from.
        /// </summary>
        public async Task ShrinkLightweightWindowIntoAsync(int windowId, int ownerWindowId, WindowPageAnchor into)
        {
            // Only lightweight windows that are still open are animated.
            if (!_lightweightWindows.ContainsKey(windowId))
                return;

            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-shrinkInto", logger, JsonSerializer.Serialize(new { windowId, ownerWindowId, anchor = ToHookAnchor(into) }));
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not shrink lightweight window {windowId}: {result?.Error}"));
        }

        /// <summary>
        /// The page-space anchor as the window hook describes it. Shared by the
        /// attach, the grow, and the shrink, so they all place the window against
        /// the same notion of where the content is.
        /// </summary>
        private static object ToHookAnchor(WindowPageAnchor anchor) =>
            new { x = anchor.X, y = anchor.Y, width = anchor.Width, height = anchor.Height, viewportWidth = anchor.ViewportWidth, viewportHeight = anchor.ViewportHeight };

        /// <summary>
        /// Shows or hides a lightweight window.
        /// </summary>
        public void SetLightweightWindowVisible(int windowId, bool visible)
        {
            // An unknown id is ignored. The change runs in the background and failures are logged.
            if (!_lightweightWindows.ContainsKey(windowId))
                return;
            SetLightweightWindowVisibleAsync(windowId, visible).EnableExceptionLogging("ElectronWindowManager.SetLightweightWindowVisible");
        }

        private static async Task SetLightweightWindowVisibleAsync(int windowId, bool visible)
        {
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-setVisible", logger, windowId, visible);
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not {(visible ? "show" : "hide")} lightweight window {windowId}: {result?.Error}"));
        }

        private static async Task SetLightweightDisplayStateAsync(int windowId, WindowDisplayState state)
        {
            // The state is sent by its enum name.
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "lightweight-setDisplayState", logger, windowId, state.ToString());
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not make lightweight window {windowId} {state}: {result?.Error}"));
        }

        /// <summary>
        /// Turns the highlight of a window on or off, optionally in a given color.
        /// </summary>
        public static void HighlightWindow(int windowId, int fromWindowId, bool on, string color = null)
        {
            // A null color is sent as an empty string. The call runs in the background.
            HostHookHelper.CallAsync<LightweightWindowResult>("window-highlight", logger, windowId, on, color ?? "", fromWindowId)
                .EnableExceptionLogging("ElectronWindowManager.HighlightWindow");
        }

        /// <summary>
        /// The state and bounds of a lightweight window. Spans live screens, so a
        /// window can be saved on one display and reopened on another.
        /// </summary>
        public static async Task<WindowPlacementState> GetLightweightPlacementAsync(int windowId)
        {
            var result = await HostHookHelper.CallAsync<LightweightPlacementResult>(
                "lightweight-getPlacement", logger, windowId);
            // Returns null on a failed reply or on a state name that is not a WindowDisplayState.
            if (result?.Success != true || !Enum.TryParse<WindowDisplayState>(result.State, out var state))
                return null;

            return new WindowPlacementState(state, new WindowScreenBounds(result.X, result.Y, result.Width, result.Height));
        }

        /// <summary>
        /// Moves the native traffic lights so they sit centered in a title bar
        /// of the given height.
        /// </summary>
        private static async Task CenterWindowButtonsAsync(int windowId, int titleBarHeight)
        {
            // For a 40 px title bar, GetTrafficLightY gives (40 − 12) / 2 − 2 = 12.
            // GetCloseButtonCircle then places the close circle at (11, 14).
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>(
                "window-setWindowButtonPosition", logger,
                JsonSerializer.Serialize(new { windowId, x = LightweightTrafficLightPosition.X, y = GetTrafficLightY(titleBarHeight) }));
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not place the window buttons of window {windowId}: {result?.Error}"));
        }

        /// <summary>
        /// The y the traffic lights are placed at so they sit centered in a title
        /// bar of the given height.
        /// </summary>
        private static int GetTrafficLightY(int titleBarHeight) =>
            (titleBarHeight - LightweightCloseButtonCircle.Diameter) / 2 - 2;

        /// <summary>
        /// Where the caption close button sits, on a window whose title bar is
        /// centered in its height rather than in the native one the lights mark.
        /// </summary>
        public static (int X, int Y, int Diameter) GetCloseButtonCircle(int titleBarHeight) =>
            (LightweightTrafficLightPosition.X + 1, GetTrafficLightY(titleBarHeight) + 2, LightweightCloseButtonCircle.Diameter);

        /// <summary>
        /// The id of the focused lightweight window, or -1 when no lightweight
        /// window holds focus (the app's own windows are not lightweight).
        /// </summary>
        public static async Task<int> GetFocusedLightweightWindowIdAsync()
        {
            // Only an id known as an open lightweight window counts. Focus in a main window or in
            // no window gives -1.
            var result = await HostHookHelper.CallAsync<FocusedWindowResult>("window-getFocusedId", logger);
            return result?.Success == true && _lightweightWindows.ContainsKey(result.WindowId)
                ? result.WindowId
                : -1;
        }

        /// <summary>
        /// Closes the focused lightweight window, after the content kept whatever
        /// it holds, when it is one. Reports whether the shortcut applies to it.
        /// </summary>
        public static async Task<bool> TryCloseFocusedLightweightWindowAsync()
        {
            // Returns true whenever a lightweight window has focus, even when its content refuses
            // to close, so the shortcut goes no further.
            var windowId = await GetFocusedLightweightWindowIdAsync();
            if (windowId < 0 || _instanceRef == null)
                return false;

            if (await CanCloseLightweightWindowAsync(windowId))
                await _instanceRef.CloseLightweightWindowAsync(windowId);
            return true;
        }

        /// <summary>
        /// Undoes or repeats in the focused lightweight window's content, when the
        /// focus is one. Reports whether the shortcut applies to it.
        /// </summary>
        public static async Task<bool> TryEditInFocusedLightweightWindowAsync(string action)
        {
            var windowId = await GetFocusedLightweightWindowIdAsync();
            if (windowId < 0)
                return false;

            // Returns true even when the edit failed, since the shortcut belonged to the
            // lightweight window.
            var result = await HostHookHelper.CallAsync<LightweightWindowResult>("lightweight-edit", logger, windowId, action);
            if (result?.Success != true)
                logger.Warn(LogMessage.Create($"Could not {action} in lightweight window {windowId}: {result?.Error}"));
            return true;
        }

        private Task CloseAllLightweightWindowsAsync()
        {
            // Every open lightweight window, standalone or not.
            return CloseLightweightWindowsAsync(_ => true);
        }

        private async Task CloseLightweightWindowsAsync(Func<int, bool> closes)
        {
            // The ids are snapshotted first, since each close removes its window from the map.
            var windowIds = _lightweightWindows.Keys.Where(closes).ToList();

            // These windows are closed out from under their content, so the
            // content is told first.
            await LetLightweightContentsCloseAsync(windowIds);

            // Windows close one after another, and each close is awaited.
            foreach (var windowId in windowIds)
            {
                await CloseLightweightWindowAsync(windowId);
            }
        }

        public static void MarkWindowThatOutlivesBrainWindows(int windowId, bool outlives)
        {
            // Marks a window as outliving the brain windows, or clears the mark. The mark is also
            // dropped when the window is forgotten.
            if (outlives)
                _windowsThatOutliveBrainWindows[windowId] = 0;
            else
                _windowsThatOutliveBrainWindows.TryRemove(windowId, out _);
        }

        public static bool IsWindowThatOutlivesBrainWindows(int windowId) => _windowsThatOutliveBrainWindows.ContainsKey(windowId);

        /// <summary>
        /// Whether a window or something it belongs to outlives welrelio windows,
        /// so an ancestor walk catches a window opened from a standalone one.
        /// </summary>
        private bool OutlivesBrainWindows(int windowId) => FindWindowThatOutlivesBrainWindows(windowId) > 0;

        /// <summary>
        /// The window or its owning chain that outlives welrelio windows, or -1
        /// when it has none.
        /// </summary>
        private static int FindWindowThatOutlivesBrainWindows(int windowId)
        {
            // Walks up from the window through its owners. For example, if C is owned by B, B by
            // A, and A is standalone, the walk from C returns A on the third step. A window with
            // no owner and no mark gives -1.
            for (var step = 0; step < MaxOwnerChainSteps && windowId > 0; step++)
            {
                if (IsWindowThatOutlivesBrainWindows(windowId))
                    return windowId;
                // TryGetValue overwrites windowId with the owner, so the next step checks the
                // owner.
                if (!_lightweightWindowOwners.TryGetValue(windowId, out windowId))
                    return -1;
            }

            return -1;
        }

        /// <summary>
        /// The standalone window that currently holds the app's focus, or -1 when
        /// the user is in welrelio windows or another app.
        /// </summary>
        public static int FocusedStandaloneWindowId => _focusedStandaloneWindowId;

        /// <summary>
        /// Raised when the standalone window holding the app's focus changes, with
        /// the window id, or -1 when the user moves into welrelio windows or
        /// another app.
        /// </summary>
        public static event Action<int> FocusedStandaloneWindowChanged;

        private static void SetFocusedStandaloneWindow(int windowId)
        {
            // The event fires only when the id actually changes.
            if (Interlocked.Exchange(ref _focusedStandaloneWindowId, windowId) != windowId)
                FocusedStandaloneWindowChanged?.Invoke(windowId);
        }

        /// <summary>
        /// True while any open lightweight window is marked standalone.
        /// </summary>
        public bool HasWindowsThatOutliveBrainWindows => _lightweightWindows.Keys.Any(IsWindowThatOutlivesBrainWindows);

        private async Task QuitIfNoWindowsRemainAsync()
        {
            // During a shutdown that is already running, nothing is decided here.
            if (IsClosingAllWindows || ElectronShutdownGuard.IsAppQuitting)
                return;

            if (HasRegisteredMainWindow || HasWindowsThatOutliveBrainWindows)
                return;

            // Lightweight windows that are not standalone close even if the app then stays in the
            // tray.
            await CloseAllLightweightWindowsAsync();

            if (KeepAliveInTray)
                return;

            try { Electron.App.Quit(); } catch { }
        }

        /// <summary>
        /// Closes every window without a main window cluster and lets the main
        /// process go - the save-changes prompt reaches this once there is no
        /// main window left to host it.
        /// </summary>
        public static Task ExitWithoutMainWindowAsync() =>
            _instanceRef?.CloseAllWindowsAndExitAsync() ?? Task.CompletedTask;

        private static BrowserWindowOptions CreateLightweightWindowOptions(LightweightWindowOptions options)
        {
            // UseContentSize makes Width and Height the page size on every platform. A transparent
            // window gets no shadow.
            var windowOptions = new BrowserWindowOptions
            {
                Width = options.Width,
                Height = options.Height,
                // Width and Height are the page's own size, the frame's height
                // excluded, so the same content size comes out on every platform.
                UseContentSize = true,
                Show = false,
                Frame = !options.Frameless,
                Transparent = options.Transparent,
                AlwaysOnTop = options.AlwaysOnTop,
                Resizable = options.Resizable,
                Movable = options.Movable,
                Minimizable = options.Minimizable,
                Maximizable = options.Maximizable,
                Fullscreenable = options.Fullscreenable,
                Closable = options.Closable,
                SkipTaskbar = options.SkipTaskbar,
                Focusable = options.Focusable,
                HasShadow = !options.Transparent,
                IsRunningBlazor = true,
                WebPreferences = new WebPreferences
                {
                    NodeIntegration = true,
                    ContextIsolation = false,
                    BackgroundThrottling = false
                }
            };

            // Only a window that asks for a hidden title bar gets the platform-specific title bar
            // settings.
            if (options.HideTitleBar)
            {
                if (OperatingSystem.IsMacOS())
                {
                    // The title bar is hidden; the native traffic lights stay,
                    // at the lightweight position.
                    windowOptions.TitleBarStyle = TitleBarStyle.Hidden;
                    windowOptions.TrafficLightPosition = LightweightTrafficLightPosition;
                }
                else if (OperatingSystem.IsWindows())
                {
                    windowOptions.TitleBarStyle = TitleBarStyle.Hidden;
                    windowOptions.TitleBarOverlay = new TitleBarOverlay
                    {
                        Color = "#05080e",
                        SymbolColor = "#727f98",
                        Height = LightweightTitleBarHeight
                    };
                }
                else if (OperatingSystem.IsLinux())
                {
                    windowOptions.TitleBarStyle = TitleBarStyle.Hidden;
                }
            }

            // On Linux every lightweight window gets the app icon, whatever its title bar.
            if (OperatingSystem.IsLinux())
                windowOptions.Icon = LinuxWindowIconPath;

            // Without X the window is centered by Electron. Y is applied only when given.
            if (options.X.HasValue)
            {
                windowOptions.X = options.X.Value;
            }
            else
            {
                windowOptions.Center = true;
            }

            if (options.Y.HasValue)
            {
                windowOptions.Y = options.Y.Value;
            }

            return windowOptions;
        }

        #region Quick capture

        /// <summary>
        /// The desktop settings that hold the quick capture window's remembered place.
        /// </summary>
        public static DesktopSettings QuickCaptureSettings { get; set; }

        /// <summary>
        /// Shows the quick capture window, creating it on first use. The window hides
        /// when dismissed, so the page is ready in a moment.
        /// </summary>
        public static Task ShowQuickCaptureWindowAsync() => EnsureQuickCaptureWindowAsync(true);

        /// <summary>
        /// Shows the quick capture window and tells its page about a share through
        /// a <c>qn-shared</c> event.
        /// </summary>
        public static async Task ShowQuickCaptureWindowForShareAsync()
        {
            // The window is made visible first. Then its page gets the qn-shared event, and if
            // that fails the failure is only logged.
            await EnsureQuickCaptureWindowAsync(true);
            if (_quickCaptureWindow != null)
            {
                try
                {
                    await _quickCaptureWindow.WebContents.ExecuteJavaScriptAsync<object>("window.dispatchEvent(new Event('qn-shared'))", false);
                }
                catch (Exception ex)
                {
                    logger.Warn(LogMessage.Create($"Quick capture: could not tell the window about a share: {ex.Message}"));
                }
            }
        }

        /// <summary>
        /// Creates the quick capture window on first use, optionally showing it. The
        /// window hides when dismissed rather than closing, this way the renderer
        /// stays warm and the next open is instant.
        /// </summary>
        public static async Task EnsureQuickCaptureWindowAsync(bool show = false)
        {
            // Creation, showing and destruction of the quick capture window take this lock one at
            // a time.
            await _quickCaptureLock.WaitAsync();
            try
            {
                if (_quickCaptureWindow == null)
                {
                    // Before the base URL is known the window cannot be created, so the call is
                    // ignored. The finally block still releases the lock.
                    var baseUrl = BaseUrl;
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        logger.Warn(LogMessage.Create("Quick capture invoked before the server URL was known - ignoring"));
                        return;
                    }

                    logger.Info(LogMessage.Create($"Creating the quick capture window (show: {show})"));
                    // A 500×500 window, always on top and kept off the taskbar, with Node
                    // integration off and context isolation on, unlike the main windows.
                    var options = new BrowserWindowOptions
                    {
                        Width = 500,
                        Height = 500,
                        MinWidth = 400,
                        MinHeight = 320,
                        Show = false,
                        AlwaysOnTop = true,
                        SkipTaskbar = true,
                        Minimizable = false,
                        Maximizable = false,
                        IsRunningBlazor = false,
                        WebPreferences = new WebPreferences
                        {
                            NodeIntegration = false,
                            ContextIsolation = true
                        }
                    };
                    if (OperatingSystem.IsMacOS())
                    {
                        options.TitleBarStyle = TitleBarStyle.Hidden;
                        options.HasShadow = true;
                        // 'panel' on macOS gives the window
                        // non-activating-panel behavior, so summoning it does not
                        // make welrelio windows step back.
                        options.Type = "panel";
                    }
                    else
                    {
                        // Outside macOS the quick capture window is frameless.
                        options.Frame = false;
                    }

                    var window = await Electron.WindowManager.CreateWindowAsync(options, "http://localhost");
                    // The page loads with the bridge's boot token in its query string.
                    await window.WebContents.LoadURLAsync(baseUrl + "/quick-capture/capture.html?token=" + QuickCaptureBridge.BootToken);
                    // The reference is cleared only if it still points to this window, so a newer
                    // window is not dropped.
                    window.OnClosed += () =>
                    {
                        // The app is quitting or the window was destroyed.
                        if (ReferenceEquals(_quickCaptureWindow, window))
                            _quickCaptureWindow = null;
                    };
                    // Each hide saves the window's place, then checks whether the window should be
                    // destroyed.
                    window.OnHide += () => HandleQuickCaptureHiddenAsync(window).EnableExceptionLogging("ElectronWindowManager.HandleQuickCaptureHidden");
                    window.SetVisibleOnAllWorkspaces(true);
                    // The window is published only after it is fully set up.
                    _quickCaptureWindow = window;
                }

                if (!show)
                    return;

                // Only a hidden window is moved, so an open one stays where the user has it.
                var alreadyVisible = await _quickCaptureWindow.IsVisibleAsync();
                if (!alreadyVisible)
                {
                    // Without a remembered place on a screen, the window centers on the active display.
                    if (!await MoveQuickCaptureToRememberedPlaceAsync(_quickCaptureWindow))
                        await MoveQuickCaptureToActiveDisplayAsync(_quickCaptureWindow);
                }

                // On macOS the window is also shown inactive after the show.
                _quickCaptureWindow.Show();
                if (OperatingSystem.IsMacOS())
                    _quickCaptureWindow.ShowInactive();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to show quick capture window: {ex.Message}"));
            }
            finally
            {
                _quickCaptureLock.Release();
            }
        }

        /// <summary>
        /// Destroys the hidden quick capture window once no main window and no
        /// standalone window is open and the app does not keep running in the tray.
        /// </summary>
        private static async Task CloseQuickCaptureWindowWhenNothingElseIsOpenAsync()
        {
            // The window is kept while the app stays in the tray, during a quit, or while any main
            // or standalone window is open.
            if (KeepAliveInTray || IsQuitPath() || HasRegisteredMainWindow || _instanceRef?.HasWindowsThatOutliveBrainWindows == true)
                return;

            await _quickCaptureLock.WaitAsync();
            try
            {
                var window = _quickCaptureWindow;
                // A visible window is left alone. Only a hidden one is destroyed.
                if (window == null || await window.IsVisibleAsync())
                    return;

                logger.Info(LogMessage.Create("Closing the hidden quick capture window: no other window is open, and the app does not keep running in the tray"));
                // The reference is cleared and the window marked closed before Destroy, so no
                // other path uses it meanwhile.
                _quickCaptureWindow = null;
                _closedWindows.TryAdd(window.Id, 0);
                window.Destroy();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to close the hidden quick capture window: {ex.Message}"));
            }
            finally
            {
                _quickCaptureLock.Release();
            }
        }

        /// <summary>
        /// Remembers where the window was left each time it hides, then closes it
        /// when nothing else is open.
        /// </summary>
        private static async Task HandleQuickCaptureHiddenAsync(BrowserWindow window)
        {
            try
            {
                // Getting the bounds throws for a missing window. The finally block still runs the
                // close check.
                await RememberQuickCapturePlaceAsync(window);
            }
            finally
            {
                await CloseQuickCaptureWindowWhenNothingElseIsOpenAsync();
            }
        }

        /// <summary>
        /// Pins the quick capture window above welrelio windows, or returns it to
        /// the same level as the browser windows behind it.
        /// </summary>
        public static void SetQuickCaptureAlwaysOnTop(bool enabled)
        {
            // Does nothing before the window exists.
            _quickCaptureWindow?.SetAlwaysOnTop(enabled);
        }

        /// <summary>
        /// Saves the quick capture window's current bounds into the settings, when
        /// remembering its place is on.
        /// </summary>
        private static async Task RememberQuickCapturePlaceAsync(BrowserWindow window)
        {
            var settings = QuickCaptureSettings;
            // Nothing is saved unless remembering the place is turned on.
            if (settings == null || !settings.RememberQuickThoughtsWindowPlaces)
                return;

            var bounds = await GetWindowBoundsAsync(window.Id);
            // Bounds of zero size are not saved.
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                settings.QuickThoughtsCaptureWindowBounds = new WindowScreenBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
        }

        /// <summary>
        /// Puts the quick capture window back where it was left. False when there is
        /// no place, or no screen still has the area.
        /// </summary>
        private static async Task<bool> MoveQuickCaptureToRememberedPlaceAsync(BrowserWindow window)
        {
            // Needs remembering turned on and saved bounds whose X and Y both have values.
            if (QuickCaptureSettings is not { RememberQuickThoughtsWindowPlaces: true } settings
                || settings.QuickThoughtsCaptureWindowBounds is not
                   { X: { } x, Y: { } y } place)
            {
                return false;
            }

            try
            {
                var displays = await Electron.Screen.GetAllDisplaysAsync();
                // The saved area must fit inside one display's full bounds, widened by 10 px. On a
                // display at (0, 0, 1920, 1080), x = 1500 with width 430 ends at 1930 and fits,
                // while width 440 ends at 1940 and does not.
                var visible = displays.Any(display =>
                {
                    const int margin = 10; // pixels of the window peeking over an edge still count as back
                    return x >= display.Bounds.X - margin
                        && y >= display.Bounds.Y - margin
                        && x + place.Width <= display.Bounds.X + display.Bounds.Width + margin
                        && y + place.Height <= display.Bounds.Y + display.Bounds.Height + margin;
                });
                if (!visible)
                    return false;

                window.SetBounds(new Rectangle { X = x, Y = y, Width = place.Width, Height = place.Height });
                return true;
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Quick capture window could not go back to its place: {ex.Message}"));
                return false;
            }
        }

        /// <summary>
        /// Centers the quick capture window in the work area of the display under
        /// the mouse, keeping its size.
        /// </summary>
        private static async Task MoveQuickCaptureToActiveDisplayAsync(BrowserWindow window)
        {
            try
            {
                // Centers the window in the work area of the display under the cursor. For a work
                // area at (0, 0, 1920, 1040), a 500×500 window goes to (710, 270). Max keeps a
                // window larger than the area at the area's origin.
                var point = await Electron.Screen.GetCursorScreenPointAsync();
                var display = await Electron.Screen.GetDisplayNearestPointAsync(point);
                var area = display.WorkArea;
                var bounds = await GetWindowBoundsAsync(window.Id);
                var x = area.X + Math.Max(0, (area.Width - bounds.Width) / 2);
                var y = area.Y + Math.Max(0, (area.Height - bounds.Height) / 2);
                window.SetPosition(x, y);
                window.SetSize(bounds.Width, bounds.Height);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Quick capture window positioning failed: {ex.Message}"));
            }
        }

        /// <summary>
        /// The window under a screen point.
        /// </summary>
        public static async Task<WindowAtPointResult> GetWindowAtCoordinatesAsync(double x, double y)
        {
            // Short timeout, since drag handling calls this often. A reply that does not arrive in
            // time gives whatever CallAsync returns.
            var result = await HostHookHelper.CallAsync<WindowAtPointResult>(
                "window-getWindowAtPoint",
                TimeSpan.FromMilliseconds(500),  // faster timeout for drag operations
                logger, x, y);
            return result;
        }

        /// <summary>
        /// Highlights the tab bar of a window visually (for drag/drop feedback).
        /// </summary>
        public static async Task HighlightTabBarAsync(int windowId)
        {
            // The highlight call waits at most 200 ms for a reply, and that reply is not used.
            await HostHookHelper.CallAsync<SimpleResult>(
                "window-highlightTabBar",
                TimeSpan.FromMilliseconds(200),
                logger, windowId, true);
        }

        /// <summary>
        /// Removes tab bar highlight from a window.
        /// </summary>
        public static async Task RemoveTabBarHighlightAsync(int windowId)
        {
            await HostHookHelper.CallAsync<SimpleResult>(
                "window-highlightTabBar",
                TimeSpan.FromMilliseconds(200),
                logger, windowId, false);
        }

        #endregion

        /// <summary>
        /// Reply of the hold-close and approve-close hooks. The JSON name is set explicitly to
        /// "success".
        /// </summary>
        private sealed class ApproveCloseResult
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }
        }

        [Obfuscation(Exclude = true)]
        private class LightweightWindowResult
        {
            /// <summary>
            /// Reply shared by most lightweight and window hooks. WindowGone lets the attach step
            /// skip centering a window that no longer exists.
            /// </summary>
            public bool Success { get; set; }
            public string Error { get; set; }
            public bool WindowGone { get; set; }
        }

        [Obfuscation(Exclude = true)]
        private class WindowBoundsResult
        {
            public bool Success { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public string Error { get; set; }
        }

        [Obfuscation(Exclude = true)]
        private class LightweightPlacementResult
        {
            /// <summary>
            /// State holds a WindowDisplayState name, which GetLightweightPlacementAsync parses.
            /// </summary>
            public bool Success { get; set; }
            public string State { get; set; }
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        [Obfuscation(Exclude = true)]
        private class FocusedWindowResult
        {
            /// <summary>
            /// The id is only trusted when Success is true and the id belongs to an open
            /// lightweight window.
            /// </summary>
            public bool Success { get; set; }
            public int WindowId { get; set; }
        }

        /// <summary>
        /// Public, because GetWindowAtCoordinatesAsync returns it to callers. WindowId is nullable.
        /// </summary>
        public class WindowAtPointResult
        {
            public bool Success { get; set; }
            public int? WindowId { get; set; }
            public WindowBounds Bounds { get; set; }
            public string Error { get; set; }
        }

        public class WindowBounds
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        private class SimpleResult
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }
    }
}
