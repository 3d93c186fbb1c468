using Bunit;
using Deku.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Core;
using TheBrain.Sys;
using Venus.Controls.Dialogs;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>
/// The window jobs through the started program: windows opened by its window manager, their pages shown as the
/// windows would show them, the results read in the Electron stand-in and the program's layout file.
/// Each test closes the windows it opened; the program's first window stays.
/// </summary>
public class WindowsTests
{
    /// <summary>
    /// One program for every test here; Lazy runs the first-window load once, and a failed load
    /// stays failed for the run.
    /// </summary>
    private static readonly Lazy<Task<StartedProgram>> Loaded = new(LoadFirstWindowAsync);

    /// <summary>
    /// The program with its first window loaded as the Electron host loads it: its page, and its first tab's view,
    /// which runs the start-up checks and restores the window. The host keeps them open for the whole run.
    /// </summary>
    private static async Task<StartedProgram> LoadFirstWindowAsync()
    {
        var program = await StartedProgram.StartAsync();
        var first = await WaitForAsync(() => Electron.WindowManager.BrowserWindows.FirstOrDefault(IsFirst));
        // Its own id, as the host's only window at start: other tests' stand-in windows may be listed before it.
        new ProgramWindow(program).Show($"/?windowId={first.Id}");
        var view = await WaitForAsync(() => ViewsOf(first.Id).FirstOrDefault(v => v.Visible));
        new ProgramWindow(program).Show(PathOf(view.Url));
        var state = program.Services.GetRequiredService<ElectronPersistentApplicationState>();
        // Ready only once the app is initialized and the window has no tab restore pending; state
        // is returned only as a non-null result for WaitForAsync.
        await WaitForAsync(() => program.Services.GetRequiredService<DekuStateManager>().IsAppFullyInitializedAndReady
            && !state.IsWindowPendingTabRestore(first.Id) ? state : null);
        return program;
    }

    /// <summary>The window that Program's Electron ready callback made: it loads the program's own address.</summary>
    private static BrowserWindow FirstWindow => Electron.WindowManager.BrowserWindows.First(IsFirst);
    /// <summary>
    /// Matched on the exact address; a window loading any other address, query included, is not the
    /// first.
    /// </summary>
    private static bool IsFirst(BrowserWindow window) => window.Url != null && window.Url == ElectronWindowManager.BaseUrl;
    private static string PathOf(string? url) => new Uri(url!).PathAndQuery;
    /// <summary>
    /// Only pooled views, which are the tab views; a web embed's native view is not pooled.
    /// </summary>
    private static IEnumerable<WebView> ViewsOf(int windowId) => Electron.HostHook.Views.Values.Where(v => v.Pooled && v.WindowId == windowId);
    private static T Get<T>(StartedProgram program) where T : notnull => program.Services.GetRequiredService<T>();

    /// <summary>
    /// Six hex digits from a new Guid keep names apart across runs, e.g. "Physics " then six
    /// digits; tests check the name with StartsWith.
    /// </summary>
    private static Task<Guid> CreateBrainAsync(StartedProgram program, string name) =>
        Get<TheBrain.Client.BrainStore>(program).CreateBrainAsync(Get<VulcanClientInfo>(program).UserId, name + " " + Guid.NewGuid().ToString("N")[..6]);

    /// <summary>A window that the window manager opened, with its page (WindowPage) shown and its first tab active.</summary>
    internal sealed class OpenWindow(BrowserWindow window, ProgramWindow page, IRenderedComponent<App> shown, ElectronWindowTabManager tabs) : IAsyncDisposable
    {
        public BrowserWindow Window => window;
        public ProgramWindow Page => page;
        public IRenderedComponent<App> Shown => shown;
        public ElectronWindowTabManager Tabs => tabs;
        public int Id => window.Id;

        public async ValueTask DisposeAsync()
        {
            window.Close();
            var manager = Get<ElectronWindowManager>(page.Program);
            // Waits until the manager has dropped the window's tab manager, so the page's
            // components go only after the close has been handled.
            await WaitForAsync(() => manager.GetWindowTabManager(window.Id) == null ? window : null);
            // Its components go as the circuit does.
            await page.DisposeComponentsAsync();
            // Focus goes back to the first window, so the next test starts from it.
            FirstWindow.Focus();
        }
    }

