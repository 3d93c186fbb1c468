using Bunit;
using Deku.Services;
using Deku.Services.Platform;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using TheBrain.Sys;
using Venus.Controls.Dialogs;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>
/// The window services joined as Program joins them, over the Electron stand-in. Each window's page
/// (WindowPage) is played by <see cref="OpenWindowPageAsync"/>, which does what the page does when it loads.
/// </summary>
public sealed class WindowsFixture
{
    public ServiceProvider Services { get; }
    public ElectronWindowManager WindowManager { get; }
    public ElectronPersistentApplicationState State { get; }
    public ElectronGlobalWebViewPoolManager Pool { get; }
    public CoreConfiguration Config { get; }
    public ExtendedBrainInfo Brain { get; }

    public WindowsFixture()
    {
        var home = Path.Combine(Path.GetTempPath(), "norvanex-windows-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Config = new CoreConfiguration { ApplicationDataDirectory = Path.Combine(home, "data"), BrainDataDirectory = Path.Combine(home, "Brains") };

        var services = new ServiceCollection();
        services.AddSingleton(Config);
        services.AddSingleton<ILocalizer, KeyLocalizer>();
        services.AddSingleton<IDeviceSettings, PoolSettings>();
        services.AddSingleton(new BackendPlatformInfo());
        services.AddSingleton(sp => new DesktopSettings(sp.GetRequiredService<CoreConfiguration>()));
        services.AddSingleton<DekuStateManager>();
        services.AddSingleton<IPersistentApplicationState, ElectronPersistentApplicationState>();
        services.AddSingleton(sp => (ElectronPersistentApplicationState)sp.GetRequiredService<IPersistentApplicationState>());
        services.AddSingleton<CircuitMessageBus>();
        services.AddSingleton<ICircuitMessageBus>(sp => sp.GetRequiredService<CircuitMessageBus>());
        services.AddSingleton<ElectronBrowserViewManager>();
        services.AddSingleton<ElectronGlobalWebViewPoolManager>();
        services.AddSingleton<ElectronWindowStateService>();
        services.AddSingleton<ElectronWindowControlActionService>();
        services.AddSingleton<ElectronWindowEventService>();
        services.AddSingleton<StartupChecksService>();
        services.AddSingleton<BrainStore>();
        services.AddSingleton<BrainProvider>();
        services.AddSingleton<BrainIconManager>();
        services.AddSingleton(new VulcanClientInfo { Account = new Account { UserId = Guid.NewGuid() } });
        services.AddSingleton<EventBus>();
        services.AddSingleton<BrainTabEventBus>();
        services.AddSingleton<BrainPageLocator>();
        services.AddSingleton<PageContainerLocator>();
        services.AddSingleton<BrainsListPageLocator>();
        services.AddSingleton<ClosedTabHistory>();
        services.AddSingleton<ElectronDekuContainerLocator>();
        services.AddSingleton(sp => new ElectronWindowManager(sp.GetRequiredService<IPersistentApplicationState>(), null, null, null, null, null, null, null));
        services.AddSingleton<IWindowManager>(sp => sp.GetRequiredService<ElectronWindowManager>());
        services.AddScoped<ElectronCircuitContext>();
        services.AddScoped<TabState>();
        services.AddScoped<ElectronDialogWindowService>();
        services.AddScoped<ElectronCrossWindowTabService>();
        services.AddSingleton<ElectronAccountLayoutHost>();
        services.AddSingleton<Venus.Services.IFullscreenService, ElectronFullscreenService>();
        services.AddSingleton<Venus.Services.ICursorTracker, ElectronCursorTracker>();
        Services = services.BuildServiceProvider();

        WindowManager = Services.GetRequiredService<ElectronWindowManager>();
        State = Services.GetRequiredService<ElectronPersistentApplicationState>();
        Pool = Services.GetRequiredService<ElectronGlobalWebViewPoolManager>();
        var clientInfo = Services.GetRequiredService<VulcanClientInfo>();
        var brainId = Services.GetRequiredService<BrainStore>().CreateBrainAsync(clientInfo.UserId, "Physics").GetAwaiter().GetResult();
        Brain = Services.GetRequiredService<BrainProvider>().TryGetBrainAsync(clientInfo.UserId, brainId).GetAwaiter().GetResult();
        Services.GetRequiredService<DesktopSettings>().LastUserId = clientInfo.UserId;

        // As Program, after Build and in the Electron ready callback.
        var windowEvents = Services.GetRequiredService<ElectronWindowEventService>();
        windowEvents.StartListening();
        ElectronWindowManager.SetCircuitMessageBus(Services.GetRequiredService<CircuitMessageBus>());
        ElectronWindowManager.SetBrainPageLocator(Services.GetRequiredService<BrainPageLocator>());
        ElectronWindowManager.SetPageLocators(Services.GetRequiredService<PageContainerLocator>(), Services.GetRequiredService<BrainsListPageLocator>());
        ElectronWindowManager.SetDekuContainerLocator(Services.GetRequiredService<ElectronDekuContainerLocator>());
        ElectronWindowManager.SetGlobalPoolManager(Pool);
        ElectronWindowManager.SetWindowStateService(Services.GetRequiredService<ElectronWindowStateService>());
        ElectronWindowManager.SetWindowControlActionService(Services.GetRequiredService<ElectronWindowControlActionService>());
        ElectronWindowManager.SetWindowEventService(windowEvents);
        ElectronWindowManager.BaseUrl = "http://127.0.0.1:5999";
        FirstWindow = ElectronWindowManager.CreateFirstWindowAsync(null).GetAwaiter().GetResult();
        var checks = Services.GetRequiredService<StartupChecksService>();
        ElectronWindowManager.CompleteFirstWindowSetup(State, checks, new List<PersistentWindowState>(), () => Task.CompletedTask, () => Task.CompletedTask);
        Pool.Initialize(ElectronWindowManager.BaseUrl);
        OpenWindowPageAsync(FirstWindow.Id, "/brains").GetAwaiter().GetResult();
        checks.PerformStartupChecksAsync().GetAwaiter().GetResult();
    }

    public BrowserWindow FirstWindow { get; }

    /// <summary>What WindowPage does when its page loads in a window: tab manager, pool and first tab.</summary>
    public async Task<ElectronWindowTabManager> OpenWindowPageAsync(int windowId, string startRoute)
    {
        var tabs = WindowManager.GetOrCreateWindowTabManager(windowId, Services);
        State.RegisterWindowTabManager(windowId, tabs);
        tabs.WindowId = windowId;
        var pool = Pool.GetOrCreateWindowPoolManager(windowId);
        tabs.WebViewPoolManager = pool;
        if (State.IsWindowPendingTabRestore(windowId))
            startRoute = null;
        var first = await tabs.CreateTabFromRouteAsync(startRoute, false);
        tabs.SetActiveTab(first.Id);
        await pool.InitializeAsync(BrainTabHelper.GetLoadingPageUrl(startRoute), first);
        await tabs.ActivateTabAsync(first);
        if (State.IsWindowPendingTabRestore(windowId))
            await State.RestoreTabsAsync(windowId);
        else
            State.MarkWindowFullyInitialized(windowId);
        return tabs;
    }

    public async Task<ElectronWindowTabManager> OpenNewWindowAsync(string route)
    {
        var windowId = await WindowManager.CreateNewWindowInternalAsync(null, null, null, null, route);
        return await OpenWindowPageAsync(windowId, route);
    }

    public static IEnumerable<WebView> ViewsOf(int windowId) => Electron.HostHook.Views.Values.Where(v => v.Pooled && v.WindowId == windowId);

    private sealed class KeyLocalizer : ILocalizer
    {
        public string this[string id] => id;
    }

    private sealed class PoolSettings : IDeviceSettings
    {
        public int TabPoolSize => 12;
        public bool AllowOfflineAccess => true;
    }
}

[CollectionDefinition("Windows")]
public class WindowsCollection : ICollectionFixture<WindowsFixture>;

[Collection("Windows")]
public class WindowsTests(WindowsFixture app)
{
    private string BrainRoute => $"/brain/{app.Brain.Id}";

