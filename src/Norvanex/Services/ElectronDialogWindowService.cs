#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deku.Services;
using Deku.Services.Platform;
using ElectronNET.API;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Shows <see cref="HostedDialogRequest"/>s in their own Electron windows, each taken from a spare
/// window loaded ahead of time.  When no window can be shown, the caller gets null and shows the
/// dialog in the page.
/// </summary>
public class ElectronDialogWindowService : IDialogWindowService
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronDialogWindowService");
    private static readonly ConcurrentDictionary<string, DialogWindow> _dialogWindows = new();
    private static readonly SemaphoreSlim _showLock = new(1, 1);
    private static readonly object _spareLock = new();
    private static Spare? _readySpare;
    private static bool _creatingSpare;
    private static int _pendingSpareWindowId = -1;
    private static int _lastTakenSpareWindowId = -1;
    private static TaskCompletionSource<Spare>? _spareWaiter;
    private static readonly TimeSpan PrewarmDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SpareLoadTimeout = TimeSpan.FromSeconds(10);
    private readonly ElectronWindowManager _windowManager;

    /// <summary>
    /// True while dialogs are routed to Electron windows.  Shared by every instance of the service.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }
    private static bool _isEnabled = true;
    private readonly ElectronCircuitContext _circuitContext;
    private readonly TabState _tabState;
    private readonly VulcanShared.Control.BrainPageLocator _brainPageLocator;

    /// <summary>
    /// A tab's dialogs closed because its page went pending with recovery, waiting to be shown in the
    /// page once recovery succeeds and dropped if it does not.
    /// The tab keeps its Guid through recovery, so it is this Guid that matches them up afterwards.
    /// </summary>
    private static readonly Dictionary<Guid, List<ClosedInRecovery>> _toReopen = new();

    /// <summary>
    /// Long enough for a page to run recovery and show the dialog again, not long enough for a dialog
    /// to pop back without the person knowing what brought it back.
    /// </summary>
    private static readonly TimeSpan ReopenWithin = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A page's dialog window going with the page, remembered so the page can show it again once
    /// recovery succeeds.
    /// </summary>
    private sealed record ClosedInRecovery(HostedDialogRequest Request, Guid BrainId, DateTime ClosedUtc);

    public ElectronDialogWindowService(
        ElectronWindowManager windowManager,
        ElectronCircuitContext circuitContext,
        TabState tabState,
        VulcanShared.Control.BrainPageLocator brainPageLocator)
    {
        _windowManager = windowManager;
        _circuitContext = circuitContext;
        _tabState = tabState;
        _brainPageLocator = brainPageLocator;
    }

    static ElectronDialogWindowService()
    {
        ElectronWindowManager.LightweightWindowClosing =
            windowId => GetShownIn(windowId)?.CanUserCloseAsync() ?? Task.FromResult(true);
        ElectronWindowManager.LightweightWindowClosingWithoutUser =
            windowId => GetShownIn(windowId)?.CanCloseAsync(false) ?? Task.CompletedTask;
        ElectronWindowManager.LightweightWindowClosed += windowId =>
        {
            foreach (var (requestId, dialogWindow) in _dialogWindows)
            {
                if (dialogWindow.WindowId == windowId && _dialogWindows.TryRemove(requestId, out _))
                    dialogWindow.Request.Complete();
            }
            lock (_spareLock)
            {
                if (_pendingSpareWindowId == windowId)
                    _pendingSpareWindowId = -1;
                if (_readySpare?.WindowId == windowId)
                    _readySpare = null;
            }
        };
    }

    /// <summary>The id of the dialog shown in this window, or null if it shows none.</summary>
    public static string? GetRequestIdShownIn(int windowId) =>
        _dialogWindows.FirstOrDefault(kvp => kvp.Value.WindowId == windowId && !kvp.Value.Request.IsCompleted).Key;

    /// <summary>The open dialog shown in this window, if any.  It decides whether the window may close.</summary>
    private static DialogWindow? GetShownIn(int windowId) =>
        _dialogWindows.Values.FirstOrDefault(dialogWindow =>
            dialogWindow.WindowId == windowId && !dialogWindow.Request.IsCompleted);

    public static DialogWindow? GetDialogWindow(string requestId) =>
        string.IsNullOrEmpty(requestId) ? null : _dialogWindows.TryGetValue(requestId, out var dialogWindow) ? dialogWindow : null;

    /// <summary>
    /// Opens the request in a window of its own, or brings forward the same single-instance dialog when
    /// it is already open.  Null when the dialog is to be shown in the page.
    /// </summary>
    public async Task<HostedDialogRequest?> ShowAsync(HostedDialogRequest request)
    {
        var ownerWindowId = await GetOwnerWindowIdAsync();
        if (ownerWindowId <= 0)
            return null;
        var ownerTabId = request.Spec.OutlivesBrainWindows ? Guid.Empty : GetOwnerTabId(ownerWindowId);
        var tabWindowId = ownerWindowId;
        if (ownerTabId == Guid.Empty && !request.Spec.OutlivesBrainWindows)
        {
            // When the owner window is itself a dialog window that hides with its tab, the new dialog
            // belongs to that dialog's tab.
            var open = _dialogWindows.Values.FirstOrDefault(open =>
                open.WindowId == ownerWindowId && open.Request.Spec.HidesWithOwnerTab && !open.Request.IsCompleted);
            if (open is not null)
            {
                ownerTabId = open.OwnerTabId;
                tabWindowId = open.TabWindowId;
            }
        }
        await _showLock.WaitAsync();
        try
        {
            if (request.IsSingleInstance)
            {
                var match = _dialogWindows
                    .FirstOrDefault(kvp =>
                        kvp.Value.Request.IsSameDialogAs(request)
                        && kvp.Value.WindowId > 0
                        && !kvp.Value.IsClosing
                        && (request.Spec.Instances != DialogInstances.OneSharedByAllTabs || kvp.Value.OwnerWindowId == ownerWindowId));
                var open = match.Value;
                if (open is not null && request.Spec.ClosesWithOwnerTab)
                {
                    if (open.TabWindowId != tabWindowId || open.OwnerTabId != ownerTabId)
                    {
                        try { await open.CanCloseAsync(false); }
                        catch (Exception error)
                        {
                            // Still close it: it is reopened over the other tab.
                            logger.Warn(LogMessage.Create($"{open.Request.ContentType.Name} failed while closing to reopen over another tab: {error.Message}"));
                        }
                        if (_dialogWindows.TryRemove(match.Key, out _))
                            open.Request.Complete();
                        await _windowManager.CloseLightweightWindowAsync(open.WindowId);
                        open = null;
                    }
                }
                if (open is not null
                    && (!open.IsShown || request.Spec.HidesWithOwnerTab
                        || _windowManager.FocusLightweightWindow(open.WindowId)))
                {
                    open.Request.UpdateParameters(request.Parameters);
                    return open.Request;
                }
            }
            var requestId = Guid.NewGuid().ToString("N");
            var dialogWindow = new DialogWindow(request, ownerWindowId, ownerTabId, tabWindowId)
            {
                OwnerOutlivesBrainWindows = ElectronWindowManager.IsWindowThatOutlivesBrainWindows(ownerWindowId),
            };
            _dialogWindows[requestId] = dialogWindow;
            var shown = await ShowInSpareAsync(dialogWindow, requestId)
                        || await ShowInSpareAsync(dialogWindow, requestId);
            // A spare ready for the next dialog.
            _ = EnsureSpareAsync(_windowManager);
            if (!shown)
            {
                // No spare window took the dialog twice over: it is shown in the page instead.
                _dialogWindows.TryRemove(requestId, out _);
                logger.Warn(LogMessage.Create($"Could not open a window for {request.ContentType.Name}; showing it in the page"));
                return null;
            }
            var windowId = dialogWindow.WindowId;
            request.BringToFront = () =>
            {
                if (dialogWindow.IsShown)
                    _windowManager.FocusLightweightWindow(windowId);
            };
            request.HighlightWindow = (on, color) => ElectronWindowManager.HighlightWindow(windowId, ownerWindowId, on, color);
            FollowOwner(dialogWindow);
            return request;
        }
        finally
        {
            _showLock.Release();
        }
    }

    /// <summary>
    /// Puts a dialog in a window that is already open: sized, framed, and told to load the dialog.
    /// A spare that does not respond is closed, and false is returned.
    /// </summary>
    private async Task<bool> ShowInSpareAsync(DialogWindow dialogWindow, string requestId)
    {
        var spare = await TakeSpareAsync(_windowManager);
        if (spare is null)
            return false;
        var spec = dialogWindow.Request.Spec;
        await _windowManager.SetLightweightContentSizeAsync(spare.WindowId, spec.WindowWidth, spec.WindowHeight ?? 640);
        _windowManager.SetLightweightWindowFrame(
            spare.WindowId, spec.WindowResizable, spec.IsWindowClosable, spec.WindowCanMinimizeAndMaximize);
        dialogWindow.WindowId = spare.WindowId;
        ElectronWindowManager.MarkWindowThatOutlivesBrainWindows(spare.WindowId, spec.OutlivesBrainWindows);
        if (await spare.Assign(requestId))
            return true;
        logger.Warn(LogMessage.Create($"Spare dialog window {spare.WindowId} did not respond; trying another"));
        ElectronWindowManager.MarkWindowThatOutlivesBrainWindows(spare.WindowId, false);
        dialogWindow.WindowId = -1;
        await _windowManager.CloseLightweightWindowAsync(spare.WindowId);
        return false;
    }

    /// <summary>
    /// The window ready for the next dialog: the one made in the background, or -- if none has loaded
    /// yet -- the one being made now, waited for for up to ten seconds.  Null if none arrived.
    /// </summary>
    private static async Task<Spare?> TakeSpareAsync(ElectronWindowManager windowManager)
    {
        Task<Spare> next;
        lock (_spareLock)
        {
            if (_readySpare is not null)
            {
                var spare = _readySpare;
                _readySpare = null;
                _lastTakenSpareWindowId = spare.WindowId;
                return spare;
            }
            next = (_spareWaiter ??= new TaskCompletionSource<Spare>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
        }
        _ = EnsureSpareAsync(windowManager);
        try
        {
            return await next.WaitAsync(SpareLoadTimeout);
        }
        catch (TimeoutException)
        {
            // The pending spare never reported back: stop waiting and close it, so the next one
            // starts fresh.
            int stale;
            lock (_spareLock)
            {
                // Only ours to abandon: a spare that shows up later is kept as the ready one.
                if (ReferenceEquals(_spareWaiter?.Task, next))
                    _spareWaiter = null;
                stale = _pendingSpareWindowId;
                _pendingSpareWindowId = -1;
            }
            if (next.IsCompletedSuccessfully)
                return next.Result;
            if (stale > 0)
            {
                logger.Warn(LogMessage.Create($"Spare dialog window {stale} never loaded; closing it"));
                await windowManager.CloseLightweightWindowAsync(stale);
            }
            return null;
        }
    }

    /// <summary>Shortly after startup there is a window waiting before anything asks for a dialog.</summary>
    public static async Task PrewarmAsync(ElectronWindowManager windowManager)
    {
        try
        {
            await Task.Delay(PrewarmDelay);
            await EnsureSpareAsync(windowManager);
        }
        catch (Exception error)
        {
            logger.Warn(LogMessage.Create("Could not pre-load a dialog window: " + error.Message));
        }
    }

    /// <summary>Starts a window ahead of the next dialog, if there is not already one waiting.</summary>
    private static async Task EnsureSpareAsync(ElectronWindowManager windowManager)
    {
        lock (_spareLock)
        {
            if (_creatingSpare || _pendingSpareWindowId > 0 || _readySpare is not null)
                return;
            _creatingSpare = true;
        }
        var windowId = -1;
        var again = false;
        try
        {
            windowId = await windowManager.CreateLightweightWindowAsync(
                "DialogWindowHost",
                new LightweightWindowOptions
                {
                    Height = 640,
                    Closable = true,
                    AlwaysOnTop = false,
                    Focusable = true,
                    ShowOnLoad = false,
                    HideTitleBar = true,
                });
        }
        finally
        {
            lock (_spareLock)
            {
                _creatingSpare = false;
                // Only a window nothing has claimed yet, and that is still open, becomes the pending spare.
                if (windowId > 0)
                {
                    if (_readySpare?.WindowId != windowId && _lastTakenSpareWindowId != windowId
                        && windowManager.GetLightweightWindow(windowId) is not null)
                        _pendingSpareWindowId = windowId;
                }
                // The new window was already handed to a waiting dialog before its creation returned:
                // start the next spare.
                again = windowId > 0 && _lastTakenSpareWindowId == windowId && _readySpare is null
                    && _pendingSpareWindowId <= 0 && !ElectronShutdownGuard.IsAppQuitting;
            }
        }
        if (again)
            await EnsureSpareAsync(windowManager);
    }

    /// <summary>
    /// Called once a spare window has loaded: hands it to a dialog waiting for one, or keeps it ready
    /// for the next.
    /// </summary>
    public static void RegisterSpare(int windowId, Func<string, Task<bool>> assign)
    {
        var spare = new Spare(windowId, assign);
        TaskCompletionSource<Spare>? waiting;
        lock (_spareLock)
        {
            if (_pendingSpareWindowId == windowId)
                _pendingSpareWindowId = -1;
            waiting = _spareWaiter;
            _spareWaiter = null;
            if (waiting is not null)
                _lastTakenSpareWindowId = windowId;
            else
                _readySpare = spare;
        }
        waiting?.TrySetResult(spare);
    }

    /// <summary>
    /// Closes the dialog window when its owner tab no longer shows the owner's Brain or stops being
    /// active, and hides it while its owner is behind another window.
    /// </summary>
    private void FollowOwner(DialogWindow dialogWindow)
    {
        var tabManager = dialogWindow.Request.Spec.ClosesWithOwnerTab && dialogWindow.OwnerTabId != Guid.Empty
            ? _windowManager.GetWindowTabManager(dialogWindow.TabWindowId)
            : null;
        var hidesWithTab = dialogWindow.Request.Spec.HidesWithOwnerTab && tabManager is not null;
        var hidesWithWindow = (hidesWithTab && !dialogWindow.Request.Spec.StaysShownWithInactiveOwnerTab)
                              || dialogWindow.IsPalette;
        if (tabManager is null && !hidesWithWindow)
            return;
        var ownerBrainId = tabManager?.Tabs.FirstOrDefault(tab => tab.Id == dialogWindow.OwnerTabId)?.BrainId;
        var closing = 0;
        void onTabActivated(object? _, Guid __) => FollowOwner();
        void onTabsChanged(object? _, EventArgs __) => FollowOwner();
        void onMainWindowEvent(int _) => FollowOwner();
        if (tabManager is not null)
        {
            tabManager.OnTabActivated += onTabActivated;
            tabManager.OnTabsChanged += onTabsChanged;
        }
        if (hidesWithWindow)
        {
            ElectronWindowManager.MainWindowFocused += onMainWindowEvent;
            ElectronWindowManager.MainWindowMinimizedChanged += onMainWindowEvent;
            dialogWindow.FollowOwner = FollowOwner;
            dialogWindow.IsOwnerBehind = () => hidesWithTab && tabManager!.ActiveTabId != dialogWindow.OwnerTabId
                                                 // Another window than the tab's window has the focus.
                                                 || (ElectronWindowManager.LastFocusedWindowId is var focused
                                                     && focused > 0 && focused != dialogWindow.TabWindowId)
                                                 // A palette whose Brain window is minimized.
                                                 || (dialogWindow.IsPalette
                                                     && ElectronWindowManager.IsMainWindowMinimized(dialogWindow.TabWindowId));
        }
        _ = dialogWindow.Request.Completion.ContinueWith(_ =>
        {
            if (tabManager is not null)
            {
                tabManager.OnTabActivated -= onTabActivated;
                tabManager.OnTabsChanged -= onTabsChanged;
            }
            ElectronWindowManager.MainWindowFocused -= onMainWindowEvent;
            ElectronWindowManager.MainWindowMinimizedChanged -= onMainWindowEvent;
        }, TaskScheduler.Default);

        // Apply the owner's current state right away.
        FollowOwner();

        void FollowOwner()
        {
            if (dialogWindow.Request.IsCompleted || dialogWindow.IsClosing)
                return;
            if (tabManager is not null)
            {
                var brainStillShown = tabManager.Tabs.FirstOrDefault(tab => tab.Id == dialogWindow.OwnerTabId)?.BrainId == ownerBrainId;
                var tabActive = tabManager.ActiveTabId == dialogWindow.OwnerTabId;
                if (!brainStillShown || (!tabActive && !hidesWithTab))
                {
                    if (Interlocked.Exchange(ref closing, 1) == 1)
                        return;
                    logger.Info(LogMessage.Create($"Closing {dialogWindow.Request.ContentType.Name}: tab {dialogWindow.OwnerTabId} is no longer active in window {dialogWindow.TabWindowId}, or no longer shows brain {ownerBrainId}"));
                    CloseForOwnerTabAsync(dialogWindow).EnableExceptionLogging("ElectronDialogWindowService.FollowOwner");
                    return;
                }
            }
            if (hidesWithWindow)
                SetHiddenWithOwner(dialogWindow, dialogWindow.IsOwnerBehind!());
        }
    }

    private void SetHiddenWithOwner(DialogWindow dialogWindow, bool hidden)
    {
        // Decided and applied under one lock, so the guard is between the check and the act.
        lock (dialogWindow)
        {
            if (!dialogWindow.IsShown || dialogWindow.IsHiddenWithOwner == hidden)
                return;
            dialogWindow.IsHiddenWithOwner = hidden;
            _windowManager.SetLightweightWindowVisible(dialogWindow.WindowId, !hidden);
        }
    }

    /// <summary>
    /// Closes this dialog's window, optionally shrinking it into the link anchor on the owner page
    /// first.  The shrink runs while the dialog decides whether it can close.
    /// </summary>
    public async Task CloseAsync(HostedDialogRequest request, Task<WindowPageAnchor?>? shrinkInto = null)
    {
        var dialogWindow = _dialogWindows.Values.FirstOrDefault(open => ReferenceEquals(open.Request, request));
        if (dialogWindow is not null && !request.IsCompleted)
            await CloseForOwnerTabAsync(dialogWindow, shrinkInto);
    }

    /// <summary>
    /// Closes the open dialogs that close with the given tab, optionally only those of one content type.
    /// </summary>
    public Task CloseTabDialogsAsync(Guid tabId, Type? contentType = null)
    {
        var dialogWindows = GetOpenTabDialogs(tabId)
            .Where(dialogWindow => contentType is null || dialogWindow.Request.ContentType == contentType)
            .ToList();
        // With the circuit gone the page is being recovered: remember the dialogs so the recovered
        // page can show them again.
        if (_circuitContext.IsClosed)
            ReopenLater(tabId, dialogWindows);
        return Task.WhenAll(dialogWindows.Select(dialogWindow => CloseForOwnerTabAsync(dialogWindow)));
    }

    /// <summary>
    /// True if a dialog that stays shown while its tab is inactive is open on this tab.
    /// </summary>
    public static bool HasWindowShownWithInactiveTab(Guid tabId) =>
        _dialogWindows.Values.Any(open =>
            open.OwnerTabId == tabId && open.Request.Spec.StaysShownWithInactiveOwnerTab && !open.Request.IsCompleted);

    /// <summary>The tab a tab-tracking dialog window belongs to, if that is what the window is.</summary>
    public static Guid? GetTabOfDialogWindow(int windowId)
    {
        var dialogWindow = _dialogWindows.Values.FirstOrDefault(open =>
            open.WindowId == windowId && !open.Request.IsCompleted);
        return dialogWindow is { } && dialogWindow.Request.Spec.ClosesWithOwnerTab
               && dialogWindow.OwnerTabId != Guid.Empty
            ? dialogWindow.OwnerTabId
            : null;
    }

    /// <summary>The open dialogs that close with the given tab.</summary>
    public IReadOnlyList<DialogWindow> GetOpenTabDialogs(Guid tabId) =>
        _dialogWindows.Values.Where(dialogWindow =>
            dialogWindow.Request.Spec.ClosesWithOwnerTab && dialogWindow.OwnerTabId == tabId
                                                         && !dialogWindow.Request.IsCompleted).ToList();

    /// <summary>
    /// Remembers the given tab's dialogs as closed by its page's recovery, so the recovered page can
    /// hand them back.  The closings themselves are the caller's.
    /// </summary>
    public void ReopenLater(Guid tabId, DialogWindow dialogWindow) => ReopenLater(tabId, [dialogWindow]);

    public void ReopenLater(Guid tabId, IEnumerable<DialogWindow> dialogWindows)
    {
        var now = DateTime.UtcNow;
        var pending = false;
        lock (_toReopen)
        {
            ForgetExpiredLocked(now);
            foreach (var dialogWindow in dialogWindows)
            {
                if (!dialogWindow.Request.Spec.ReopensAfterRecovery)
                    continue;
                var brainId = GetTabBrainId(dialogWindow);
                // Dialogs without a Brain, or hidden with their tab, are not kept.
                if (brainId == Guid.Empty || dialogWindow.Request.Spec.HidesWithOwnerTab)
                    continue;
                if (!_toReopen.TryGetValue(tabId, out var list))
                    _toReopen[tabId] = list = new List<ClosedInRecovery>();
                // A close can be asked for more than once; each request is remembered once.
                if (list.Any(closed => ReferenceEquals(closed.Request, dialogWindow.Request)))
                    continue;
                list.Add(new ClosedInRecovery(dialogWindow.Request, brainId, now));
                dialogWindow.IsClosing = true;
                pending = true;
                logger.Info(LogMessage.Create($"{dialogWindow.Request.ContentType.Name} will show again in tab {tabId}, whose page is being recovered"));
            }
        }
        // If recovery got there first, the page is already open: show the dialogs now.
        if (pending && _brainPageLocator.GetByTabId(tabId) is { } page)
            page.InvokeOnPageAsync(() => { page.ReopenRecoveredTabDialogs(); return Task.CompletedTask; }).EnableExceptionLogging("ElectronDialogWindowService.ReopenLater");
    }

    /// <summary>True if the tab's page went pending and its dialogs have not yet been shown again.</summary>
    public bool HasDialogsToReopen(Guid tabId)
    {
        lock (_toReopen)
        {
            ForgetExpiredLocked(DateTime.UtcNow);
            return _toReopen.ContainsKey(tabId);
        }
    }

    private static void ForgetExpiredLocked(DateTime now)
    {
        if (_toReopen.Count == 0)
            return;
        foreach (var tabId in _toReopen.Keys.ToList())
        {
            var list = _toReopen[tabId];
            list.RemoveAll(closed => now - closed.ClosedUtc >= ReopenWithin);
            if (list.Count == 0)
                _toReopen.Remove(tabId);
        }
    }

    /// <summary>The requests to show again in a recovered page: those closed for the same Brain, not too long ago.</summary>
    public IReadOnlyList<HostedDialogRequest> TakeDialogsToReopen(Guid tabId, Guid brainId)
    {
        var now = DateTime.UtcNow;
        lock (_toReopen)
        {
            if (!_toReopen.Remove(tabId, out var list))
                return Array.Empty<HostedDialogRequest>();
            return list.Where(closed => closed.BrainId == brainId && now - closed.ClosedUtc < ReopenWithin)
                .Select(closed => closed.Request).ToList();
        }
    }

    /// <summary>WelreLio a dialog's tab showed -- the recovery it belongs to shows the same Brain.</summary>
    private Guid GetTabBrainId(DialogWindow dialogWindow) =>
        _windowManager.GetWindowTabManager(dialogWindow.TabWindowId)
            ?.Tabs.FirstOrDefault(tab => tab.Id == dialogWindow.OwnerTabId)?.BrainId ?? Guid.Empty;

    private async Task CloseForOwnerTabAsync(DialogWindow dialogWindow, Task<WindowPageAnchor?>? shrinkInto = null)
    {
        dialogWindow.IsClosing = true;
        // Without an anchor to shrink into, the window is hidden at once.
        if (shrinkInto is null)
            SetHiddenWithOwner(dialogWindow, true);
        var shrinking = ShrinkIntoAsync(dialogWindow, shrinkInto);
        try { await dialogWindow.CanCloseAsync(false); }
        catch (Exception error)
        {
            // Still close it.
            logger.Warn(LogMessage.Create($"{dialogWindow.Request.ContentType.Name} failed while closing with its tab: {error.Message}"));
        }
        await shrinking;
        await _windowManager.CloseLightweightWindowAsync(dialogWindow.WindowId);
    }

    /// <summary>Shrinks the dialog into the page's link anchor as it closes; failure still closes the window.</summary>
    private async Task ShrinkIntoAsync(DialogWindow dialogWindow, Task<WindowPageAnchor?>? shrinkInto)
    {
        if (shrinkInto is null)
            return;
        try
        {
            if (await shrinkInto is { } anchor)
                await _windowManager.ShrinkLightweightWindowIntoAsync(
                    dialogWindow.WindowId, dialogWindow.OwnerWindowId, anchor);
        }
        catch (Exception error)
        {
            logger.Warn(LogMessage.Create($"{dialogWindow.Request.ContentType.Name} could not shrink as it closed: {error.Message}"));
        }
    }

    /// <summary>The pool tab a pool view shows (it opens its pages there), else the window's active tab.</summary>
    private Guid GetOwnerTabId(int ownerWindowId)
    {
        if (_circuitContext.IsInitialized && _circuitContext.IsPoolView && _tabState.TabId != Guid.Empty)
            return _tabState.TabId;
        return _windowManager.GetWindowTabManager(ownerWindowId)?.ActiveTabId ?? Guid.Empty;
    }

    /// <summary>
    /// The window a dialog opens over: the circuit's own window, or else the focused one.
    /// </summary>
    private async Task<int> GetOwnerWindowIdAsync()
    {
        if (_circuitContext.IsInitialized && _circuitContext.WindowId > 0)
            return _circuitContext.WindowId;

        var focused = await ElectronWindowManager.GetFocusedWindowAsync(true);
        return focused?.Id ?? -1;
    }

    /// <summary>One open dialog: the request shown in it and the window showing it, once that window is ready.</summary>
    public sealed class DialogWindow
    {
        /// <summary>Set while a close decision is being made.</summary>
        private int _isDeciding;

        public DialogWindow(HostedDialogRequest request, int ownerWindowId, Guid ownerTabId, int tabWindowId)
        {
            Request = request;
            OwnerWindowId = ownerWindowId;
            OwnerTabId = ownerTabId;
            TabWindowId = tabWindowId;
        }

        public HostedDialogRequest Request { get; }
        public int OwnerWindowId { get; }
        /// <summary>The tab that owns the dialog.</summary>
        public Guid OwnerTabId { get; }
        /// <summary>The main window of the tab (the dialog's owner window may be a headless pool).</summary>
        public int TabWindowId { get; }
        public int WindowId { get; set; } = -1;
        public Func<bool, Task<bool>>? ClosingHandler { get; set; }
        public bool IsShown { get; set; }
        public bool IsClosing { get; set; }
        /// <summary>True if the owner window is one that outlives welreLio windows.</summary>
        public bool OwnerOutlivesBrainWindows { get; init; }
        /// <summary>True for a window showing a palette.</summary>
        public bool IsPalette =>
            ElectronWindowManager.IsPalette(Request.Spec.OwnerRelation) && !OwnerOutlivesBrainWindows;
        /// <summary>True while the window is hidden because its owner is behind.</summary>
        public bool IsHiddenWithOwner { get; set; }

        /// <summary>Applies the owner's current state to this window again.</summary>
        public Action? FollowOwner { get; set; }

        /// <summary>True while the window's owner is behind another window.</summary>
        public Func<bool>? IsOwnerBehind { get; set; }

        /// <summary>True when the window is closable and the dialog agrees to close.</summary>
        public async Task<bool> CanUserCloseAsync() => Request.Spec.IsWindowClosable && await CanCloseAsync(canStayOpen: true);

        /// <summary>Asks the page whether the window may close and remembers a positive answer.</summary>
        public async Task<bool> CanCloseAsync(bool canStayOpen)
        {
            if (Interlocked.Exchange(ref _isDeciding, 1) == 1)
                return false;
            try
            {
                if (ClosingHandler is not null && !await ClosingHandler(canStayOpen))
                    return false;
                IsClosing = true;
                return true;
            }
            finally
            {
                Volatile.Write(ref _isDeciding, 0);
            }
        }
    }

    /// <summary>A dialog window made ahead of time, waiting for the next dialog.</summary>
    private sealed record Spare(int WindowId, Func<string, Task<bool>> Assign);
}