    internal static async Task<OpenWindow> OpenWindowAsync(string route)
    {
        var program = await Loaded.Value;
        var manager = Get<ElectronWindowManager>(program);
        var id = await manager.CreateNewWindowInternalAsync(null, null, null, null, route);
        var window = Electron.WindowManager.BrowserWindows.Single(w => w.Id == id);
        var page = new ProgramWindow(program);
        var shown = page.Show(PathOf(window.Url));
        await WaitForAsync(() => ViewsOf(id).FirstOrDefault(v => v.Visible));
        return new OpenWindow(window, page, shown, manager.GetWindowTabManager(id));
    }

    private static async Task CloseWindowsOpenedSince(HashSet<int> before)
    {
        foreach (var window in Electron.WindowManager.BrowserWindows.Where(w => !before.Contains(w.Id)))
            window.Close();
        // Done once the app state lists no window beyond those in before; Result does not block,
        // as every caller has already awaited Loaded.
        await WaitForAsync(() => Get<ElectronPersistentApplicationState>(Loaded.Value.Result).GetRegisteredWindowIds().All(before.Contains) ? before : null);
        FirstWindow.Focus();
    }

    [Fact]
    public async Task AWindowOpensWithItsTabsEachShownInAViewOfItsOwn()
    {
        var program = await Loaded.Value;
        var brainId = await CreateBrainAsync(program, "Physics");
        await using var window = await OpenWindowAsync("/brains");
        var brainTab = await window.Tabs.CreateTabFromRouteAsync($"/brain/{brainId}", true);

        Assert.True(window.Window.IsVisible);
        Assert.Equal(brainTab.Id, window.Tabs.ActiveTabId);
        Assert.StartsWith("Physics", brainTab.BrainName);
        // The toolbar renders asynchronously; its two tabs are the /brains tab and the brain tab.
        window.Shown.WaitForAssertion(() => Assert.Equal(2, window.Shown.FindAll(".window-toolbar .tab").Count));
        var views = ViewsOf(window.Id).ToList();
        Assert.Equal(2, views.Count);
        var shown = Assert.Single(views, v => v.Visible);
        Assert.Equal(Get<ElectronGlobalWebViewPoolManager>(program).GetSlotForTab(brainTab.Id).BrowserViewId.ToString(), shown.Id);
        Assert.Contains($"windowId={window.Id}", shown.Url);
        // The window takes the page's colour scheme from its probe (light: bUnit's JS answers false).
        window.Shown.WaitForAssertion(() => Assert.False(window.Page.Services.GetRequiredService<Venus.VenusSession>().IsDark ?? true));
    }

    [Fact]
    public async Task ATabMovesToAnotherWindowWithItsView()
    {
        var program = await Loaded.Value;
        var route = $"/brain/{await CreateBrainAsync(program, "Chemistry")}";
        await using var source = await OpenWindowAsync(route);
        await using var target = await OpenWindowAsync("/brains");
        var tab = await source.Tabs.CreateTabFromRouteAsync(route, true);
        // Taken before the move, because the same view is expected to end up in the target window
        // rather than a new one.
        var view = Get<ElectronGlobalWebViewPoolManager>(program).GetSlotForTab(tab.Id).BrowserViewId;

        Assert.True(await source.Page.Services.GetRequiredService<ICrossWindowTabService>().TransferTabAsync(tab, source.Id, target.Id));

        Assert.DoesNotContain(source.Tabs.Tabs, t => t.Id == tab.Id);
        Assert.Equal(tab.Id, target.Tabs.ActiveTabId);
        var moved = Electron.HostHook.Views[view.ToString()];
        Assert.Equal(target.Id, moved.WindowId);
        Assert.True(moved.Visible);
    }