    [Fact]
    public async Task AWindowOpensWithItsTabsEachShownInAViewOfItsOwn()
    {
        var tabs = await app.OpenNewWindowAsync("/brains");
        var windowId = tabs.WindowId;
        var brainTab = await tabs.CreateTabFromRouteAsync(BrainRoute, true);

        Assert.Contains(Electron.WindowManager.BrowserWindows, w => w.Id == windowId && w.IsVisible);
        Assert.Equal(2, tabs.Tabs.Count);
        Assert.Equal(brainTab.Id, tabs.ActiveTabId);
        Assert.Equal(app.Brain.Name, brainTab.BrainName);
        var views = WindowsFixture.ViewsOf(windowId).ToList();
        Assert.Equal(2, views.Count);
        var shown = Assert.Single(views, v => v.Visible);
        Assert.Equal(app.Pool.GetSlotForTab(brainTab.Id).BrowserViewId.ToString(), shown.Id);
        Assert.Contains($"windowId={windowId}", shown.Url);
    }

    [Fact]
    public async Task ATabMovesToAnotherWindowWithItsView()
    {
        var source = await app.OpenNewWindowAsync(BrainRoute);
        var target = await app.OpenNewWindowAsync("/brains");
        var tab = await source.CreateTabFromRouteAsync(BrainRoute, true);
        var view = app.Pool.GetSlotForTab(tab.Id).BrowserViewId;
        using var scope = app.Services.CreateScope();
        var crossWindow = scope.ServiceProvider.GetRequiredService<ElectronCrossWindowTabService>();

        Assert.True(await crossWindow.TransferTabAsync(tab, source.WindowId, target.WindowId));

        Assert.DoesNotContain(source.Tabs, t => t.Id == tab.Id);
        Assert.Equal(tab.Id, target.ActiveTabId);
        var moved = Electron.HostHook.Views[view.ToString()];
        Assert.Equal(target.WindowId, moved.WindowId);
        Assert.True(moved.Visible);
    }

