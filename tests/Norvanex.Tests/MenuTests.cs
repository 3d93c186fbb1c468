using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using Venus;
using VulcanShared.Model;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Xunit;

namespace Norvanex.Tests;

public class MenuTests
{
    /// <summary>
    /// The started program's menu service, set up as Program's ready callback does. SetupApplicationMenuAsync builds
    /// the menu on macOS only; elsewhere its same build step is run, after which the menu rebuilds on its events.
    /// </summary>
    internal static async Task<StartedProgram> BuildMenuAsync()
    {
        var program = await StartedProgram.StartAsync();
        var menu = program.Services.GetRequiredService<ElectronMenuService>();
        await menu.SetupApplicationMenuAsync();
        // The private method is looked up by name; if it is renamed, GetMethod returns null and
        // this line throws.
        if (!OperatingSystem.IsMacOS())
            typeof(ElectronMenuService).GetMethod("RebuildMenuNow", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(menu, null);
        return program;
    }

    /// <summary>
    /// Walks one label per menu level and returns null as soon as a label is missing at any level,
    /// because a null submenu yields a null item.
    /// </summary>
    internal static MenuItem? Find(IEnumerable<MenuItem>? items, params string[] labels)
    {
        var item = items?.FirstOrDefault(i => i.Label == labels[0]);
        return labels.Length == 1 ? item : Find(item?.Submenu, labels[1..]);
    }

    /// <summary>
    /// Polls up to 50 times, 20 ms apart (about a second), since the menu rebuilds only after a
    /// binding or state change. It returns the item as found at the end even if the condition never
    /// held, so callers assert on the result.
    /// </summary>
    private static MenuItem Await(string[] labels, Func<MenuItem, bool> until)
    {
        for (var i = 0; i < 50 && !(Find(Electron.Menu.ApplicationMenu, labels) is { } item && until(item)); i++)
            Thread.Sleep(20);
        return Find(Electron.Menu.ApplicationMenu, labels)!;
    }

    [Fact]
    public async Task ApplicationMenuShowsCommandsWithShortcutsAndFollowsMenuState()
    {
        var program = await BuildMenuAsync();
        var clientInfo = program.Services.GetRequiredService<VulcanClientInfo>();
        var bus = program.Services.GetRequiredService<CircuitMessageBus>();
        var shortcuts = clientInfo.GetLoadedInputBindings();
        var sent = new List<CircuitMessage>();
        // Only menu relays are kept, so other traffic on the bus doesn't disturb the list compared
        // at the end.
        EventHandler<CircuitMessage> listen = (_, m) => { if (m.MessageType.StartsWith("native-menu-")) lock (sent) sent.Add(m); };
        try
        {
            // Adds Command+T for New Tab on top of the loaded bindings; the finally block puts
            // back the bindings read above.
            clientInfo.LoadInputBindings(new(shortcuts) { ["MainMenu.File.NewTab"] = new() { new(new KeyboardKey(ConsoleKey.T), KeyboardModifiers.Command) } });
            Assert.Equal("Command+T", Await(["File", "New Tab"], i => i.Accelerator == "Command+T").Accelerator);
            Assert.Equal(new[] { "TheBrain", "File", "Edit", "Thought", "Note", "Brain", "View", "Go", "Window", "Help" }, Electron.Menu.ApplicationMenu.Select(m => m.Label));
            Assert.Equal("Command+Q", Find(Electron.Menu.ApplicationMenu, "TheBrain", "Quit TheBrain")!.Accelerator);

            // The focused tab publishes its state: Back is disabled, Bold enabled and checked, a pin listed.
            bus.Publish(new CircuitMessage("menu-state-update",
                """{"items":[{"id":"Brain.NavigateBackward","enabled":false},{"id":"Notes.Formatting.Bold","enabled":true,"checked":true}],"lists":{"PinnedThoughts":[{"id":"7","label":"Idea"}]}}""",
                0, CircuitMessageSource.ContainerPage));
            Assert.True(Await(["Note", "Bold"], i => i.Checked).Checked);
            Assert.False(Find(Electron.Menu.ApplicationMenu, "Go", "Back")!.Enabled);
            // Kept so that it can be clicked after the menu has been rebuilt.
            var pin = Find(Electron.Menu.ApplicationMenu, "Go", "Pinned Thoughts", "Idea")!;

            // Opening a file lists it under Open Recent.
            var file = $"plan-{Guid.NewGuid():N}.md";
            program.Services.GetRequiredService<IRecentLocalFiles>().Add("/notes/" + file);
            Assert.NotNull(Await(["File", "Open Recent", file], _ => true));

            // Shortcut changes rebuild the menu; clicks are relayed to the focused tab.
            clientInfo.LoadInputBindings(shortcuts);
            // Restoring the bindings removes the Command+T accelerator again; the wait covers the
            // rebuild.
            Assert.Null(Await(["File", "New Tab"], i => i.Accelerator == null).Accelerator);
            bus.OnMessage += listen;
            Find(Electron.Menu.ApplicationMenu, "Edit", "Paste onto Plex")!.Click!();
            pin.Click!();
            // Order matters: the command click is relayed first, then the list click, carrying the
            // list and item ids from the state update.
            Assert.Equal(new (string, string?)[] { ("native-menu-command", "View.PasteOnPlex"), ("native-menu-dynamic", """{"ListId":"PinnedThoughts","ItemId":"7"}""") },
                sent.Select(m => (m.MessageType, m.Payload)));
        }
        finally
        {
            bus.OnMessage -= listen;
            clientInfo.LoadInputBindings(shortcuts);
        }
    }

    [Fact]
    public async Task SignInOnlySessionDisablesAllButAccountHelpAndQuitUntilReleased()
    {
        var program = await StartedProgram.StartAsync();
        var gate = program.Services.GetRequiredService<ChannelSignInGate>();
        // Set before the menu is built, so the very first build already applies sign-in-only.
        gate.IsSignInOnly = true;
        try
        {
            await BuildMenuAsync();
            var menu = Electron.Menu.ApplicationMenu;
            Assert.False(Find(menu, "File", "New Tab")!.Enabled);
            Assert.True(Find(menu, "TheBrain", "Quit TheBrain")!.Enabled);
            Assert.True(Find(menu, "Help", "TheBrain Help")!.Enabled);
        }
        finally
        {
            gate.IsSignInOnly = false;
        }
        // Once the gate is cleared the menu rebuilds with New Tab enabled; this is waited for
        // because the rebuild doesn't happen at once.
        Assert.True(Await(["File", "New Tab"], i => i.Enabled).Enabled);
    }

    [Fact]
    public async Task AClickRunsTheCommandInTheFocusedTabWhoseStateTheMenuFollows()
    {
        var program = await BuildMenuAsync();
        var bus = program.Services.GetRequiredService<CircuitMessageBus>();
        var states = new List<string>();
        EventHandler<CircuitMessage> listen = (_, m) => { if (m.MessageType is "menu-state-update" or "undo-redo-labels-update") lock (states) states.Add(m.Payload!); };
        bus.OnMessage += listen;
        try
        {
            using var window = await OpenedWindow.OpenAsync("/brains");
            window.View(window.Tabs.Tabs[0]);
            // The tab has to publish state naming its View commands before the menu can run them.
            await DesktopTests.Until(() => { lock (states) return states.Any(s => s.Contains("View.ShowBrainBox")); });

            Find(Electron.Menu.ApplicationMenu, "View", "Panels", "BrainBox")!.Click!();
            await DesktopTests.Until(() => window.Tabs.GetActiveTab()!.IsBrainBox);
            window.View(window.Tabs.GetActiveTab()!);
            Find(Electron.Menu.ApplicationMenu, "View", "Panels", "Quick Thoughts")!.Click!();
            await DesktopTests.Until(() => ((ElectronBrainTab)window.Tabs.GetActiveTab()!).CustomRoute == "/new-note");
            // After a click the tab sends its undo state: the item keeps its own word.
            await DesktopTests.Until(() => { lock (states) return states.Any(s => s.Contains("undoEnabled")); });
            // No item is relabelled from the tab's undo word, so "Undo Undo" never appears.
            Assert.Null(Await(["Edit", "Undo Undo"], _ => true));
        }
        finally
        {
            bus.OnMessage -= listen;
        }
    }
}
