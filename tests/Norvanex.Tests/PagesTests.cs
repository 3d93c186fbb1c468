using Bunit;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using Xunit;

namespace Norvanex.Tests;

/// <summary>The app's routes in windows of the started program: each page as a window's or tab's browser shows it.</summary>
public class PagesTests
{
    /// <summary>
    /// The URI the rendered app's navigation manager holds right now; used to see where a page
    /// redirected.
    /// </summary>
    private static string Uri(IRenderedComponent<App> page) => page.Services.GetRequiredService<NavigationManager>().Uri;

    /// <summary>
    /// The brain belongs to the local user, so the pages that list and open brains find it.
    /// </summary>
    private static async Task<Guid> NewBrainAsync(string name) =>
        await (await StartedProgram.StartAsync()).Services.GetRequiredService<BrainStore>().CreateBrainAsync(Account.LOCAL_USER_ID, name);

    [Fact]
    public async Task TheLoadingPageTakesAWindowToItsShellAndATabsViewToTheTabsRoute()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        // A window's loading page goes to the shell route, which carries the window's own id.
        Assert.Contains($"/window?windowId={window.Window.Id}", Uri(window.Shell));

        var view = window.View(window.Tabs.Tabs[0]);
        Assert.EndsWith("/brains", Uri(view));
        view.WaitForAssertion(() => view.Find(".brains-list-page"));
        // The view's TabState is bound to the tab it shows.
        Assert.Equal(window.Tabs.Tabs[0].Id, view.Services.GetRequiredService<TabState>().TabId);
    }

    [Fact]
    public async Task TheWindowPageShowsTheWindowsTabsAndAClickShowsATabsView()
    {
        using var window = await OpenedWindow.OpenAsync("/brains");
        var first = window.Tabs.Tabs[0];
        // The second tab opens active, so clicking the first tab has a change to make.
        await window.Tabs.CreateBrainsTabAsync(true);

        window.Shell.WaitForAssertion(() => Assert.Equal(2, window.Shell.FindAll(".window-toolbar .tab").Count));
        window.Shell.FindAll(".window-toolbar .tab")[0].Click();

        Assert.Equal(first.Id, window.Tabs.ActiveTabId);
        var pool = window.Program.Services.GetRequiredService<ElectronGlobalWebViewPoolManager>();
        // Pool views are keyed by the browser view id as a string; the clicked tab's view becomes
        // visible.
        Assert.True(ElectronNET.API.Electron.HostHook.Views[pool.GetSlotForTab(first.Id).BrowserViewId.ToString()].Visible);
    }

    [Fact]
    public async Task TheBrainsListListsTheBrainsAndAClickOpensOne()
    {
        // A unique name, so Single finds exactly this brain among those made by other tests.
        var name = "Listed " + Guid.NewGuid();
        var brainId = await NewBrainAsync(name);
        using var window = await OpenedWindow.OpenAsync("/brains");
        var view = window.View(window.Tabs.Tabs[0]);

        // Inside WaitForAssertion so the click is retried until the list has loaded the new brain.
        view.WaitForAssertion(() => view.FindAll(".brain-name").Single(a => a.TextContent == name).Click());

        view.WaitForAssertion(() => Assert.Equal(brainId.ToString(), view.Find(".brain-page").GetAttribute("data-brain-id")));
        Assert.Contains($"/brain/{brainId}", Uri(view));
    }

    [Fact]
    public async Task TheBrainViewShowsTheThoughtAndNamesItsTabAfterTheBrain()
    {
        var brainId = await NewBrainAsync("Viewed " + Guid.NewGuid());
        using var window = await OpenedWindow.OpenAsync($"/brain/{brainId}");
        var view = window.View(window.Tabs.Tabs[0]);

        view.WaitForAssertion(() => Assert.StartsWith("Viewed", view.Find(".brain-page h1").TextContent));
        window.Shell.WaitForAssertion(() => Assert.StartsWith("Viewed", window.Shell.Find(".window-toolbar .tab.active").TextContent));
    }

    [Fact]
    public async Task TheWindowsTitleNamesTheBrainOfItsActiveTab()
    {
        var name = "Titled " + Guid.NewGuid();
        using var window = await OpenedWindow.OpenAsync($"/brain/{await NewBrainAsync(name)}");
        // Only the start of the title is fixed, and it is the brain's name.
        window.Shell.WaitForAssertion(() => Assert.StartsWith(name, window.Window.Title));

        await window.Tabs.CreateBrainsTabAsync(true);
        // The new brains tab is active, so the title follows its brain; clicking the first tab
        // brings the earlier name back.
        window.Shell.WaitForAssertion(() => Assert.Equal(window.Tabs.GetActiveTab().BrainName, window.Window.Title));
        window.Shell.FindAll(".window-toolbar .tab")[0].Click();
        window.Shell.WaitForAssertion(() => Assert.StartsWith(name, window.Window.Title));
    }

    [Fact]
    public async Task AnAgreementAcceptedAtAnOlderVersionIsToldOnTheLoadingPageThatAsksForItAgain()
    {
        using var window = await ProgramWindow.OpenAsync();
        var page = window.Render<Norvanex.Pages.LoadingPage>();
        var settings = window.Services.GetRequiredService<DesktopSettings>();
        // Version 1 counts as older than the current version, so the startup checks ask for the
        // agreement again.
        settings.EulaAcceptedVersion = 1;
        var checks = window.Services.GetRequiredService<StartupChecksService>().PerformStartupChecksAsync();

        page.WaitForAssertion(() => Assert.StartsWith("License agreement updated", page.Find(".notification").TextContent));
        // The checks wait on this dialog; completing it with true accepts and lets them finish.
        window.Services.GetRequiredService<HostedDialogService>().OpenDialogs.Single().Complete(true); // Accept
        await checks;
        Assert.Equal(VulcanShared.Model.EulaVersions.Current, settings.EulaAcceptedVersion);
    }

    [Fact]
    public async Task ATabsBrainIconIsTheBrainsThumbnailFromTheAssetServer()
    {
        var brainId = await NewBrainAsync("Iconic " + Guid.NewGuid());
        using var window = await OpenedWindow.OpenAsync($"/brain/{brainId}");
        // Written where the asset server reads a brain's thumbnail: the data directory, then the
        // user id, then the brain id.
        var thumbnail = Path.Combine(window.Program.Services.GetRequiredService<TheBrain.Core.CoreConfiguration>().BrainDataDirectory,
            Account.LOCAL_USER_ID.ToString(), brainId.ToString(), "brain-thumbnail.png");
        // Any bytes will do; they must come back from the server unchanged.
        var png = new byte[] { 137, 80, 78, 71 };
        await File.WriteAllBytesAsync(thumbnail, png);

        // The tab's icon source is an Electron-side URL; FromElectron turns it into a request the
        // test client can send.
        using var icon = await window.Program.Http.SendAsync(StartedProgram.FromElectron(window.Tabs.Tabs[0].BrainIconSrc));
        Assert.Equal(png, await icon.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task TheBrainBoxTabShowsTheBrainThatSendToBrainBoxFills()
    {
        var program = await StartedProgram.StartAsync();
        // Importing a file fills the BrainBox brain, which is then the only local brain with an
        // attachment.
        await program.Services.GetRequiredService<Venus.Services.BrainBoxFileImporter>().AddFilesToBrainBoxAsync([Path.GetTempFileName()]);
        var brainBox = program.Services.GetRequiredService<BrainStore>().ListBrains(Account.LOCAL_USER_ID).Single(b => b.Attachments.Count > 0);
        using var window = await OpenedWindow.OpenAsync("/brainbox");
        var view = window.View(window.Tabs.Tabs[0]);

        view.WaitForAssertion(() => Assert.Equal(brainBox.Id.ToString(), view.Find(".brain-page").GetAttribute("data-brain-id")));
        Assert.Equal("BrainBox", view.Find(".brain-page h1").TextContent);
        window.Shell.WaitForAssertion(() => Assert.StartsWith("BrainBox", window.Shell.Find(".window-toolbar .tab.active").TextContent));
    }

    [Fact]
    public async Task ThePageLoadsTheScriptsThatDefineWhatThePagesCall()
    {
        var program = await StartedProgram.StartAsync();
        var page = await (await program.Http.SendAsync(StartedProgram.FromElectron("/brains"))).Content.ReadAsStringAsync();
        var scripts = new Dictionary<string, string[]>
        {
            ["/" + System.Text.RegularExpressions.Regex.Match(page, "<script src=\"(js/[^\"]+)\"").Groups[1].Value] =
            [
                "vulcanDragAndDrop", "initLocalFileDrops", "startGlobalDropPrevention", "vulcanGestures", "init", "cleanup", "venusKeyboard", "setIgnoreGlobalKeyboardShortcuts",
                "addSubscriber", "setShortcuts", "initUndoContextTracking", "disposeUndoContextTracking", "getUndoContext", "nativeTextUndo", "nativeTextRedo",
                "venusUtils", "setHintRedirectModeFromDotNet", "clearHintRedirectMode", "showHintAt", "hideHint", "setBaseFontSize", "removeAppCssVars",
                "setIsDark", "venusDomUtils", "focusFirstEditControlUnlessFocusWithin", "getElementFitHeight", "observeElementHeight", "setCssVariable",
                "blockOutside", "getThemeStorageKey", "updateTheme", "adoptWindowTheme", "venusProbeGetIsDark", "venusImgRetry", "setDeepLinkHandler",
                "checkPendingDeepLink", "setBrainBoxFilesHandler", "checkPendingBrainBoxFiles", "setBrzFilesHandler", "checkPendingBrzFiles"
            ],
            ["/_content/VulcanShared/js/dist/web-embed.js"] = ["webEmbedHelper", "setDotNetHelper", "startTracking", "stopTracking"],
        };
        foreach (var (url, functions) in scripts)
        {
            var script = await program.Http.GetStringAsync(url);
            // A function counts as defined when its name is followed by "(", " = " or ": ", which
            // covers declarations, assignments and object members.
            Assert.All(functions, name => Assert.Matches($@"\b{name}(\(| = |: )", script));
        }
    }

    [Fact]
    public async Task TheSignInFormSignsANameInAndRefusesAnEmptyPasswordWhileSignUpIsRefused()
    {
        using var window = await ProgramWindow.OpenAsync();
        var clientInfo = window.Services.GetRequiredService<VulcanShared.Model.VulcanClientInfo>();
        var login = window.Show("/login");
        login.Find("input[name=user]").Input("ann@example.com");
        login.Find("form").Submit();
        // With no password the form shows an error and the user stays signed out.
        Assert.Contains("password", login.Find(".login-form .error").TextContent);
        Assert.False(clientInfo.IsLoggedIn);

        login.Find("input[name=password]").Input("secret");
        login.Find("form").Submit();
        try
        {
            login.WaitForAssertion(() => Assert.EndsWith("/brains", Uri(login)));
            Assert.Equal("ann@example.com", clientInfo.Account!.Username);
            Assert.Equal(clientInfo.UserId, window.Services.GetRequiredService<DesktopSettings>().LastUserId);
        }
        finally
        {
            // Signing out in finally returns the client to the local user even when the assertions
            // fail.
            await window.Services.GetRequiredService<VulcanShared.Services.AccountSwitchService>().SignOutAsync(0);
        }
        Assert.Equal(Account.LOCAL_USER_ID, clientInfo.UserId);

        var signUp = window.Show("/signup");
        signUp.Find("form").Submit();
        // Sign-up is never completed here; submitting it reports that the server can't be reached.
        Assert.Contains("can't be reached", signUp.Find(".create-account-form .error").TextContent);
    }

    [Fact]
    public async Task SignInWithTheBrowserSignsInTheCodeItsCallbackBringsBack()
    {
        using var window = await ProgramWindow.OpenAsync();
        var clientInfo = window.Services.GetRequiredService<VulcanShared.Model.VulcanClientInfo>();
        var login = window.Show("/login");
        login.Find("button.browser-sign-in").Click();
        // The state value is taken from the last URL handed to the shell, and the callback brings
        // the same value back.
        var state = ElectronNET.API.Electron.Shell.Requests.Last().Split("state=")[1];
        // The callback, as the window's page hands it on.
        ExternalAuthProviderBase.HandleAuthCallback($"brain://auth0/callback?code=browser-user&state={state}");
        try
        {
            login.WaitForAssertion(() => Assert.Equal("browser-user", clientInfo.Account?.Username));
        }
        finally
        {
            await window.Services.GetRequiredService<VulcanShared.Services.AccountSwitchService>().SignOutAsync(0);
        }
    }

    [Fact]
    public async Task TheInternalPagesShowTheirStateAndTheBenchmarkRunsItsCanvasModule()
    {
        using var window = await ProgramWindow.OpenAsync();
        Assert.Contains("\"Platform\": \"Norvanex\"", window.Show("/app-state").Find("pre.app-state").TextContent);
        Assert.Contains("Version15.0.0.0", window.Show("/debug").Find("dl.debug-page").TextContent);
        Assert.NotNull(window.Show("/venus").Find(".venus-demo button.show-popover"));
        Assert.NotNull(window.Show("/close").Find("div.h-screen.w-screen"));

        var module = window.JSInterop.SetupModule("./_content/VulcanShared/js/dist/graphicsBenchmark.js");
        // Initialize is answered with true so the page lets the benchmark start.
        module.Setup<bool>("graphicsBenchmark.initialize", _ => true).SetResult(true);
        var benchmark = window.Show("/graphics-benchmark");
        benchmark.WaitForAssertion(() => benchmark.FindAll("button").Single(b => b.TextContent == "Start").Click());
        // Arguments in order: the canvas id, the renderer kind, 1000, then the ids of the two
        // display elements.
        Assert.Equal(new object[] { "benchmark-canvas", "canvas2d", 1000, "fps-display", "renderer-info" }, module.Invocations["graphicsBenchmark.initialize"].Single().Arguments);
        Assert.Single(module.Invocations["graphicsBenchmark.start"]);
        benchmark.FindAll("button").Single(b => b.TextContent == "Stop").Click();
        Assert.Single(module.Invocations["graphicsBenchmark.stop"]);
    }

    [Fact]
    public async Task LightweightRouteRendersTheRegisteredComponentForItsWindow()
    {
        using var window = await ProgramWindow.OpenAsync();
        Assert.True(LightweightComponentRegistry.IsRegistered(nameof(Norvanex.Components.DialogWindowHost))); // Program registers it
        // A component of its own: a shown DialogWindowHost would offer itself to the program as its spare dialog window.
        LightweightComponentRegistry.Register<Norvanex.Components.LightweightTestComponent>();
        var page = window.Show("/lightweight?windowId=4&component=LightweightTestComponent");
        Assert.NotNull(page.FindComponent<Norvanex.Components.LightweightTestComponent>());
        Assert.True(window.Services.GetRequiredService<ElectronCircuitContext>().IsLightweight);
        // An unregistered component name renders a not-found message in the page.
        Assert.Contains("Component 'Nope' not found", window.Show("/lightweight?windowId=4&component=Nope").Markup);
    }

    [Fact]
    public async Task UnknownRouteShowsNotFound()
    {
        using var window = await ProgramWindow.OpenAsync();
        Assert.Contains("nothing at this address", window.Show("/no-such-page").Markup);
    }

    [Fact]
    public async Task SignInOnlyChannelKeepsTheAppOnTheSignInPage()
    {
        using var window = await ProgramWindow.OpenAsync();
        window.Services.AddSingleton(new ChannelSignInGate { IsSignInOnly = true }); // this window's gate, not the shared program's
        var page = window.Show("/brains");
        // The gate sends /brains to the sign-in page.
        Assert.EndsWith("/login", Uri(page));
        Assert.NotNull(page.Find(".login-form"));
    }
}