    [Fact]
    public async Task TheLayoutIsSavedAndTheAccountsLayoutRestored()
    {
        var thoughtId = Guid.NewGuid();
        var tabs = await app.OpenNewWindowAsync($"{BrainRoute}/{thoughtId}");
        await tabs.CreateBrainsTabAsync(true);
        var userId = app.Services.GetRequiredService<VulcanClientInfo>().UserId;
        var layoutHost = app.Services.GetRequiredService<ElectronAccountLayoutHost>();

        await layoutHost.ParkLayoutAsync(userId);

        var stored = ElectronPersistentApplicationState.LoadStoredWindowStates(app.Config);
        var saved = Assert.Single(stored, s => s.TabStates.Count == 2 && s.TabStates[0].ActiveThoughtId == thoughtId);
        Assert.Equal(app.Brain.Id, saved.TabStates[0].BrainId);
        Assert.True(saved.TabStates[1].IsBrainsListPageTab);
        Assert.Equal(1, saved.SelectedTabIndex);
        Assert.True(layoutHost.HasSavedLayout(userId));

        var kept = await app.OpenNewWindowAsync("/brains");
        Assert.True(await layoutHost.RestoreLayoutAsync(userId, kept.WindowId));
        Assert.Contains(kept.Tabs, t => t.TabState.ActiveThoughtId == thoughtId);
    }

    [Fact]
    public async Task ADialogOpensInAWindowOfItsOwnAndCloses()
    {
        var tabs = await app.OpenNewWindowAsync(BrainRoute);
        using var scope = app.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ElectronCircuitContext>().Initialize(false, tabs.WindowId);
        var dialogs = scope.ServiceProvider.GetRequiredService<ElectronDialogWindowService>();
        var before = Electron.WindowManager.BrowserWindows.Select(w => w.Id).ToHashSet();
        var request = new HostedDialogRequest(typeof(WindowsTests), new HostedDialogSpec { WindowWidth = 400, WindowHeight = 300 });

        var showing = dialogs.ShowAsync(request);
        // The spare window's page (DialogWindowHost) reports in once it has loaded, and takes the dialog.
        var spare = await WaitForAsync(() => Electron.WindowManager.BrowserWindows.FirstOrDefault(w => !before.Contains(w.Id) && w.Url?.Contains("DialogWindowHost") == true));
        string shownId = null;
        ElectronDialogWindowService.RegisterSpare(spare.Id, id => { shownId = id; return Task.FromResult(true); });
        Assert.Same(request, await showing);

        Assert.Equal(shownId, ElectronDialogWindowService.GetRequestIdShownIn(spare.Id));
        Assert.Equal(400, spare.Bounds.Width);

        await dialogs.CloseAsync(request);
        Assert.True(spare.IsClosed);
        Assert.True(request.IsCompleted);
    }

