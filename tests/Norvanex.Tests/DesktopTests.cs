using Deku.Services;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Cloud.Core;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

/// <summary>Desktop integration: clipboard, files, associations, notifications, tray, quick capture, updates, deep links.</summary>
public class DesktopTests
{
    private static string ScratchHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "norvanex-desktop-" + Guid.NewGuid());
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CONFIG_DIRS", "XDG_DATA_DIRS" })
            Environment.SetEnvironmentVariable(name, null);
        return home;
    }

    [Fact]
    public async Task MarkdownAssociationIsReadAndSetThroughMimeappsList()
    {
        var home = ScratchHome();
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", Path.Combine(home, "none"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_DIRS", Path.Combine(home, "none"));
        var associations = new LinuxLocalFileAssociations();
        Assert.Equal(DefaultAppState.NotInstalled, await associations.GetMarkdownStateAsync());

        var applications = Directory.CreateDirectory(Path.Combine(home, ".local", "share", "applications")).FullName;
        File.WriteAllText(Path.Combine(applications, "com.welrelio.norvanex.desktop"), "[Desktop Entry]\nName=TheBrain\n");
        Assert.Equal(DefaultAppState.NotDefault, await associations.GetMarkdownStateAsync());

        var list = Path.Combine(home, ".config", "mimeapps.list");
        Directory.CreateDirectory(Path.GetDirectoryName(list)!);
        File.WriteAllText(list, "[Added Associations]\ntext/markdown=vim.desktop;\n[Default Applications]\ntext/markdown=vim.desktop;\ntext/plain=vim.desktop;\n");
        Assert.Equal(DefaultAppState.OtherProgram, await associations.GetMarkdownStateAsync());

        Assert.Null(await associations.MakeDefaultForMarkdownAsync());
        Assert.Equal(DefaultAppState.ThuleDisplaying, await associations.GetMarkdownStateAsync());
        var text = File.ReadAllText(list);
        Assert.Contains("[Added Associations]\ntext/markdown=vim.desktop;", text);
        Assert.Contains("[Default Applications]\ntext/markdown=com.welrelio.norvanex.desktop;\ntext/plain=vim.desktop;", text);
        Assert.Single(text.Split('\n'), line => line.StartsWith("text/markdown=com."));
    }

    [Fact]
    public void WindowsFileTypesFallBackToTheDefaultListOffWindows()
    {
        var types = new WindowsFileTypeAccessor().GetKnownFileTypes();
        Assert.Equal(new DefaultFileTypeAccessor().GetKnownFileTypes(), types);
        Assert.Contains(types, type => type.Extension == ".md");
    }

    [Fact]
    public void BrzPathsQueuedForAWindowAreHandedOverOnce()
    {
        var queue = new BrzFileOpenQueue();
        queue.Enqueue(3, ["/tmp/a.brz"]);
        queue.Enqueue(3, ["/tmp/b.brz"]);
        Assert.True(queue.HasPaths(3));
        Assert.False(queue.HasPaths(4));
        Assert.Equal(["/tmp/a.brz", "/tmp/b.brz"], queue.TakeAll(3));
        Assert.False(queue.HasPaths(3));
        Assert.Empty(queue.TakeAll(3));
    }

    [Fact]
    public void RecentLocalFilesArePersistedNewestFirstAndKeptInStepWithTheOs()
    {
        var home = ScratchHome();
        var settingsPath = Path.Combine(home, "desktop-settings.json");
        var recent = new ElectronRecentLocalFiles(new DesktopSettings(settingsPath));
        int changes = 0;
        recent.Changed += () => changes++;

        recent.Add("/notes/a.md");
        recent.Add("/notes/b.md");
        recent.Add("/notes/a.md");
        Assert.Equal(["/notes/a.md", "/notes/b.md"], recent.Paths);
        Assert.Equal(["/notes/a.md", "/notes/b.md"], new ElectronRecentLocalFiles(new DesktopSettings(settingsPath)).Paths);
        Assert.Contains("/notes/b.md", Electron.App.RecentDocuments);

        recent.Remove("/notes/missing.md");
        Assert.Equal(3, changes);
        recent.Clear();
        Assert.Empty(recent.Paths);
        Assert.Empty(Electron.App.RecentDocuments);
    }

    private sealed class NoHttpClients : System.Net.Http.IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => throw new InvalidOperationException("no server is reached");
    }

    [Fact]
    public async Task SsoSignInOpensTheBrowserAndFinishesOnTheCallback()
    {
        var provider = new ElectronExternalAuthProvider(new CloudConfiguration { ServerUrl = "https://sso.example" }, new NoHttpClients());
        var signIn = provider.SignInAsync();
        var opened = Electron.Shell.Requests.Last();
        Assert.StartsWith("openExternal https://sso.example/sso/start?response_type=code&redirect_uri=brain", opened);

        Deku.Services.ExternalAuthProviderBase.HandleAuthCallback("https://app.example/auth/callback?code=other&state=stale");
        Assert.Null(await signIn);

        signIn = provider.SignInAsync();
        var state = Electron.Shell.Requests.Last().Split("state=")[1];
        Deku.Services.ExternalAuthProviderBase.HandleAuthCallback($"brain://auth0/callback?code=abc&state={state}");
        Assert.Equal("abc", await signIn);
    }

    [Fact]
    public async Task TextImagesAndCustomFormatsRoundTripThroughTheClipboardService()
    {
        var clipboard = new ElectronClipboardService(new ElectronNativeClipboard());

        Assert.True(await clipboard.SetTextAsync("a thought"));
        Assert.Equal("a thought", await clipboard.GetTextAsync());
        Assert.False(await clipboard.HasImageAsync());

        using var bitmap = new SkiaSharp.SKBitmap(3, 2);
        bitmap.Erase(SkiaSharp.SKColors.Red);
        var png = SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
        Assert.True(await clipboard.SetImageFromBytesAsync(png));
        Assert.True(await clipboard.HasImageAsync());
        using var pasted = SkiaSharp.SKBitmap.Decode(await clipboard.GetImageAsync());
        Assert.Equal((3, 2), (pasted.Width, pasted.Height));
        Assert.Equal(SkiaSharp.SKColors.Red, pasted.GetPixel(2, 1));

        var thoughts = new byte[300 * 1024];
        Random.Shared.NextBytes(thoughts);
        Assert.True(await clipboard.SetAllFormatsAsync("text", "<b>text</b>", "application/x-thebrain-thoughts", thoughts));
        Assert.True(await clipboard.ContainsFormatAsync("application/x-thebrain-thoughts"));
        Assert.Equal(thoughts, await clipboard.GetDataAsync("application/x-thebrain-thoughts"));
        Assert.Equal("text", await clipboard.GetTextAsync());
        Assert.False(await clipboard.HasFilesAsync());
    }

    [Fact]
    public void DevToolsOpenOnlyWithTodaysPasswordForTheEmail()
    {
        var access = new DevToolsAccessService();
        var password = DevToolsAccessService.GeneratePassword("Ann@Example.com");
        Assert.False(access.TryEnableDevTools("bob@example.com", password));
        Assert.False(access.IsDevToolsEnabled);
        Assert.Null(access.TimeRemaining);

        Assert.True(access.TryEnableDevTools("ann@example.com", password.ToUpperInvariant()));
        Assert.True(access.IsDevToolsEnabled);
        Assert.StartsWith("7:5", access.TimeRemaining);
    }
    [Fact]
    public async Task UpdateCheckFindsNoNewerVersionAndAnInteractiveUpdateFails()
    {
        ScratchHome();
        var platform = new TheBrain.Core.BackendPlatformInfo { ApplicationVersion = new Version(1, 0) };
        var helper = new ElectronUpdateHelper(null!, new DekuUserManager(), null!, new TheBrain.Client.Connectors.OfflineServerLogicConnectorFactory(),
            new Strings(), new VulcanShared.Model.VulcanClientInfo(), platform, null!, new TheBrain.Core.CoreConfiguration(), null!, null!);
        var failed = false;
        helper.OnUpdateFailed += (_, _) => failed = true;
        Assert.Null(await helper.CheckForUpdateAsync());
        Assert.False(await helper.RunUpdateAsync(interactive: true));
        Assert.True(failed);
    }

    private sealed class Strings : Deku.Services.ILocalizerSingleton
    {
        public string this[string id] => id;
        public string Format(string id, params object[] args) => id + ":" + string.Join(",", args);
    }

    [Fact]
    public async Task TrayShowsItsMenuAndBadgeAndStartsHiddenAtLogin()
    {
        var home = ScratchHome();
        HostHook.Handle("autostart-getLaunchInfo", _ => new { Success = true, ExecPath = "/opt/WelreLio/welrelio", IsPackaged = true });
        try
        {
            var tray = new ElectronTrayResidencyService(new DesktopSettings(Path.Combine(home, "s.json")), new Strings(),
                new Microsoft.Extensions.DependencyInjection.ServiceCollection().BuildServiceProvider());
            var status = await tray.ApplyAsync(keepInTray: true, startHiddenAtLogin: true);
            Assert.True(status.KeepInTray && status.StartHiddenAtLogin);
            Assert.True(Electron.Tray.IsShown);
            Assert.Equal(["TrayResidency.TrayOpen", "TrayResidency.TrayNewQuickThought", null, "TrayResidency.TrayQuit"],
                Electron.Tray.MenuItems.Select(item => item.Label));
            Assert.False(Electron.WindowManager.IsQuitOnWindowAllClosed);
            var entry = File.ReadAllText(Path.Combine(home, ".config", "autostart", "com.welrelio.norvanex.desktop"));
            Assert.Contains("Exec=\"/opt/WelreLio/welrelio\" --hidden", entry);

            QuickCaptureBridge.SetHasUnsentNote(true);
            await Task.Delay(100);
            Assert.EndsWith("tray-icon-unsent.png", Electron.Tray.Image);
            QuickCaptureBridge.SetHasUnsentNote(false);

            await tray.ApplyAsync(keepInTray: false, startHiddenAtLogin: false);
            Assert.False(Electron.Tray.IsShown);
            Assert.True(Electron.WindowManager.IsQuitOnWindowAllClosed);
            Assert.False(File.Exists(Path.Combine(home, ".config", "autostart", "com.welrelio.norvanex.desktop")));
        }
        finally
        {
            HostHook.Handle("autostart-getLaunchInfo", null);
        }
    }

    [Fact]
    public async Task LinuxOpenerOpensAndRevealsThroughTheShellAndCopiesForFileManagers()
    {
        var home = ScratchHome();
        var file = Path.Combine(home, "notes", "a.md");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "# a");
        var opener = new LinuxFileOpener(new ElectronNativeClipboard());

        Assert.Equal(FileOpenResult.Succeeded, await opener.OpenFileAsync(file));
        Assert.Equal("openPath " + file, Electron.Shell.Requests.Last());
        Assert.Equal(FileOpenResult.Succeeded, await opener.ShowFileInFolderAsync(file));
        Assert.Equal("openPath " + Path.GetDirectoryName(file), Electron.Shell.Requests.Last());
        Assert.Equal(FileOpenResult.NotFound, await opener.OpenFileAsync(file + ".gone"));

        await opener.CutFileToClipboardAsync(file);
        var clipboard = new ElectronClipboardService(new ElectronNativeClipboard());
        Assert.True(await clipboard.HasFilesAsync());
        Assert.Equal([file], await clipboard.GetFilePathsAsync());
    }

    [Fact]
    public async Task DueRemindersShowAToastOnceAndLaterOnesWait()
    {
        var service = new WindowsNotificationManagerService(new VulcanShared.Control.BrainPageLocator(), new ElectronDekuContainerLocator());
        var due = new TheBrain.Core.Model.CalendarEvent
        {
            Id = Guid.NewGuid(), BrainId = Guid.NewGuid(), SourceId = Guid.NewGuid(), Summary = "Dentist", Location = "Main St",
            StartUtc = DateTime.UtcNow.AddMinutes(5), ReminderMinutes = 10,
        };
        var shown = Windows.UI.Notifications.ToastNotificationManager.Shown.Count;
        Assert.True(await service.ScheduleReminderAsync(due, "Health"));
        var toast = Windows.UI.Notifications.ToastNotificationManager.Shown.Last();
        var xml = toast.Content.GetXml();
        Assert.Contains("<text id=\"1\">Dentist</text><text id=\"2\">Health • ", xml);
        Assert.Contains("\nLocation: Main St</text>", xml);
        Assert.Contains($"launch=\"eventId={due.Id};brainId={due.BrainId};sourceId={due.SourceId}\"", xml);
        Assert.Contains("scenario=\"reminder\"", xml);
        Assert.Equal((due.Id.ToString(), due.BrainId.ToString()), (toast.Tag, toast.Group));

        Assert.False(await service.ScheduleReminderAsync(due, "Health"));
        var later = new TheBrain.Core.Model.CalendarEvent { Id = Guid.NewGuid(), StartUtc = DateTime.UtcNow.AddHours(2), ReminderMinutes = 10 };
        Assert.True(await service.ScheduleReminderAsync(later, "Health"));
        Assert.False(await service.ScheduleReminderAsync(new TheBrain.Core.Model.CalendarEvent { Id = Guid.NewGuid() }, "Health"));
        Assert.Equal(shown + 1, Windows.UI.Notifications.ToastNotificationManager.Shown.Count);
    }

    [Fact]
    public async Task HotkeySettingsPersistAndAnIsolatedRunLeavesTheShortcutToTheInstalledApp()
    {
        var home = ScratchHome();
        var hotkeys = new ElectronQuickCaptureHotkeyService(new DesktopSettings(Path.Combine(home, "s.json")));
        var status = await hotkeys.ApplyCurrentSettingsAsync();
        Assert.Equal(new QuickCaptureHotkeyStatus(true, "Alt+Shift+U", false), status);

        status = await hotkeys.ApplyAsync(true, "Control+Alt+Q");
        Assert.Equal(new QuickCaptureHotkeyStatus(true, "Control+Alt+Q", false), status);
        Assert.Equal("Control+Alt+Q", new DesktopSettings(Path.Combine(home, "s.json")).QuickCaptureHotkeyAccelerator);
        Assert.DoesNotContain("Control+Alt+Q", Electron.GlobalShortcut.Registered);

        Assert.Equal(new QuickCaptureHotkeyStatus(false, "Alt+Shift+U", false), await hotkeys.ApplyAsync(false, ""));
    }

    [Fact]
    public void BrzPathQueuedBeforeTheContainerListensIsHandedOverOnceAfter()
    {
        var services = new ServiceCollection();
        services.AddSingleton<BrzFileOpenQueue>();
        services.AddSingleton<CircuitMessageBus>();
        using var provider = services.BuildServiceProvider();
        var queue = provider.GetRequiredService<BrzFileOpenQueue>();
        var bus = provider.GetRequiredService<CircuitMessageBus>();

        // macOS open-file before any window circuit is connected: the nudge finds no listener
        queue.Enqueue(1, new[] { "/tmp/a.brz" });
        bus.Publish("open-brz-files", null, 1, CircuitMessageSource.WindowPage);
        Assert.True(queue.HasPaths(1));

        var opened = new List<string>();
        bus.OnMessage += (_, m) => { if (m.MessageType == "open-brz-files") opened.AddRange(queue.TakeAll(m.WindowId)); };
        bus.Publish("open-brz-files", null, 1, CircuitMessageSource.WindowPage);
        bus.Publish("open-brz-files", null, 1, CircuitMessageSource.WindowPage);
        Assert.Equal(new[] { "/tmp/a.brz" }, opened);
        Assert.False(queue.HasPaths(1));
    }
}
