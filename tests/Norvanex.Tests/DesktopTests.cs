using System.Reflection;
using System.Runtime.Loader;
using Deku.Services;
using Deku.Services.Platform;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Pages;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Cloud.Core;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using VulcanShared.Services.ExternalAuth;
using Bunit;
using Xunit;

namespace Norvanex.Tests;

/// <summary>Desktop integration through the started program: clipboard, files, associations, notifications, tray, quick capture, updates, deep links.</summary>
public class DesktopTests
{
    /// <summary>
    /// Polls about every 50 ms for up to 100 tries (roughly 5 s), then checks the condition once
    /// more so a late success still passes and a timeout fails the test.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>The program's first window as its renderer shows it; like that renderer, it stays open while the program runs.</summary>
    private static readonly Lazy<Task<(ProgramWindow Main, WindowPage Page, ElectronWindowTabManager Tabs)>> FirstWindow = new(async () =>
    {
        var main = await ProgramWindow.OpenAsync();
        var id = Electron.WindowManager.BrowserWindows.First(w => w.Url != null).Id;
        var page = main.Show($"/window?windowId={id}").FindComponent<WindowPage>().Instance;
        // Waits until the page has registered its brz handler through JS interop, so a test
        // calling HandleBrzFilesAvailable doesn't run ahead of it.
        await Until(() => main.JSInterop.Invocations["setBrzFilesHandler"].Count > 0);
        return (main, page, main.Program.Services.GetRequiredService<ElectronWindowManager>().GetWindowTabManager(id));
    });

    /// <summary>
    /// Holds every view for the rest of the run, so a view shown by one test stays open.
    /// </summary>
    private static readonly List<ProgramWindow> Views = [];

    /// <summary>A view of one of the window's tabs at a brain page (the loading page hands a view its tab's state); it stays open too.</summary>
    private static (ProgramWindow View, NavigationManager Navigation) ShowTab(StartedProgram program, ElectronWindowTabManager tabs, IBrainTab tab, Guid brainId)
    {
        var view = new ProgramWindow(program);
        Views.Add(view);
        // The tab's state is handed over before Show, so the view starts on that tab rather than
        // on a state of its own.
        view.Services.GetRequiredService<TabState>().SetProxyTabState(tab.TabState);
        // The slot is the tab's position in the window's tab list.
        view.Show($"/brain/{brainId}?poolView=true&windowId={tabs.WindowId}&slotId={tabs.Tabs.ToList().IndexOf(tab)}");
        return (view, view.Services.GetRequiredService<NavigationManager>());
    }

    [Fact]
    public async Task MarkdownAssociationIsLeftToTheInstalledAppAndOtherwiseSetThroughMimeappsList()
    {
        var program = await StartedProgram.StartAsync();
        var isolated = program.Services.GetRequiredService<ILocalFileAssociations>();
        // A development run leaves associations to the installed app: the state stays undetermined
        // and the request returns a message instead of changing anything.
        Assert.Equal(DefaultAppState.Undetermined, await isolated.GetMarkdownStateAsync());
        Assert.Contains("installed", await isolated.MakeDefaultForMarkdownAsync());

        // The program's HOME is kept so it can be put back at the end.
        var (home, programHome) = (Directory.CreateTempSubdirectory("norvanex-mime-").FullName, Environment.GetEnvironmentVariable("HOME"));
        Environment.SetEnvironmentVariable("HOME", home);
        // With the XDG home variables unset, lookups fall back to HOME's .config and .local/share.
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
            Environment.SetEnvironmentVariable(name, null);
        // The system-wide search dirs point at a directory that doesn't exist, so only entries
        // under the temporary HOME count.
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", Path.Combine(home, "none"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", Path.Combine(home, "none"));
        var associations = new LinuxLocalFileAssociations();
        Assert.Equal(DefaultAppState.NotInstalled, await associations.GetMarkdownStateAsync());

