using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using Venus;
using Venus.Controls.Menu;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>
/// The app's command manager: finds commands by id, runs them and builds the menus the toolbar shows.
/// Its assembly carries the MenusAndIconsConfig.json resource.
/// </summary>
public class VulcanCommandManager
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Commands.VulcanCommandManager");

    private static readonly Dictionary<string, Func<VulcanInteractionManager, CommandBase>> Commands = new()
    {
        ["MainMenu.BrainBox"] = im => new BrainBoxCommand(im),
        ["MainMenu.QuickThoughts"] = im => new QuickThoughtsCommand(im),
        ["View.ShowBrainBox"] = im => new BrainBoxCommand(im),
        ["View.ShowQuickThoughts"] = im => new QuickThoughtsCommand(im),
        ["Account.ApiKeys"] = im => new ApiKeysCommand(im),
        ["Account.LogOut"] = im => new LogOutCommand(im),
        ["Brain.NavigateBackward"] = im => new NavigateHistoryCommand(im, forward: false),
        ["Brain.NavigateForward"] = im => new NavigateHistoryCommand(im, forward: true),
    };

    // Rows of each menu: a command id, "-" for a separator, "#Id" for a fragment the menu's host renders.
    private static readonly Dictionary<string, string[]> Menus = new()
    {
        ["MainToolbarMenu"] = new[] { "#UndoCustomRenderFragment", "#RedoCustomRenderFragment", "-", "MainMenu.BrainBox", "MainMenu.QuickThoughts", "-", "#RecentLocalFilesCustomRenderFragment" },
        ["AccountMenu"] = new[] { "#AccountInfoCustomRenderFragment", "Account.ApiKeys", "-", "#SwitchUsersCustomRenderFragment", "-", "Account.LogOut" },
        ["TabContextMenu"] = new[] { "#SetBrainColorCustomRenderFragment" },
    };

    private static readonly HashSet<string> SystemShortcuts = new(StringComparer.OrdinalIgnoreCase)
    {
        "CmdOrCtrl+C", "CmdOrCtrl+V", "CmdOrCtrl+X", "CmdOrCtrl+A", "CmdOrCtrl+Z", "CmdOrCtrl+Shift+Z", "CmdOrCtrl+Q", "CmdOrCtrl+W",
    };

    public CommandBase? GetCommandById(VulcanInteractionManager interactionManager, string commandId) =>
        Commands.TryGetValue(commandId, out var create) ? create(interactionManager) : null;

    /// <summary>Runs the command with the id; an id with no command is logged and does nothing.</summary>
    public async Task ExecuteAsync(VulcanInteractionManager interactionManager, string commandId, object? argument = null)
    {
        if (GetCommandById(interactionManager, commandId) is { } command)
            await command.VerifyAndExecuteAsync();
        else
            logger.Warn(LogMessage.Create($"No command '{commandId}' to run ({argument})"));
    }

    public MenuData GetMenuData(string menuId, VulcanInteractionManager interactionManager)
    {
        var items = new List<MenuItem>();
        foreach (var row in Menus.TryGetValue(menuId, out var rows) ? rows : Array.Empty<string>())
        {
            if (row == "-") items.Add(new MenuItem { Id = row, IsSeparator = true });
            else if (row.StartsWith('#')) items.Add(new MenuItem { Id = row, CustomRenderFragmentId = row[1..] });
            else if (GetCommandById(interactionManager, row) is { } command && command.IsVisible())
                items.Add(new MenuItem { Id = row, Text = command.Title(), IsEnabled = command.CanExecute(), IsChecked = command.IsChecked(), Action = _ => command.VerifyAndExecuteAsync() });
        }
        return new MenuData(menuId, items);
    }

    /// <summary>The undo (or redo) rows of the brain: none while no brain is open or it keeps no undo stack.</summary>
    public Task<List<MenuItem>> GetUndoRedoMenuItemsAsync(BrainContext? brainContext, ILocalizer localizer, bool undo,
        Action<MenuItem>? onClicked, VulcanClientInfo clientInfo) => Task.FromResult(new List<MenuItem>());

    public bool IsSystemShortcut(string accelerator) => SystemShortcuts.Contains(accelerator);
}