    [Fact]
    public async Task DialogWindowHostShowsTheRequestedDialogAndCompletesItWhenTheContentCloses()
    {
        var tabs = await app.OpenNewWindowAsync(BrainRoute);
        using var scope = app.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<ElectronCircuitContext>().Initialize(false, tabs.WindowId);
        var dialogs = scope.ServiceProvider.GetRequiredService<ElectronDialogWindowService>();
        var request = new HostedDialogRequest(typeof(ClosingContent), new HostedDialogSpec { WindowWidth = 400, WindowHeight = 300 },
            new Dictionary<string, object> { ["Result"] = "done" });
        var showing = dialogs.ShowAsync(request);
        var spare = await WaitForAsync(() => Electron.WindowManager.BrowserWindows.LastOrDefault(w => !w.IsClosed && w.Url?.Contains("DialogWindowHost") == true && ElectronDialogWindowService.GetRequestIdShownIn(w.Id) == null));

        using var bunit = new BunitContext();
        bunit.JSInterop.Mode = JSRuntimeMode.Loose;
        var circuit = new ElectronCircuitContext();
        circuit.Initialize(false, spare.Id);
        bunit.Services.AddSingleton(circuit);
        bunit.Services.AddSingleton<IDialogWindowService>(dialogs);
        foreach (var type in new[] { typeof(PageContainerLocator), typeof(BrainPageLocator), typeof(ElectronWindowManager), typeof(ICircuitMessageBus), typeof(VulcanClientInfo), typeof(ILocalizer) })
            bunit.Services.AddSingleton(type, app.Services.GetRequiredService(type));
        bunit.Services.AddSingleton<VulcanShared.Commands.VulcanCommandManager>();
        bunit.Services.AddSingleton<IDeepLinkCoordinator, NoDeepLinks>();
        bunit.Services.AddSingleton<ICoreAppActions, CoreAppActions>();
        bunit.Services.AddSingleton<HostedDialogService>();
        bunit.Services.AddSingleton<Venus.Services.FocusManager>();
        bunit.Services.AddSingleton<TabState>();
        bunit.Services.AddSingleton<Venus.VenusSession>();
        bunit.Services.AddSingleton<Venus.VenusJS>();
        var host = bunit.Render<Norvanex.Components.DialogWindowHost>();

        Assert.Same(request, await showing);
        var close = await WaitForAsync(() => host.FindAll("button.close-content").FirstOrDefault());
        close.Click();
        Assert.Equal("done", await request.Completion.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>Dialog content that closes its host with its result.</summary>
    public sealed class ClosingContent : Microsoft.AspNetCore.Components.ComponentBase
    {
        [Microsoft.AspNetCore.Components.CascadingParameter] public IDialogHost Host { get; set; }
        [Microsoft.AspNetCore.Components.Parameter] public string Result { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "close-content");
            builder.AddAttribute(2, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => Host.Close(Result)));
            builder.CloseElement();
        }
    }

    private sealed class NoDeepLinks : IDeepLinkCoordinator
    {
        public Task HandleDeepLinkAsync(string url) => Task.CompletedTask;
    }

    [Fact]
    public async Task ClosingTheLastTab()
    {
        var tabs = await app.OpenNewWindowAsync(BrainRoute);
        var window = Electron.WindowManager.BrowserWindows.Single(w => w.Id == tabs.WindowId);
        var brainTab = Assert.Single(tabs.Tabs);

        // The last brain tab turns into the brains list, and can be reopened.
        await tabs.RemoveTabAsync(brainTab.Id);
        Assert.True(Assert.Single(tabs.Tabs).IsBrainsListPageTab);
        Assert.True(tabs.CanReopenClosedTab);
        var reopened = await tabs.ReopenClosedTabAsync();
        Assert.Equal(app.Brain.Id, reopened.BrainId);

        // The last brains-list tab closes the window.
        await tabs.RemoveTabAsync(reopened.Id);
        await tabs.RemoveTabAsync(tabs.Tabs.Single().Id);
        Assert.True(window.IsClosed);
    }

    [Fact]
    public async Task ALayoutWrittenByAnOlderRunIsRestored()
    {
        // An older run wrote no user ids, always-on-top flags or tab numbers, and a selected index past the end.
        var older = $$"""
            [{"X":40,"Y":40,"Width":900,"Height":700,"IsMaximized":false,"SelectedTabIndex":5,
              "TabStates":[{"BrainId":"{{app.Brain.Id}}","ActiveThoughtId":"{{Guid.NewGuid()}}"},{"IsBrainsListPageTab":true}]}]
            """;
        var path = DesktopSettings.FilePath(app.Config);
        var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
        json["PersistentApplicationState"] = Newtonsoft.Json.Linq.JToken.Parse(older);
        File.WriteAllText(path, json.ToString());

        var stored = Assert.Single(ElectronPersistentApplicationState.LoadStoredWindowStates(app.Config));
        Assert.False(stored.IsAlwaysOnTop);
        var tabs = await app.OpenNewWindowAsync("/brains");
        await app.State.RestoreTabsIntoWindowAsync(tabs.WindowId, stored);

        Assert.Equal(2, tabs.Tabs.Count);
        Assert.Equal(app.Brain.Id, tabs.Tabs[0].BrainId);
        Assert.Equal(stored.TabStates[0].ActiveThoughtId, tabs.Tabs[0].TabState.ActiveThoughtId);
        Assert.Equal(tabs.Tabs[1].Id, tabs.ActiveTabId);
    }

