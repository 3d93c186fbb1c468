using Bunit;
using Deku.Services;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using Venus.CommandManager;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>
/// A new window of the started program as its browsers show it: the window's page (loaded from the window's own URL)
/// and, in a circuit of its own, the view of a tab (loaded from the URL the pool gave the tab's view).
/// </summary>
public sealed class OpenedWindow : IDisposable
{
    /// <summary>
    /// Kept so that Dispose releases every circuit this window opened.
    /// </summary>
    private readonly List<ProgramWindow> _circuits = new();
    public StartedProgram Program { get; private init; } = null!;
    public BrowserWindow Window { get; private set; } = null!;
    public ElectronWindowTabManager Tabs { get; private set; } = null!;
    public IRenderedComponent<App> Shell { get; private set; } = null!;

    public static async Task<OpenedWindow> OpenAsync(string route)
    {
        var window = new OpenedWindow { Program = await StartedProgram.StartAsync() };
        var manager = window.Program.Services.GetRequiredService<ElectronWindowManager>();
        // The route becomes the new window's start page.
        var id = await manager.CreateNewWindowInternalAsync(null, null, null, null, route);
        window.Window = Electron.WindowManager.BrowserWindows.Single(w => w.Id == id);
        window.Shell = window.Load(window.Window.Url!);
        // The window's single tab is waited for for up to 5 s, and Tabs is read only after that.
        window.Shell.WaitForAssertion(() => Assert.Single(manager.GetWindowTabManager(id).Tabs), TimeSpan.FromSeconds(5));
        window.Tabs = manager.GetWindowTabManager(id);
        return window;
    }

    /// <summary>The page at the URL, in a circuit of its own.</summary>
    public IRenderedComponent<App> Load(string url)
    {
        var circuit = new ProgramWindow(Program);
        _circuits.Add(circuit);
        return circuit.Show(new Uri(new Uri("http://localhost"), url).PathAndQuery);
    }

    /// <summary>The tab's view: the page that the pool loaded into it.</summary>
    public IRenderedComponent<App> View(IBrainTab tab)
    {
        var pool = Program.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>();
        return Load(Electron.HostHook.Views[pool.GetSlotForTab(tab.Id).BrowserViewId.ToString()].Url!);
    }

    public void Dispose()
    {
        // Closes the window before its circuits are disposed.
        Window.Close();
        _circuits.ForEach(c => c.Dispose());
    }
}

/// <summary>The content container in a window's tab: toolbar menu, tab overflow, new type/tag dialog, maintenance mode.</summary>
public class ContainerTests
{
    /// <summary>
    /// Each store gets a new temporary directory, so tests never share brain data.
    /// </summary>
    private static BrainStore NewStore() =>
        new(new CoreConfiguration { BrainDataDirectory = Directory.CreateTempSubdirectory("norvanex-container-").FullName });