    [Fact]
    public async Task EachAccountsWindowsAndTabsAreParkedWhenAnotherSignsInAndComeBackWhenItSignsInAgain()
    {
        var program = await Loaded.Value;
        var accounts = Get<AccountSwitchService>(program);
        var tabs = Get<ElectronWindowManager>(program).GetWindowTabManager(FirstWindow.Id);
        var before = Electron.WindowManager.BrowserWindows.Select(w => w.Id).ToHashSet();
        var local = await CreateBrainAsync(program, "Garden");
        await tabs.CreateTabFromRouteAsync($"/brain/{local}", true);
        try
        {
            Assert.True((await accounts.SignInAsync("ann", "pw", FirstWindow.Id)).Success);
            var ann = Get<VulcanClientInfo>(program).UserId;
            // The thought id is new; it is only checked to come back as the tab's active thought.
            var (brainId, thoughtId) = (await CreateBrainAsync(program, "Biology"), Guid.NewGuid());
            await tabs.CreateTabFromRouteAsync($"/brain/{brainId}/{thoughtId}", true);
            var other = await CreateBrainAsync(program, "Zoology");
            await using (await OpenWindowAsync($"/brain/{other}"))
            {
                // Saved on a debounce once the tabs change, as ann's layout: both windows.
                await WaitForAsync(() => Get<DesktopSettings>(program).GetPersistentApplicationState(ann) is { Count: 2 } s
                    && s.SelectMany(w => w.TabStates).Any(t => t.ActiveThoughtId == thoughtId) ? s : null);

                // The test expects no stored layout for cleo, and ann's brain tabs to leave the
                // kept window.
                Assert.False((await accounts.SignInAsync("cleo", "pw", FirstWindow.Id)).LayoutRestored);
                Assert.DoesNotContain(tabs.Tabs, t => t.BrainId == brainId);

                Assert.True((await accounts.SignInAsync("ann", "pw", FirstWindow.Id)).LayoutRestored);
            }
            // The kept window takes one of ann's windows, a window reopens with the other.
            var reopened = Electron.WindowManager.BrowserWindows.Single(w => !before.Contains(w.Id) && !w.IsClosed && w.Url?.Contains("?windowId=") == true);
            using var page = new ProgramWindow(program);
            page.Show(PathOf(reopened.Url));
            var reopenedTabs = Get<ElectronWindowManager>(program).GetWindowTabManager(reopened.Id);
            // Its tabs are restored after its page loads, so it is polled until a brain tab
            // appears.
            await WaitForAsync(() => reopenedTabs.Tabs.Any(t => t.BrainId != Guid.Empty) ? reopenedTabs : null);
            var all = tabs.Tabs.Concat(reopenedTabs.Tabs).ToList();
            Assert.Contains(all, t => t.BrainId == brainId && t.TabState.ActiveThoughtId == thoughtId);
            Assert.Contains(all, t => t.BrainId == other);

            // Signing out brings back the local user's layout, with the Garden tab that was parked
            // at the first sign-in.
            await accounts.SignOutAsync(FirstWindow.Id);
            Assert.Contains(tabs.Tabs, t => t.BrainId == local);
        }
        finally
        {
            // Runs even when an assertion fails, so the next test starts as the local user with
            // only the windows it had.
            await accounts.SignOutAsync(FirstWindow.Id);
            await CloseWindowsOpenedSince(before);
        }
    }