    [Fact]
    public async Task AWindowStoredOffEveryDisplayOpensOnThePrimaryDisplay()
    {
        var before = Electron.WindowManager.BrowserWindows.Select(w => w.Id).ToHashSet();
        var states = new[] { (0, 0, 800, 600), (5000, -3000, 1200, 800), (300, 200, 1000, 700) }
            .Select(b => new PersistentWindowState
            {
                X = b.Item1, Y = b.Item2, Width = b.Item3, Height = b.Item4,
                TabStates = { new VulcanShared.PersistentTabState { IsBrainsListPageTab = true } },
            }).ToList();

        await ElectronWindowManager.RestoreAccountWindowsAsync(states, 0);

        var opened = Electron.WindowManager.BrowserWindows.Where(w => !before.Contains(w.Id)).OrderBy(w => w.Id).ToList();
        Assert.Equal(2, opened.Count);
        var area = (await Electron.Screen.GetPrimaryDisplayAsync()).WorkArea;
        var moved = opened[0].Bounds;
        Assert.InRange(moved.X, area.X, area.X + area.Width - moved.Width);
        Assert.InRange(moved.Y, area.Y, area.Y + area.Height - moved.Height);
        Assert.Equal((300, 200, 1000, 700), (opened[1].Bounds.X, opened[1].Bounds.Y, opened[1].Bounds.Width, opened[1].Bounds.Height));
    }

    [Fact]
    public async Task NativeWindowEventsReachTheAppAndTheFocusedWindowGoesFullScreen()
    {
        var tabs = await app.OpenNewWindowAsync(BrainRoute);
        var window = Electron.WindowManager.BrowserWindows.Single(w => w.Id == tabs.WindowId);
        var messages = new List<CircuitMessage>();
        var bus = app.Services.GetRequiredService<CircuitMessageBus>();
        bus.OnMessage += (_, m) => { lock (messages) messages.Add(m); };

        app.FirstWindow.Focus();
        window.Focus();
        Assert.Equal(window.Id, ElectronWindowManager.LastFocusedWindowId);
        lock (messages)
            Assert.Contains(messages, m => m.MessageType == "window-focused" && m.WindowId == window.Id && m.TargetTabId == tabs.ActiveTabId);

        window.Maximize();
        Assert.True(app.Services.GetRequiredService<ElectronWindowControlActionService>().IsMaximized(window.Id));

        app.Services.GetRequiredService<Venus.Services.IFullscreenService>().EnterFullScreen();
        await WaitForAsync(() => window.IsFullScreen ? window : null);
        Assert.True(app.Services.GetRequiredService<ElectronWindowStateService>().IsFullscreen(window.Id));
        window.SetFullScreen(false);
        Assert.False(app.Services.GetRequiredService<ElectronWindowStateService>().IsFullscreen(window.Id));
    }

    [Fact]
    public async Task TheCursorIsTrackedOnTheScreenWhileRequested()
    {
        var tabs = await app.OpenNewWindowAsync("/brains");
        var window = Electron.WindowManager.BrowserWindows.Single(w => w.Id == tabs.WindowId);
        window.Focus();
        window.SetBounds(new ElectronNET.API.Entities.Rectangle { X = 0, Y = 0, Width = 400, Height = 300 });
        var tracker = app.Services.GetRequiredService<Venus.Services.ICursorTracker>();
        var moved = new TaskCompletionSource<Venus.Services.ICursorTracker.MouseMoveEventArgs>();
        tracker.OnCursorMove += (_, e) => moved.TrySetResult(e);

        tracker.RequestTracking();
        var position = await moved.Task.WaitAsync(TimeSpan.FromSeconds(5));
        tracker.ReleaseTracking();

        var cursor = await Electron.Screen.GetCursorScreenPointAsync();
        Assert.Equal((cursor.X, cursor.Y), ((int)position.X, (int)position.Y));
        Assert.True(position.IsOutOfWindow);
    }

    private static async Task<T> WaitForAsync<T>(Func<T> find) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            if (find() is { } found)
                return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }
}