    /// <summary>A new brain of the local user, and its brain archive (the brain's folder, zipped).</summary>
    internal static async Task<(Guid BrainId, string Archive)> BrainArchiveAsync(StartedProgram program, string name)
    {
        var brainId = await program.Services.GetRequiredService<BrainStore>().CreateBrainAsync(Account.LOCAL_USER_ID, name);
        // Archives are written under StartedProgram.Home as "<brain id>.brz".
        var archive = Path.Combine(StartedProgram.Home, brainId + ".brz");
        var brains = program.Services.GetRequiredService<CoreConfiguration>().BrainDataDirectory;
        // A brain's folder is at <data>/<user id>/<brain id>, zipped as it stands.
        System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(brains, Account.LOCAL_USER_ID.ToString(), brainId.ToString()), archive);
        return (brainId, archive);
    }

    [Fact]
    public async Task AFileOpenedFromTheCommandLineGoesIntoTheInboxOnce()
    {
        var data = Directory.CreateTempSubdirectory("norvanex-container-").FullName;
        var store = new BrainStore(new CoreConfiguration { BrainDataDirectory = data });
        // The same empty temporary file is attached twice. The second attach reports that the
        // attachment already exists.
        var file = Path.GetTempFileName();
        var manager = new MetaBrainManager(store);
        Assert.True((await manager.AttachFileOrFolderToInboxAsync(Account.LOCAL_USER_ID, file)).IsSuccess());
        var again = await manager.AttachFileOrFolderToInboxAsync(Account.LOCAL_USER_ID, file);
        Assert.Contains("Attachment already exists", again.Errors);
        // Attaching makes the inbox brain, which is the store's only brain.
        var inbox = Assert.Single(store.ListBrains(Account.LOCAL_USER_ID));
        Assert.Equal(MetaBrainManager.MetaBrainName, inbox.Name);
        Assert.Single(inbox.Attachments);

        // The inbox's archive comes back as a brain of its own, whose attachments are looked up under its new id.
        var archive = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".brz");
        System.IO.Compression.ZipFile.CreateFromDirectory(Path.Combine(data, Account.LOCAL_USER_ID.ToString(), inbox.Id.ToString()), archive);
        var imported = await store.ImportBrainArchiveAsync(Account.LOCAL_USER_ID, archive);
        // The import gets a new id, and the attachment's BrainId must match it, not the old inbox
        // id.
        Assert.Equal(imported, Assert.Single(store.ListBrains(Account.LOCAL_USER_ID).Single(b => b.Id == imported).Attachments).BrainId);
    }

    [Fact]
    public async Task ABrainArchiveHandedToTheAppAtLaunchOpensInTheWindowsTab()
    {
        var program = await StartedProgram.StartAsync();
        var name = "Launched " + Guid.NewGuid();
        var (brainId, archive) = await BrainArchiveAsync(program, name);
        // The Electron host hands the launch's files to the URL the app pushed to it.
        var request = StartedProgram.FromElectron((string)Electron.HostHook.LastCalls["quickcapture-setShowUrl"][2]);
        (request.Method, request.Content) = (HttpMethod.Post, System.Net.Http.Json.JsonContent.Create(new[] { archive }));
        // Posts the archive's path as a JSON array to that URL, as the host would do at launch.
        using var handed = await program.Http.SendAsync(request);

        using var window = await OpenedWindow.OpenAsync("/brains");
        window.View(window.Tabs.Tabs[0]);
        // The tab has to show a brain with the same name but a different id, since the archive is
        // imported as a new brain.
        await DesktopTests.Until(() => window.Tabs.Tabs.Any(t => t.BrainName == name && t.BrainId != brainId));
    }

    [Fact]
    public async Task TheToolbarMenuOpensOnAClickAndItsItemDoesItsWork()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        var tab = window.View(window.Tabs.Tabs[0]);

        // The button is in the window's toolbar, but its menu opens in the tab's view.
        window.Shell.Find("button.main-menu").Click();
        tab.WaitForAssertion(() => tab.Find(".popover [data-id='MainMenu.BrainBox']").Click());

        tab.WaitForAssertion(() => Assert.True(window.Tabs.GetActiveTab()!.IsBrainBox));
        // Choosing an item closes the menu.
        Assert.Empty(tab.FindAll(".popover"));
    }

    [Fact]
    public async Task TheAccountMenusApiKeysShowsTheKeyThatTheLocalApiTakes()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        var tab = window.View(window.Tabs.Tabs[0]);
        window.Shell.WaitForAssertion(() => window.Shell.Find("button.account").Click());
        tab.WaitForAssertion(() => tab.Find(".popover [data-id='Account.ApiKeys']").Click());

        var key = "";
        tab.WaitForAssertion(() => key = System.Text.RegularExpressions.Regex.Match(tab.Find(".alert-dialog p").TextContent, "key: (\\w+)").Groups[1].Value);
        await window.Program.SendJsonAsync(HttpMethod.Get, "/api/app/state", key);
        var brains = await window.Program.SendJsonAsync(HttpMethod.Get, "/api/brains", key);
        // The local API must return the local user's brains in the store's order.
        Assert.Equal(window.Program.Services.GetRequiredService<BrainStore>().ListBrains(Account.LOCAL_USER_ID).Select(b => b.Id),
            brains.EnumerateArray().Select(b => b.GetProperty("id").GetGuid()));
        // The alert that shows the key leaves it out of the log.
        Assert.DoesNotContain(key, await ProgramLog.ReadAsync());
    }

    [Fact]
    public async Task AMenuOrAlertInATabBlocksTheWindowsToolbarUntilItCloses()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        var tab = window.View(window.Tabs.Tabs[0]);
        window.Shell.WaitForAssertion(() => window.Shell.Find("button.main-menu").Click());
        tab.WaitForAssertion(() => tab.Find(".popover"));
        window.Shell.WaitForAssertion(() => window.Shell.Find("div.fixed.z-50.h-full").Click()); // a click on the toolbar closes the menu
        tab.WaitForAssertion(() => Assert.Empty(tab.FindAll(".popover")));
        window.Shell.WaitForAssertion(() => Assert.Empty(window.Shell.FindAll("div.fixed.z-50")));

        tab.Services.GetRequiredService<Venus.VenusSession>().DisplayAlert("Brains upgraded", "Maintenance");
        // An alert in the tab puts a sized overlay over the toolbar.
        window.Shell.WaitForAssertion(() => Assert.Contains("height:", window.Shell.Find("div.fixed.z-50").GetAttribute("style")));
        tab.WaitForAssertion(() => tab.Find(".alert-dialog button").Click());
        window.Shell.WaitForAssertion(() => Assert.Empty(window.Shell.FindAll("div.fixed.z-50")));
    }

    [Fact]
    public async Task TheToolbarsButtonsRaiseTheActionsThatTheActiveTabDoes()
    {
        // The brain is made before the window so the route can name it.
        var brainId = await (await StartedProgram.StartAsync()).Services.GetRequiredService<BrainStore>().CreateBrainAsync(Account.LOCAL_USER_ID, "Toolbar " + Guid.NewGuid());
        using var window = await OpenedWindow.OpenAsync($"/brain/{brainId}");
        var tab = window.View(window.Tabs.Tabs[0]);

        window.Shell.WaitForAssertion(() => window.Shell.Find("button.open-brains-tab").Click());
        // The new brains tab is the active one, next to the brain's tab.
        window.Shell.WaitForAssertion(() => Assert.True(Assert.Single(window.Tabs.Tabs, t => t.Id == window.Tabs.ActiveTabId).IsBrainsListPageTab));
        Assert.Equal(2, window.Tabs.Tabs.Count);

        // A tab's close button closes that tab alone.
        window.View(window.Tabs.GetActiveTab()!);
        // The first close button is the brain tab's. Only the brains tab must remain.
        window.Shell.FindAll(".tab .close-tab")[0].Click();
        window.Shell.WaitForAssertion(() => Assert.True(Assert.Single(window.Tabs.Tabs).IsBrainsListPageTab));

        // Sign In shows the sign-in page in a tab named as the login tab.
        window.Shell.Find("button.login").Click();
        window.Shell.WaitForAssertion(() => Assert.Equal("Sign In", Assert.Single(window.Tabs.Tabs).BrainName));
    }

    [Fact]
    public async Task ALinkedThoughtBecomesActiveInItsTabAndBackAndForwardMoveThroughTheTabsHistory()
    {
        var store = (await StartedProgram.StartAsync()).Services.GetRequiredService<BrainStore>();
        var brainId = await store.CreateBrainAsync(Account.LOCAL_USER_ID, "Linked " + Guid.NewGuid());
        var brain = store.TryOpen(brainId, Account.LOCAL_USER_ID)!;
        var childId = await brain.CreateThoughtAsync("Child", brain.Brain.HomeThoughtId, TheBrain.Core.Model.LinkRelation.Child);
        using var window = await OpenedWindow.OpenAsync($"/brain/{brainId}");
        var tab = window.View(window.Tabs.Tabs[0]);
        // The shown thought is read from the page's data attribute.
        string Shown() => tab.Find(".brain-page").GetAttribute("data-thought-id")!;
        VulcanShared.Commands.CommandBase Command(string id) => tab.Services.GetRequiredService<VulcanShared.Commands.VulcanCommandManager>()
            .GetCommandById(tab.Services.GetRequiredService<VulcanInteractionManager>(), id)!;

        tab.WaitForAssertion(() => tab.Find("a.linked-thought").Click());
        tab.WaitForAssertion(() => Assert.Equal(childId.ToString(), Shown()));
        Assert.Equal(childId, Assert.Single(window.Tabs.Tabs).TabState.ActiveThoughtId);
        // After one navigation, back is available and forward is not.
        Assert.Equal((true, false), (Command("Brain.NavigateBackward").CanExecute(), Command("Brain.NavigateForward").CanExecute()));

        window.Shell.Find("button.back").Click();
        tab.WaitForAssertion(() => Assert.Equal(brain.Brain.HomeThoughtId.ToString(), Shown()));
        Assert.Equal((false, true), (Command("Brain.NavigateBackward").CanExecute(), Command("Brain.NavigateForward").CanExecute()));
        window.Shell.Find("button.forward").Click();
        tab.WaitForAssertion(() => Assert.Equal(childId.ToString(), Shown()));
    }

    [Fact]
    public async Task TheTabOverflowListsTheWindowsTabsAndAClickActivatesOne()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        var tab = window.View(window.Tabs.Tabs[0]);
        // Adds tabs until their count passes MaxVisibleTabs, so the last tab is surely outside the
        // visible strip.
        while (window.Tabs.Tabs.Count <= NorvanexWindowToolbar.MaxVisibleTabs)
            await window.Tabs.CreateBrainsTabAsync(false);
        var hidden = window.Tabs.Tabs[^1];

        window.Shell.WaitForAssertion(() => window.Shell.Find("button.tab-overflow").Click());
        // The overflow lists every tab, not only the hidden ones.
        tab.WaitForAssertion(() => Assert.Equal(window.Tabs.Tabs.Count, tab.FindAll(".popover .truncate").Count));
        tab.FindAll(".popover .cursor-pointer")[^1].Click();

        tab.WaitForAssertion(() => Assert.Equal(hidden.Id, window.Tabs.ActiveTabId));
        var pool = window.Program.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>();
        Assert.True(Electron.HostHook.Views[pool.GetSlotForTab(hidden.Id).BrowserViewId.ToString()].Visible);
    }

    [Fact]
    public async Task ANewTagFromTheMenusDialogIsMadeAndAppliedToTheThought()
    {
        var program = await StartedProgram.StartAsync();
        var store = program.Services.GetRequiredService<BrainStore>();
        var brainId = await store.CreateBrainAsync(Account.LOCAL_USER_ID, "Tagged " + Guid.NewGuid());
        using var window = await OpenedWindow.OpenAsync($"/brain/{brainId}");
        var tab = window.View(window.Tabs.Tabs[0]);
        tab.WaitForAssertion(() => tab.Find(".brain-page h1"));

        // The app menu's Thought > Set Tags > New Tag... (built on macOS only) sends the focused tab this.
        program.Services.GetRequiredService<CircuitMessageBus>().Publish(new CircuitMessage("native-menu-dynamic",
            System.Text.Json.JsonSerializer.Serialize(new { ListId = "Tags", ItemId = "create-new" }), 0, CircuitMessageSource.ServerApp) { TargetTabId = window.Tabs.ActiveTabId });
        // The message makes the tab open the new tag dialog.
        tab.WaitForAssertion(() => tab.Find(".simple-text-input-dialog input").Input("Urgent"));
        tab.Find(".simple-text-input-dialog button.ok").Click();

        var brain = store.TryOpen(brainId, Account.LOCAL_USER_ID)!;
        // The tag goes on the home thought, which is the thought the page shows.
        tab.WaitForAssertion(() => Assert.Equal("Urgent", Assert.Single(brain.GetThoughtGraphAsync(brain.Brain.HomeThoughtId, complete: false).Result.Data.Tags).Name));
        Assert.Empty(tab.FindAll(".simple-text-input-dialog"));
    }

    [Fact]
    public async Task MaintenanceModeShowsItsOverlayInTheTabAndClearsIt()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        var tab = window.View(window.Tabs.Tabs[0]);
        var manager = window.Program.Services.GetRequiredService<ElectronWindowManager>();

        // The callback runs while maintenance is on: the toolbar is hidden, and the progress and
        // completion message appear in the tab's overlay.
        Assert.True(await manager.EnterMaintenanceModeAsync("Upgrading brains", async progress =>
        {
            tab.WaitForAssertion(() => Assert.Equal("Upgrading brains", tab.Find(".maintenance-overlay .maintenance-message").TextContent));
            Assert.Empty(window.Shell.FindAll(".window-toolbar"));
            progress.Report(40);
            tab.WaitForAssertion(() => Assert.Equal("40", tab.Find(".maintenance-overlay progress").GetAttribute("value")));
            await manager.ShowMaintenanceCompleteAsync("Brains upgraded");
            tab.WaitForAssertion(() => Assert.Equal("Brains upgraded", tab.Find(".maintenance-message").TextContent));
            tab.WaitForAssertion(() => tab.Find(".maintenance-overlay button.maintenance-exit")); // done: the overlay offers Exit
        }));
        // Runs after the callback returns. The overlay is removed and the toolbar comes back.
        await manager.ExitMaintenanceModeAsync();

        tab.WaitForAssertion(() => Assert.Empty(tab.FindAll(".maintenance-overlay")));
        tab.Find(".brains-list-page");
        window.Shell.WaitForAssertion(() => window.Shell.Find(".window-toolbar"));
    }
}
