using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using Venus;
using VulcanShared.Model;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

[Collection("ApplicationMenu")]
public class MenuTests
{
    /// <summary>The local user's client logic: no account signed in, nothing else asked of it.</summary>
    public class LocalClientLogic : System.Reflection.DispatchProxy
    {
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
            => method!.Name == "get_SignedInAccounts" ? new List<Account>() : throw new NotSupportedException(method.Name);
    }

    private sealed class NoLocalizerHelper : ILocalizerHelper { }

    /// <summary>The menu service with its services, as Program registers it.</summary>
    private static ServiceProvider Services()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("norvanex-home-").FullName);
        var services = new ServiceCollection();
        services.AddSingleton<VulcanClientInfo>();
        services.AddSingleton<CircuitMessageBus>();
        services.AddSingleton<BackendPlatformInfo>();
        services.AddSingleton<CoreConfiguration>();
        services.AddSingleton<ILocalizerHelper, NoLocalizerHelper>();
        services.AddSingleton(new DesktopSettings(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "desktop-settings.json")));
        services.AddSingleton<IRecentLocalFiles, ElectronRecentLocalFiles>();
        services.AddSingleton(System.Reflection.DispatchProxy.Create<IClientLogic, LocalClientLogic>());
        services.AddSingleton<EventBus>();
        services.AddSingleton<ChannelSignInGate>();
        services.AddSingleton<ElectronMenuService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// SetupApplicationMenuAsync builds the menu on macOS only; elsewhere the test runs the same
    /// build step, after which the menu rebuilds itself on its events as it does on macOS.
    /// </summary>
    private static ElectronMenuService BuildMenu(ServiceProvider services)
    {
        var menu = services.GetRequiredService<ElectronMenuService>();
        menu.SetupApplicationMenuAsync().Wait();
        typeof(ElectronMenuService).GetMethod("RebuildMenuNow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(menu, null);
        return menu;
    }

    private static MenuItem? Find(IEnumerable<MenuItem>? items, params string[] labels)
    {
        var item = items?.FirstOrDefault(i => i.Label == labels[0]);
        return labels.Length == 1 ? item : Find(item?.Submenu, labels[1..]);
    }

    private static MenuItem Await(Func<MenuItem?> find, Func<MenuItem, bool> until)
    {
        for (var i = 0; i < 50 && !(find() is { } item && until(item)); i++)
            Thread.Sleep(20);
        return find()!;
    }

    [Fact]
    public void ApplicationMenuShowsCommandsWithShortcutsAndFollowsMenuState()
    {
        using var services = Services();
        var clientInfo = services.GetRequiredService<VulcanClientInfo>();
        var bus = services.GetRequiredService<CircuitMessageBus>();
        clientInfo.LoadInputBindings(new() { ["MainMenu.File.NewTab"] = new() { new(new KeyboardKey(ConsoleKey.T), KeyboardModifiers.Command) } });
        BuildMenu(services);

        var menu = Electron.Menu.ApplicationMenu;
        Assert.Equal(new[] { "TheBrain", "File", "Edit", "Thought", "Note", "Brain", "View", "Go", "Window", "Help" }, menu.Select(m => m.Label));
        Assert.Equal("Command+T", Find(menu, "File", "New Tab")!.Accelerator);
        Assert.Equal("Command+Q", Find(menu, "TheBrain", "Quit TheBrain")!.Accelerator);
        Assert.False(Find(menu, "Note", "Bold")!.Enabled); // editor commands wait for the editor's state
        Assert.True(Find(menu, "Go", "Back")!.Enabled);
        Assert.NotNull(Find(menu, "File", "Import Brain")!.Icon);

        // The focused tab publishes its state: Back is disabled, Bold enabled and checked, a pin listed.
        bus.Publish(new CircuitMessage("menu-state-update",
            """{"items":[{"id":"Brain.NavigateBackward","enabled":false},{"id":"Notes.Formatting.Bold","enabled":true,"checked":true}],"lists":{"PinnedThoughts":[{"id":"7","label":"Idea"}]}}""",
            0, CircuitMessageSource.ContainerPage));
        Assert.False(Await(() => Find(Electron.Menu.ApplicationMenu, "Go", "Back"), i => !i.Enabled).Enabled);
        Assert.True(Find(Electron.Menu.ApplicationMenu, "Note", "Bold")!.Checked);
        var pin = Find(Electron.Menu.ApplicationMenu, "Go", "Pinned Thoughts", "Idea")!;

        // Opening a file lists it under Open Recent.
        services.GetRequiredService<IRecentLocalFiles>().Add("/notes/plan.md");
        Assert.NotNull(Await(() => Find(Electron.Menu.ApplicationMenu, "File", "Open Recent", "plan.md"), _ => true));

        // Shortcut changes rebuild the menu; clicks are relayed to the focused tab.
        clientInfo.LoadInputBindings(new());
        Assert.Null(Await(() => Find(Electron.Menu.ApplicationMenu, "File", "New Tab"), i => i.Accelerator == null).Accelerator);
        var sent = new List<CircuitMessage>();
        bus.OnMessage += (_, m) => sent.Add(m);
        Find(Electron.Menu.ApplicationMenu, "Edit", "Paste onto Plex")!.Click!();
        pin.Click!();
        Assert.Equal(new (string, string?)[] { ("native-menu-command", "View.PasteOnPlex"), ("native-menu-dynamic", """{"ListId":"PinnedThoughts","ItemId":"7"}""") },
            sent.Select(m => (m.MessageType, m.Payload)));
    }

    [Fact]
    public void SignInOnlySessionDisablesAllButAccountHelpAndQuitUntilReleased()
    {
        using var services = Services();
        var gate = services.GetRequiredService<ChannelSignInGate>();
        gate.IsSignInOnly = true;
        BuildMenu(services);

        var menu = Electron.Menu.ApplicationMenu;
        Assert.False(Find(menu, "File", "New Tab")!.Enabled);
        Assert.False(Find(menu, "Go", "Back")!.Enabled);
        Assert.True(Find(menu, "TheBrain", "Quit TheBrain")!.Enabled);
        Assert.True(Find(menu, "Help", "TheBrain Help")!.Enabled);

        gate.IsSignInOnly = false;
        Assert.True(Await(() => Find(Electron.Menu.ApplicationMenu, "File", "New Tab"), i => i.Enabled).Enabled);
    }
}