        var applications = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "applications")).FullName;
        // A desktop entry in the user's applications folder makes the app count as installed.
        File.WriteAllText(Path.Combine(applications, "com.welrelio.norvanex.desktop"), "[Desktop Entry]\nName=TheBrain\n");
        Assert.Equal(DefaultAppState.NotDefault, await associations.GetMarkdownStateAsync());

        var list = Path.Combine(home, ".config", "mimeapps.list");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        // Another program is already the markdown default, in both sections.
        File.WriteAllText(list, "[Added Associations]\ntext/markdown=vim.desktop;\n[Default Applications]\ntext/markdown=vim.desktop;\ntext/plain=vim.desktop;\n");
        Assert.Equal(DefaultAppState.OtherProgram, await associations.GetMarkdownStateAsync());

        // Null means the default was set.
        Assert.Null(await associations.MakeDefaultForMarkdownAsync());
        Assert.Equal(DefaultAppState.ThuleDisplaying, await associations.GetMarkdownStateAsync());
        var text = File.ReadAllText(list);
        // Only the default is replaced: the added association for the other program stays, and so
        // does its text/plain default.
        Assert.Contains("[Added Associations]\ntext/markdown=vim.desktop;", text);
        Assert.Contains("[Default Applications]\ntext/markdown=com.welrelio.norvanex.desktop;\ntext/plain=vim.desktop;", text);
        // The app's markdown line is written once, not added beside an existing one.
        Assert.Single(text.Split('\n'), line => line.StartsWith("text/markdown=com."));
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", null);
        Environment.SetEnvironmentVariable("HOME", programHome);
    }

    [Fact]
    public void WindowsFileTypesFallBackToTheDefaultListOffWindows()
    {
        // Off Windows this yields the same list as the default accessor, and that list includes
        // .md.
        var types = new WindowsFileTypeAccessor().GetKnownFileTypes();
        Assert.Equal(new DefaultFileTypeAccessor().GetKnownFileTypes(), types);
        Assert.Contains(types, type => type.Extension == ".md");
    }

    [Fact]
    public async Task BrzFilesOpenedThroughElectronAreImportedAndOpenedOnceByTheWindowsActiveTab()
    {
        var (main, page, tabs) = await FirstWindow.Value;
        // The active tab gets a view, so a tab in this window can take the opened file.
        ShowTab(main.Program, tabs, tabs.Tabs.First(t => t.Id == tabs.ActiveTabId), Guid.NewGuid());
        var name = "Archived " + Guid.NewGuid();
        var (brainId, brz) = await ContainerTests.BrainArchiveAsync(main.Program, name);
        // The renderer reports the archive as the one pending file.
        main.JSInterop.Setup<string[]?>("checkPendingBrzFiles").SetResult([brz]);

        page.HandleBrzFilesAvailable();
        // A tab with the same name but a different brain id shows the archive was imported as a
        // new brain.
        await Until(() => tabs.Tabs.Any(t => t.BrainName == name && t.BrainId != brainId));
        // Two brains by that name, the original and one import, so the file was imported only
        // once.
        Assert.Equal(2, main.Program.Services.GetRequiredService<BrainStore>().ListBrains(TheBrain.Client.Model.Account.LOCAL_USER_ID).Count(b => b.Name == name));
        // The window's queue is drained after the import.
        Assert.False(main.Program.Services.GetRequiredService<BrzFileOpenQueue>().HasPaths(tabs.WindowId));
    }

    [Fact]
    public async Task RecentLocalFilesArePersistedNewestFirstAndKeptInStepWithTheOs()
    {
        var program = await StartedProgram.StartAsync();
        var recent = program.Services.GetRequiredService<IRecentLocalFiles>();
        int changes = 0;
        recent.Changed += () => changes++;

        recent.Add("/notes/a.md");
        recent.Add("/notes/b.md");
        // Adding a path again moves it to the front instead of listing it twice.
        recent.Add("/notes/a.md");
        Assert.Equal(["/notes/a.md", "/notes/b.md"], recent.Paths.Take(2));
        var settings = new DesktopSettings(program.Services.GetRequiredService<TheBrain.Core.CoreConfiguration>());
        // A fresh instance over the same settings sees the same order, so the list is persisted.
        Assert.Equal(["/notes/a.md", "/notes/b.md"], new ElectronRecentLocalFiles(settings).Paths.Take(2));
        Assert.Contains("/notes/b.md", Electron.App.RecentDocuments);

        recent.Remove("/notes/missing.md");
        // The three adds and the removal of a path never added together raise Changed three times.
        Assert.Equal(3, changes);
        recent.Clear();
        Assert.Empty(recent.Paths);
        // Clearing also clears the OS recent documents.
        Assert.Empty(Electron.App.RecentDocuments);
    }

    [Fact]
    public async Task SsoSignInOpensTheBrowserAndFinishesOnTheCallback()
    {
        var program = await StartedProgram.StartAsync();
        var provider = program.Services.GetRequiredService<IExternalAuthProvider>();
        var signIn = provider.SignInAsync();
        var server = program.Services.GetRequiredService<CloudConfiguration>().ServerUrl;
        // The browser opens the server's SSO start page with a code response and a brain redirect.
        Assert.StartsWith($"openExternal {server}/sso/start?response_type=code&redirect_uri=brain", Electron.Shell.Requests.Last());

        // A callback whose state doesn't match ends the pending sign-in with null, even though it
        // carries a code.
        ExternalAuthProviderBase.HandleAuthCallback("https://app.example/auth/callback?code=other&state=stale");
        Assert.Null(await signIn);

        signIn = provider.SignInAsync();
        // Takes everything after "state=" in the opened URL, so state must be the last parameter.
        var state = Electron.Shell.Requests.Last().Split("state=")[1];
        ExternalAuthProviderBase.HandleAuthCallback($"brain://auth0/callback?code=abc&state={state}");
        Assert.Equal("abc", await signIn);
    }

    [Fact]
    public async Task TheSplashPreviewOpensAWindowOnTheShippedSplashPage()
    {
        var program = await StartedProgram.StartAsync();
        await program.Services.GetRequiredService<ElectronDekuBridge>().OpenSplashWindowAsync();
        var splash = Electron.WindowManager.BrowserWindows.Single(w => w.Url?.EndsWith("/splash.html") == true);
        // The page is read from disk through the window's file URL.
        Assert.Contains("WelreLio", File.ReadAllText(new Uri(splash.Url!).LocalPath));
        // Closed so later lookups of a window by URL don't pick up the splash.
        splash.Close();
    }

    [Fact]
    public async Task TextImagesAndCustomFormatsRoundTripThroughTheClipboardService()
    {
        var clipboard = (await StartedProgram.StartAsync()).Services.GetRequiredService<IClipboardService>();

        Assert.True(await clipboard.SetTextAsync("a thought"));
        Assert.Equal("a thought", await clipboard.GetTextAsync());
        // Setting text leaves no image behind.
        Assert.False(await clipboard.HasImageAsync());

        // A 3×2 red image; pixel (2, 1) is its bottom-right corner.
        using var bitmap = new SkiaSharp.SKBitmap(3, 2);
        bitmap.Erase(SkiaSharp.SKColors.Red);
        var png = SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
        Assert.True(await clipboard.SetImageFromBytesAsync(png));
        Assert.True(await clipboard.HasImageAsync());
        using var pasted = SkiaSharp.SKBitmap.Decode(await clipboard.GetImageAsync());
        Assert.Equal((3, 2), (pasted.Width, pasted.Height));
        Assert.Equal(SkiaSharp.SKColors.Red, pasted.GetPixel(2, 1));

        // 300 KiB of random bytes, so the custom format must come back byte for byte at that size.
        var thoughts = new byte[300 * 1024];
        Random.Shared.NextBytes(thoughts);
        Assert.True(await clipboard.SetAllFormatsAsync("text", "<b>text</b>", "application/x-thebrain-thoughts", thoughts));
        Assert.True(await clipboard.ContainsFormatAsync("application/x-thebrain-thoughts"));
        Assert.Equal(thoughts, await clipboard.GetDataAsync("application/x-thebrain-thoughts"));
        // Setting all formats also sets the plain text.
        Assert.Equal("text", await clipboard.GetTextAsync());
        Assert.False(await clipboard.HasFilesAsync());
    }

    [Fact]
    public async Task TheLogDirectoryIsHandedToTheHostAndDevToolsOpenOnlyWithTodaysPasswordForTheEmail()
    {
        // The host's "open log folder" item gets the program's log directory at start-up.
        await StartedProgram.StartAsync();
        Assert.Equal(TheBrain.Sys.Logging.LogManager.LogOutputDirectory, Electron.HostHook.LastCalls["diagnostics-setLogDirectory"][0]);

        var access = new DevToolsAccessService();
        var password = DevToolsAccessService.GeneratePassword("Ann@Example.com");
        // A password made for one email is refused for another.
        Assert.False(access.TryEnableDevTools("bob@example.com", password));
        Assert.False(access.IsDevToolsEnabled);
        Assert.Null(access.TimeRemaining);

        // Email case doesn't matter, and neither does the password's case.
        Assert.True(access.TryEnableDevTools("ann@example.com", password.ToUpperInvariant()));
        Assert.True(access.IsDevToolsEnabled);
        Assert.StartsWith("7:5", access.TimeRemaining);
    }

    [Fact]
    public async Task UpdateCheckFindsNoNewerVersionAndAnInteractiveUpdateFails()
    {
        var helper = (ElectronUpdateHelper)(await StartedProgram.StartAsync()).Services.GetRequiredService<IUpdateHelper>();
        var failed = false;
        helper.OnUpdateFailed += (_, _) => failed = true;
        // Null means no newer version was found.
        Assert.Null(await helper.CheckForUpdateAsync());
        // The interactive update fails and raises OnUpdateFailed.
        Assert.False(await helper.RunUpdateAsync(interactive: true));
        Assert.True(failed);
    }

    [Fact]
    public async Task TrayShowsItsMenuAndBadgeAndTheInstalledAppStartsHiddenAtLogin()
    {
        var tray = (await StartedProgram.StartAsync()).Services.GetRequiredService<ITrayResidencyService>();
        // The current status is kept so the finally block can restore it.
        var before = await tray.GetStatusAsync();
        // HOME points at the program's home, so the autostart entry lands at the path checked
        // here.
        Environment.SetEnvironmentVariable("HOME", StartedProgram.Home);
        var entry = Path.Combine(StartedProgram.Home, ".config", "autostart", "com.welrelio.norvanex.desktop");
        try
        {
            Assert.True((await tray.ApplyAsync(keepInTray: true, startHiddenAtLogin: true)).KeepInTray);
            Assert.True(Electron.Tray.IsShown);
            Assert.Equal(["Open", "New Quick Thought", null, "Quit"], Electron.Tray.MenuItems.Select(item => item.Label));
            // While it stays in the tray, closing every window no longer quits.
            Assert.False(Electron.WindowManager.IsQuitOnWindowAllClosed);
            Assert.False(File.Exists(entry)); // a development run registers no login item

            // An unsent quick note switches the tray icon; it is reset so later tests see the
            // usual icon.
            QuickCaptureBridge.SetHasUnsentNote(true);
            await Until(() => Electron.Tray.Image?.EndsWith("tray-icon-unsent.png") == true);
            QuickCaptureBridge.SetHasUnsentNote(false);

            await tray.ApplyAsync(keepInTray: false, startHiddenAtLogin: false);
            Assert.False(Electron.Tray.IsShown);
            Assert.True(Electron.WindowManager.IsQuitOnWindowAllClosed);
        }
        finally
        {
            await tray.ApplyAsync(before.KeepInTray, before.StartHiddenAtLogin);
        }

        var app = new InstalledApp();
        // The installed copy gets its own settings file, a localizer over a new core
        // configuration, and an empty service provider.
        dynamic installed = app.New(typeof(ElectronTrayResidencyService), app.Settings(), app.New(typeof(TheBrain.Core.CoreConfigurationLocalizer),
            app.New(typeof(TheBrain.Core.CoreConfiguration)), null!), new ServiceCollection().BuildServiceProvider());
        await installed.ApplyAsync(true, true);
        // The login entry starts this executable hidden.
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\" --hidden", File.ReadAllText(entry));
        await installed.ApplyAsync(false, false);
        Assert.False(File.Exists(entry));
        // Unloading frees the collectible copy.
        app.Unload();
    }

    [Fact]
    public async Task LinuxOpenerOpensAndRevealsThroughTheShellAndCopiesForFileManagers()
    {
        var program = await StartedProgram.StartAsync();
        using var scope = program.Services.CreateScope();
        var opener = scope.ServiceProvider.GetRequiredService<IFileOpener>();
        var file = Path.Combine(StartedProgram.Home, "notes-" + Guid.NewGuid(), "a.md");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "# a");

        Assert.Equal(FileOpenResult.Succeeded, await opener.OpenFileAsync(file));
        Assert.Equal("openPath " + file, Electron.Shell.Requests.Last());
        Assert.Equal(FileOpenResult.Succeeded, await opener.ShowFileInFolderAsync(file));
        // Revealing a file opens its containing folder.
        Assert.Equal("openPath " + Path.GetDirectoryName(file), Electron.Shell.Requests.Last());
        Assert.Equal(FileOpenResult.NotFound, await opener.OpenFileAsync(file + ".gone"));

        await opener.CutFileToClipboardAsync(file);
        var clipboard = program.Services.GetRequiredService<IClipboardService>();
        Assert.True(await clipboard.HasFilesAsync());
        // The cut file is put on the clipboard as a file list holding just that path.
        Assert.Equal([file], await clipboard.GetFilePathsAsync());
    }

    [Fact]
    public async Task DueRemindersShowAToastOnceAndLaterOnesWait()
    {
        var service = (await StartedProgram.StartAsync()).Services.GetRequiredService<INotificationManagerService>();
        // The event starts in 5 minutes with a 10-minute reminder, so its reminder time passed 5
        // minutes ago and the toast shows at once.
        var due = new TheBrain.Core.Model.CalendarEvent
        {
            Id = Guid.NewGuid(), BrainId = Guid.NewGuid(), SourceId = Guid.NewGuid(), Summary = "Dentist", Location = "Main St",
            StartUtc = DateTime.UtcNow.AddMinutes(5), ReminderMinutes = 10,
        };
        // Toasts already shown by earlier tests are counted first, so only new ones are checked.
        var shown = Windows.UI.Notifications.ToastNotificationManager.Shown.Count;
        Assert.True(await service.ScheduleReminderAsync(due, "Health"));
        var toast = Windows.UI.Notifications.ToastNotificationManager.Shown.Last();
        var xml = toast.Content.GetXml();
        Assert.Contains("<text id=\"1\">Dentist</text><text id=\"2\">Health • ", xml);
        Assert.Contains("\nLocation: Main St</text>", xml);
        // The launch arguments carry the event, brain and source ids.
        Assert.Contains($"launch=\"eventId={due.Id};brainId={due.BrainId};sourceId={due.SourceId}\"", xml);
        Assert.Contains("scenario=\"reminder\"", xml);
        // Tag is the event id and Group the brain id.
        Assert.Equal((due.Id.ToString(), due.BrainId.ToString()), (toast.Tag, toast.Group));

        // Scheduling the same event again shows nothing new.
        Assert.False(await service.ScheduleReminderAsync(due, "Health"));
        // The reminder falls 1 h 50 min from now, so it is accepted but not shown yet.
        var later = new TheBrain.Core.Model.CalendarEvent { Id = Guid.NewGuid(), StartUtc = DateTime.UtcNow.AddHours(2), ReminderMinutes = 10 };
        Assert.True(await service.ScheduleReminderAsync(later, "Health"));
        // An event with nothing but an id is refused.
        Assert.False(await service.ScheduleReminderAsync(new TheBrain.Core.Model.CalendarEvent { Id = Guid.NewGuid() }, "Health"));
        // Of the three accepted calls, only the due one produced a toast.
        Assert.Equal(shown + 1, Windows.UI.Notifications.ToastNotificationManager.Shown.Count);

        // The program started the checks: a reminder due in a second shows once it is due.
        var soon = new TheBrain.Core.Model.CalendarEvent { Id = Guid.NewGuid(), StartUtc = DateTime.UtcNow.AddSeconds(1), ReminderMinutes = 0 };
        Assert.True(await service.ScheduleReminderAsync(soon, "Health"));
        // Polls every 50 ms for up to 300 tries (about 15 s) for the toast.
        for (var i = 0; i < 300 && !Windows.UI.Notifications.ToastNotificationManager.Shown.Any(t => t.Tag == soon.Id.ToString()); i++) await Task.Delay(50);
        // Shown exactly once, even though the checks keep running.
        Assert.Single(Windows.UI.Notifications.ToastNotificationManager.Shown, t => t.Tag == soon.Id.ToString());
    }

    /// <summary>The installed app: a second copy of the program's code and of the Electron stand-in (statics of their own), started packaged.</summary>
    private sealed class InstalledApp : AssemblyLoadContext
    {
        private readonly Assembly _norvanex, _stubs;

        /// <summary>
        /// Collectible, so Unload can free the copy's assemblies.
        /// </summary>
        public InstalledApp() : base("installed app", isCollectible: true)
        {
            (_norvanex, _stubs) = (LoadFromAssemblyName(new("Norvanex")), LoadFromAssemblyName(new("Stubs")));
            // Packaged start-up makes the copy's isolation check come out false. The variable is
            // cleared in finally so the running program and later copies don't see it.
            Environment.SetEnvironmentVariable("ELECTRON_STARTUP_METHOD", "PackagedDotnetFirst");
            // Read from the copy's type through reflection, since the test's own
            // DevelopmentIsolation is a different type with its own statics.
            try { Assert.False((bool)_norvanex.GetType(typeof(DevelopmentIsolation).FullName!)!.GetProperty("IsIsolated")!.GetValue(null)!); }
            finally { Environment.SetEnvironmentVariable("ELECTRON_STARTUP_METHOD", null); }
        }

        // Its own NLog too: the copy's log set-up must not take over the running program's log.
        protected override Assembly? Load(AssemblyName name) => name.Name is "Norvanex" or "Stubs" or "NLog"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

        /// <summary>
        /// Types from the copy differ from the test's, so arguments must be objects from this
        /// context, from New or Settings.
        /// </summary>
        public object New(Type type, params object?[] args) => Activator.CreateInstance(_norvanex.GetType(type.FullName!)!, args)!;
        /// <summary>
        /// Each call uses a fresh settings file.
        /// </summary>
        public object Settings() => New(typeof(DesktopSettings), Path.Combine(StartedProgram.Home, Guid.NewGuid() + ".json"));
        /// <summary>
        /// Reads a static of the copy's Electron class, so it sees what the copy registered, not
        /// what the test process did.
        /// </summary>
        public dynamic Electron(string name) => _stubs.GetType(typeof(Electron).FullName!)!.GetProperty(name)!.GetValue(null)!;
    }

    [Fact]
    public async Task InstalledAppRegistersTheHotkeyAndReRegistersItWhenTheSettingChanges()
    {
        // The test process is an isolated development run: it leaves the shortcut to the installed app.
        var program = await StartedProgram.StartAsync();
        Assert.True(DevelopmentIsolation.IsIsolated);
        // The running program is isolated, so its hotkey service registers nothing.
        Assert.False((await program.Services.GetRequiredService<IQuickCaptureHotkeyService>().GetStatusAsync()).Registered);

        var app = new InstalledApp();
        dynamic hotkeys = app.New(typeof(ElectronQuickCaptureHotkeyService), app.Settings());
        var shortcuts = app.Electron("GlobalShortcut");
        // The current settings register the shortcut Alt+Shift+U.
        Assert.True((await hotkeys.ApplyCurrentSettingsAsync()).Registered);
        Assert.Equal(["Alt+Shift+U"], (IEnumerable<string>)shortcuts.Registered);
        // A new shortcut replaces the old one rather than adding to it.
        Assert.True((await hotkeys.ApplyAsync(true, "Control+Alt+Q")).Registered);
        Assert.Equal(["Control+Alt+Q"], (IEnumerable<string>)shortcuts.Registered);
        // Turning it off unregisters every shortcut.
        Assert.False((await hotkeys.ApplyAsync(false, "")).Registered);
        Assert.Empty((IEnumerable<string>)shortcuts.Registered);
        app.Unload();
    }

    [Fact]
    public async Task DeepLinksFromElectronReachTheWindowAndTabThatHoldTheBrain()
    {
        var (main, page, tabs) = await FirstWindow.Value;
        // The active tab gets a view before any link arrives.
        ShowTab(main.Program, tabs, tabs.Tabs.First(t => t.Id == tabs.ActiveTabId), Guid.NewGuid());
        Guid brainId = Guid.NewGuid(), thoughtId = Guid.NewGuid();

        // A brain that no window holds: the focused window's active tab takes it, and the window opens a tab for the brain.
        Electron.WindowManager.BrowserWindows.First(w => w.Id == tabs.WindowId).Focus();
        page.HandleDeepLinkFromElectron($"brain://{brainId}/{thoughtId}");
        await Until(() => tabs.Tabs.Any(t => t.BrainId == brainId && t.Id == tabs.ActiveTabId));

        // The tab that holds the brain takes the next link: held until its view marches in, then handed to it.
        page.HandleDeepLinkFromElectron($"brain://{brainId}/{thoughtId = Guid.NewGuid()}");
        var (_, navigation) = ShowTab(main.Program, tabs, tabs.Tabs.Single(t => t.BrainId == brainId), brainId);
        await Until(() => navigation.Uri.EndsWith($"/brain/{brainId}/{thoughtId}"));

        // Once it is up, the link reaches it through the message bus.
        page.HandleDeepLinkFromElectron($"brain://{brainId}/{thoughtId = Guid.NewGuid()}");
        await Until(() => navigation.Uri.EndsWith($"/brain/{brainId}/{thoughtId}"));

        // While another tab is active, the link activates the brain's tab and opens no other.
        await tabs.CreateBrainsTabAsync(activateTab: true);
        page.HandleDeepLinkFromElectron($"brain://{brainId}/{thoughtId = Guid.NewGuid()}");
        await Until(() => navigation.Uri.EndsWith($"/brain/{brainId}/{thoughtId}"));
        Assert.Equal(tabs.Tabs.Single(t => t.BrainId == brainId).Id, tabs.ActiveTabId);
        // So does a link to the brain alone; the next link still reaches that one tab.
        await tabs.CreateBrainsTabAsync(activateTab: true);
        page.HandleDeepLinkFromElectron($"brain://{brainId}");
        page.HandleDeepLinkFromElectron($"brain://{brainId}/{thoughtId = Guid.NewGuid()}");
        await Until(() => navigation.Uri.EndsWith($"/brain/{brainId}/{thoughtId}"));
        Assert.Equal(tabs.Tabs.Single(t => t.BrainId == brainId).Id, tabs.ActiveTabId);

        // With no window at all (a copy of the program before its first window), the link waits for the first window's container.
        var app = new InstalledApp();
        dynamic coordinator = app.New(typeof(ElectronDeepLinkCoordinator), app.New(typeof(DeepLinkService)), null, app.New(typeof(CircuitMessageBus)));
        await coordinator.HandleDeepLinkAsync($"brain://{brainId}");
        // The first container to register takes the waiting link.
        Assert.Equal($"brain://{brainId}", (string)coordinator.RegisterContainerAndGetPendingDeepLink(1));
        // A second container gets nothing: the link is handed out only once.
        Assert.Null((string?)coordinator.RegisterContainerAndGetPendingDeepLink(2));
        app.Unload();
    }
}