    [Fact]
    public async Task ADialogOpensInAWindowOfItsOwnShowsItsContentAndCloses()
    {
        await using var owner = await OpenWindowAsync("/brains");
        // Result reaches ClosingContent as its parameter; the width of 400 is checked later
        // against the spare window's bounds.
        var request = new HostedDialogRequest(typeof(ClosingContent), new HostedDialogSpec { WindowWidth = 400, WindowHeight = 300 },
            new Dictionary<string, object> { ["Result"] = "done" });

        var showing = owner.Page.Services.GetRequiredService<IDialogWindowService>().ShowAsync(request);
        // The spare window's page (DialogWindowHost) reports in once it has loaded, and takes the dialog.
        var spare = await WaitForAsync(() => Electron.WindowManager.BrowserWindows.LastOrDefault(w => !w.IsClosed
            && w.Url?.Contains("DialogWindowHost") == true && ElectronDialogWindowService.GetRequestIdShownIn(w.Id) == null));
        var host = new ProgramWindow(owner.Page.Program);
        var shown = host.Show(PathOf(spare.Url));
        Assert.Same(request, await showing.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.NotNull(ElectronDialogWindowService.GetRequestIdShownIn(spare.Id));
        Assert.Equal(400, spare.Bounds.Width);

        shown.WaitForElement("button.close-content").Click();
        Assert.Equal("done", await request.Completion.WaitAsync(TimeSpan.FromSeconds(5)));
        await WaitForAsync(() => spare.IsClosed ? spare : null);
        await host.DisposeComponentsAsync();
    }

    /// <summary>Dialog content that closes its host with its result.</summary>
    public sealed class ClosingContent : Microsoft.AspNetCore.Components.ComponentBase
    {
        [Microsoft.AspNetCore.Components.CascadingParameter] public IDialogHost Host { get; set; } = null!;
        [Microsoft.AspNetCore.Components.Parameter] public string Result { get; set; } = null!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "close-content");
            builder.AddAttribute(2, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Host.Close(Result)));
            builder.CloseElement();
        }
    }

    [Fact]
    public async Task ClosingTheLastTab()
    {
        var brainId = await CreateBrainAsync(await Loaded.Value, "Geology");
        await using var window = await OpenWindowAsync($"/brain/{brainId}");
        var tabs = window.Tabs;
        var brainTab = Assert.Single(tabs.Tabs);

        // The last brain tab turns into the brains list, and can be reopened.
        await tabs.RemoveTabAsync(brainTab.Id);
        // Removing the only brain tab leaves one brains-list tab in its place rather than an empty
        // window.
        Assert.True(Assert.Single(tabs.Tabs).IsBrainsListPageTab);
        Assert.True(tabs.CanReopenClosedTab);
        var reopened = await tabs.ReopenClosedTabAsync();
        Assert.Equal(brainId, reopened.BrainId);

        // The last brains-list tab closes the window.
        await tabs.RemoveTabAsync(reopened.Id);
        // With the reopened tab gone, the brains-list tab is the only one left.
        await tabs.RemoveTabAsync(tabs.Tabs.Single().Id);
        Assert.True(window.Window.IsClosed);
    }

    [Fact]
    public async Task ALayoutWrittenByAnOlderRunIsRestored()
    {
        var program = await Loaded.Value;
        var brainId = await CreateBrainAsync(program, "Botany");
        // An older run wrote no user ids, always-on-top flags or tab numbers, and a selected index past the end.
        var config = new CoreConfiguration { ApplicationDataDirectory = Path.Combine(StartedProgram.Home, "older-" + Guid.NewGuid()) };
        Directory.CreateDirectory(config.ApplicationDataDirectory);
        // With $$, the JSON braces stay literal and {{...}} interpolates. SelectedTabIndex 5 with
        // two tabs is past the end, and the test expects the last tab, index 1, to be active.
        File.WriteAllText(DesktopSettings.FilePath(config), $$"""
            {"PersistentApplicationState":[{"X":40,"Y":40,"Width":900,"Height":700,"IsMaximized":false,"SelectedTabIndex":5,
              "TabStates":[{"BrainId":"{{brainId}}","ActiveThoughtId":"{{Guid.NewGuid()}}"},{"IsBrainsListPageTab":true}]}]}
            """);

        var stored = Assert.Single(ElectronPersistentApplicationState.LoadStoredWindowStates(config));
        Assert.False(stored.IsAlwaysOnTop);
        await using var window = await OpenWindowAsync("/brains");
        await Get<ElectronPersistentApplicationState>(program).RestoreTabsIntoWindowAsync(window.Id, stored);

        var tabs = window.Tabs.Tabs;
        Assert.Equal(2, tabs.Count);
        Assert.Equal(brainId, tabs[0].BrainId);
        Assert.Equal(stored.TabStates[0].ActiveThoughtId, tabs[0].TabState.ActiveThoughtId);
        Assert.Equal(tabs[1].Id, window.Tabs.ActiveTabId);
    }

    [Fact]
    public void AStartAfterASignInRestoresAndSavesTheLocalUsersLayout()
    {
        var config = new CoreConfiguration { ApplicationDataDirectory = Path.Combine(StartedProgram.Home, "restart-" + Guid.NewGuid()) };
        PersistentWindowState Window(params Guid[] brainIds) => new() { TabStates = brainIds.Select(id => new PersistentTabState { BrainId = id }).ToList() };
        var (garden, travel, alice) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The earlier run: the local user's tabs, then alice signed in with two windows.
        var earlierRun = new DesktopSettings(config) { PersistentApplicationState = [Window(garden)] };
        earlierRun.LastUserId = alice;
        // After LastUserId is set to alice, the same property is expected to store alice's layout
        // and leave the local user's in place.
        earlierRun.PersistentApplicationState = [Window(Guid.NewGuid()), Window(Guid.NewGuid())];

        // A fresh instance on the same folder reads the file back as a restarted program would.
        var restarted = new DesktopSettings(config);
        // The windows stored for a start are the local user's single window, not alice's two, even
        // though alice signed in last.
        Assert.Equal(garden, Assert.Single(ElectronPersistentApplicationState.LoadStoredWindowStates(config)).TabStates[0].BrainId);
        restarted.PersistentApplicationState = [Window(garden, travel)];

        // The new save replaces only the local user's layout with garden and travel, while alice
        // keeps both windows.
        Assert.Equal(travel, restarted.GetPersistentApplicationState(TheBrain.Client.Model.Account.LOCAL_USER_ID)![0].TabStates[1].BrainId);
        Assert.Equal(2, restarted.GetPersistentApplicationState(alice)!.Count);
    }

    [Fact]
    public async Task AReopenedWindowsTabsComeBackEachWithItsName()
    {
        var program = await Loaded.Value;
        var brainId = await CreateBrainAsync(program, "Zoology");
        var userId = Get<VulcanClientInfo>(program).UserId;
        // The window stored with its brain's tab active and a brains-list tab behind it.
        var stored = new PersistentWindowState { X = 40, Y = 40, Width = 900, Height = 700,
            TabStates = { new() { UserId = userId, BrainId = brainId }, new() { UserId = userId, IsBrainsListPageTab = true } } };
        var settings = Get<DekuStateManager>(program).AppStateSettings;
        var (kept, before) = (settings.PersistentApplicationState, Electron.WindowManager.BrowserWindows.Select(w => w.Id).ToHashSet());
        // The app settings' layout is swapped for the stored window and put back in finally.
        settings.PersistentApplicationState = [stored];
        try
        {
            // skipIndex -1 skips no state, so one window opens for the one stored.
            await ElectronWindowManager.RestoreAccountWindowsAsync([stored], skipIndex: -1);
            var window = Electron.WindowManager.BrowserWindows.Single(w => !before.Contains(w.Id));
            new ProgramWindow(program).Show(PathOf(window.Url));
            var tabs = await WaitForAsync(() => Get<ElectronWindowManager>(program).GetWindowTabManager(window.Id) is { Tabs.Count: 2 } t ? t : null);
            Assert.Equal(brainId, tabs.GetActiveTab().BrainId);
            Assert.Equal(Get<TheBrain.Sys.ILocalizer>(program)["Commands.Account.BrainsList"], tabs.Tabs.Single(t => t.IsBrainsListPageTab).BrainName);
        }
        finally
        {
            settings.PersistentApplicationState = kept;
            await CloseWindowsOpenedSince(before);
        }
    }

    [Fact]
    public async Task AWindowStoredOffEveryDisplayOpensOnThePrimaryDisplay()
    {
        await Loaded.Value;
        var before = Electron.WindowManager.BrowserWindows.Select(w => w.Id).ToHashSet();
        var states = new[] { (0, 0, 800, 600), (5000, -3000, 1200, 800), (300, 200, 1000, 700) }
            .Select(b => new PersistentWindowState
            {
                X = b.Item1, Y = b.Item2, Width = b.Item3, Height = b.Item4,
                TabStates = { new PersistentTabState { IsBrainsListPageTab = true } },
            }).ToList();
        try
        {
            // skipIndex 0 leaves out the first of three states, so two windows open: (5000, -3000)
            // lies off every display, and (300, 200) keeps its bounds.
            await ElectronWindowManager.RestoreAccountWindowsAsync(states, 0);

            var opened = Electron.WindowManager.BrowserWindows.Where(w => !before.Contains(w.Id)).OrderBy(w => w.Id).ToList();
            Assert.Equal(2, opened.Count);
            var area = (await Electron.Screen.GetPrimaryDisplayAsync()).WorkArea;
            var moved = opened[0].Bounds;
            Assert.InRange(moved.X, area.X, area.X + area.Width - moved.Width);
            Assert.InRange(moved.Y, area.Y, area.Y + area.Height - moved.Height);
            Assert.Equal((300, 200, 1000, 700), (opened[1].Bounds.X, opened[1].Bounds.Y, opened[1].Bounds.Width, opened[1].Bounds.Height));
        }
        finally
        {
            await CloseWindowsOpenedSince(before);
        }
    }

    [Fact]
    public async Task NativeWindowEventsReachTheAppAndACloseIsApprovedOnceWritesSettle()
    {
        var program = await Loaded.Value;
        await using var window = await OpenWindowAsync("/brains");
        var messages = new List<CircuitMessage>();
        // Added to and read under the same lock, as messages may arrive on another thread.
        Get<CircuitMessageBus>(program).OnMessage += (_, m) => { lock (messages) messages.Add(m); };

        // Focusing another window first makes the next focus a change that the program reports.
        FirstWindow.Focus();
        window.Window.Focus();
        Assert.Equal(window.Id, ElectronWindowManager.LastFocusedWindowId);
        lock (messages)
            Assert.Contains(messages, m => m.MessageType == "window-focused" && m.WindowId == window.Id && m.TargetTabId == window.Tabs.ActiveTabId);
        window.Window.Maximize();
        Assert.True(Get<ElectronWindowControlActionService>(program).IsMaximized(window.Id));

        window.Window.Close();
        // The list pattern demands exactly one argument, the closed window's id as JSON, e.g.
        // {"windowId":7}.
        await WaitForAsync(() => Electron.HostHook.LastCalls.GetValueOrDefault("window-approveClose") is [var approved]
            && approved.ToString() == $"{{\"windowId\":{window.Id}}}" ? approved : null);
    }

    [Fact]
    public async Task TheFocusedWindowGoesFullScreenAndIsPinnedOnTop()
    {
        var program = await Loaded.Value;
        await using var window = await OpenWindowAsync("/brains");
        window.Window.Focus();
        var states = Get<ElectronWindowStateService>(program);

        Get<Venus.Services.IFullscreenService>(program).EnterFullScreen();
        await WaitForAsync(() => window.Window.IsFullScreen ? window : null);
        Assert.True(states.IsFullscreen(window.Id));
        window.Window.SetFullScreen(false);
        Assert.False(states.IsFullscreen(window.Id));

        await Get<ElectronDekuBridge>(program).ToggleAlwaysOnTopAsync();
        Assert.True(window.Window.IsAlwaysOnTop);
        Assert.True(states.IsAlwaysOnTop(window.Id));
    }

    [Fact]
    public async Task ADraggedTabsIconIsHandedToTheHostInTheTitleBarColour()
    {
        await using var window = await OpenWindowAsync("/brains");
        var feedback = (ElectronDragFeedbackService)window.Page.Services.GetRequiredService<IDragFeedbackWrapper>();

        var image = await feedback.GetImagePathAsync(new Venus.Controls.AdvancedTabs.TabInfo { IconSource = "/img/brain.svg" });
        Assert.Equal(ElectronWindowManager.BaseUrl + "/img/brain.svg", image);
        await feedback.StartDragFeedbackAsync(image!);

        var call = Electron.HostHook.LastCalls["dragFeedback-start"];
        Assert.Equal(image, call[0]);
        // Only the start is anchored: a # followed by six lowercase hex digits.
        Assert.Matches("^#[0-9a-f]{6}", call[1].ToString());
        Assert.False(feedback.IsActive); // a host without the floating window: the drag goes on without it
    }

    [Fact]
    public async Task TheCursorIsTrackedOnTheScreenWhileRequested()
    {
        var program = await Loaded.Value;
        await using var window = await OpenWindowAsync("/brains");
        window.Window.Focus();
        window.Window.SetBounds(new ElectronNET.API.Entities.Rectangle { X = 0, Y = 0, Width = 400, Height = 300 });
        var tracker = Get<Venus.Services.ICursorTracker>(program);
        var moved = new TaskCompletionSource<Venus.Services.ICursorTracker.MouseMoveEventArgs>();
        tracker.OnCursorMove += (_, e) => moved.TrySetResult(e);

        tracker.RequestTracking();
        var position = await moved.Task.WaitAsync(TimeSpan.FromSeconds(5));
        tracker.ReleaseTracking();

        var cursor = await Electron.Screen.GetCursorScreenPointAsync();
        Assert.Equal((cursor.X, cursor.Y), ((int)position.X, (int)position.Y));
        Assert.True(position.IsOutOfWindow);
    }

    /// <summary>
    /// Polls every 50 ms up to 200 times, about 10 s, then throws TimeoutException; null means not
    /// found yet.
    /// </summary>
    internal static async Task<T> WaitForAsync<T>(Func<T?> find) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (find() is { } found)
                return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }
}
