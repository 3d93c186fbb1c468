/*
 * Builds the native macOS application menu bar through Electron.NET and keeps it current. Each
 * item's click becomes a command message for the focused tab's Blazor UI, or is relayed to a
 * focused standalone window. The menu is rebuilt from scratch on each pass from the loaded
 * keyboard bindings plus state held under one lock: the main window's published item states and
 * dynamic lists, the undo/redo labels, and the focused standalone window's own command states.
 * Message-bus, shortcut, account, window and recent-file events feed one throttled rebuild entry
 * point. Rebuild requests are ignored until SetupApplicationMenuAsync has loaded the shortcuts.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

/// <summary>
/// Service for creating and managing the native Electron menu bar (especially for macOS native menu bar).
/// Uses Electron.NET Menu API to create menu bar that delegates commands to Blazor menu component.
/// </summary>
public class ElectronMenuService
{
    /// <summary>
    /// Static logger shared by every instance; it records command clicks, dynamic-list clicks and
    /// the failures the methods below catch, under the fixed category name given here.
    /// </summary>
    private static readonly TheBrain.Sys.Logging.ILogger logger = TheBrain.Sys.Logging.LogManager.GetLogger("Norvanex.Services.ElectronMenuService");

    /// <summary>
    /// Commands that are never relayed to a focused standalone window; the menu keeps
    /// them enabled there and handles them the same way as for the main window.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> StandaloneWindowAppCommands = new()
    {
        "MainMenu.File.Exit",
        "MainMenu.File.NewWindow",
        "MainMenu.File.NewTab",
        "MainMenu.File.CloseTab",
        "MainMenu.File.CloseWindow",
        "MainMenu.Edit.Undo",
        "MainMenu.Edit.Redo",
        "Notes.PasteWithoutFormatting",
    };

    /// <summary>
    /// Edit commands that a focused lightweight window runs in its own editor.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> LightweightWindowEditActions = new()
    {
        ["MainMenu.Edit.Undo"] = "undo",
        ["MainMenu.Edit.Redo"] = "redo",
        ["Notes.PasteWithoutFormatting"] = "pasteAndMatchStyle",
    };

    /// <summary>
    /// Public item id that a dynamic submenu's create entry sends in place of a list entry's id;
    /// ExecuteDynamicCommand puts it in the ItemId field of the payload.
    /// </summary>
    public const string CREATE_NEW_DYNAMIC_ITEM_ID = "create-new";

    /// <summary>
    /// Supplies the loaded keyboard bindings, the account in use and the login state; setup also
    /// sets a flag on it saying the native menu owns Undo/Redo.
    /// </summary>
    private readonly VulcanShared.Model.VulcanClientInfo _clientInfo;

    /// <summary>
    /// Carries traffic both ways: incoming menu-state, id-request and undo/redo label messages, and
    /// outgoing commands, dynamic-list picks, undo/redo label requests and id registrations.
    /// </summary>
    private readonly VulcanShared.Services.CircuitMessageBus _messageBus;

    /// <summary>
    /// Recent local file paths shown under Open Recent; its Changed event is wired to a rebuild in
    /// the constructor.
    /// </summary>
    private readonly VulcanShared.Pages.ContentWindow.IRecentLocalFiles _recentFiles;

    /// <summary>
    /// Sign-in gate. IsSignInOnly disables creating, dynamic entries and Open Recent;
    /// IsCommandAllowed disables single commands; its Released event triggers a rebuild.
    /// </summary>
    private readonly Deku.Services.ChannelSignInGate _signInGate;

    /// <summary>
    /// Used only to list the signed-in accounts for the Switch Users submenu.
    /// </summary>
    private readonly TheBrain.Client.IClientLogic _clientLogic;

    /// <summary>
    /// Text of the action Undo would reverse, appended after the localized "Undo"; null or empty
    /// shows plain "Undo". Written only by UpdateUndoRedoMenuLabels under the lock.
    /// </summary>
    private string? _currentUndoLabel;

    /// <summary>
    /// Same as the undo label, for Redo.
    /// </summary>
    private string? _currentRedoLabel;
    
    /// <summary>
    /// Bindings used by the last build, keyed by command id. Null until SetupApplicationMenuAsync
    /// loads them, and RebuildMenu reads null as "menu not set up yet".
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>>? _currentShortcuts;
    
    /// <summary>
    /// Both flags start enabled; the first labels update replaces them, including an update with
    /// null flags, which derives them from the labels.
    /// </summary>
    private bool _currentUndoEnabled = true;
    
    private bool _currentRedoEnabled = true;

    // Main-window menu state, so rebuilds render enabled states, dynamic titles
    // and live submenu lists the same way.
    private readonly System.Collections.Generic.Dictionary<string, MenuItemState> _currentMenuState = new();
    /// <summary>
    /// Command ids whose items take published state on each rebuild. BuildApplicationMenu clears
    /// this set and CreateMenuItem refills it during every build; BroadcastMenuCommandIds sends it
    /// to the UI.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _liveCommandIds = new();
    /// <summary>
    /// Live ids whose Visible flag also follows published main-window state or the focused
    /// standalone window's reported visibility.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _visibilityGatedIds = new();
    /// <summary>
    /// Checkbox and radio ids, whose Checked flag follows published state.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _checkableIds = new();
    /// <summary>
    /// Note-editor ids whose items start disabled and are enabled only by published or standalone
    /// state.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _editorFocusGatedIds = new();
    /// <summary>
    /// Entries of each dynamic list (pins, types, tags, window list and so on) as last published,
    /// keyed by list id; merged by ApplyMenuStateSnapshot and read by BuildDynamicChildren.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<DynamicMenuItem>> _currentDynamicLists = new();
    /// <summary>
    /// List ids the current menu renders, registered by BuildDynamicChildren as each build runs.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _dynamicListIds = new();
    /// <summary>
    /// Focus kinds the UI publishes; only "Link" swaps the fourth top-level menu from Thought to
    /// Link.
    /// </summary>
    private const string FocusKindThought = "Thought";
    private const string FocusKindLink = "Link";
    /// <summary>
    /// Main window's focus kind; starts as Thought so the Thought menu shows before any snapshot
    /// arrives.
    /// </summary>
    private string _currentFocusKind = FocusKindThought;
    /// <summary>
    /// Whether the main window has a selection; when true and no standalone window has focus, the
    /// Selection menu is added.
    /// </summary>
    private bool _currentHasSelection;

    // Whether the focused standalone window shows a link rather than a thought.
    private bool _standaloneShowsLink;

    /// <summary>
    /// Resolves the label keys that L looks up; created once in the constructor.
    /// </summary>
    private readonly VulcanShared.ClientInfoLocalizer _menuLocalizer;

    // State the focused standalone window publishes about itself, separate from
    // the main window's state. `_standaloneWindowId` is -1 while none is focused.
    private int _standaloneWindowId = -1;
    /// <summary>
    /// Enabled states the focused standalone window reported, keyed by command id.
    /// RefreshStandaloneMenuStateAsync swaps in a whole new dictionary rather than editing this
    /// one.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, bool> _standaloneCommandState = new();
    /// <summary>
    /// Visibility the focused standalone window reported, only for visibility-gated ids that it
    /// runs.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, bool> _standaloneCommandVisibility = new();
    /// <summary>
    /// One lock for all menu state, the id sets and the throttle fields; RebuildMenuNow holds it
    /// for the whole build and install.
    /// </summary>
    private readonly object _menuStateGate = new();

    // Rebuilds are throttled and coalesced; a trailing rebuild still applies the
    // final state after a burst. Read/write only under `_menuStateGate`.
    private const int REBUILD_MIN_INTERVAL_MS = 200;

    /// <summary>
    /// MinValue makes the first elapsed time huge, so the first rebuild request is never throttled.
    /// </summary>
    private System.DateTime _lastRebuildUtc = System.DateTime.MinValue;

    /// <summary>
    /// True while a trailing rebuild task is waiting; further requests return at once and rely on
    /// that task to apply their state.
    /// </summary>
    private bool _rebuildQueued;

    /// <summary>
    /// Wires the sources of menu change to a rebuild: sign-in gate release, account changes,
    /// circuit messages, keyboard shortcut changes, standalone window focus and state changes, the
    /// standalone window list and the recent-files list. No menu is built here.
    /// SetupApplicationMenuAsync does that, and until it has loaded the shortcuts every RebuildMenu
    /// call returns at once. The platform info and configuration arguments only feed the label
    /// localizer.
    /// </summary>
    public ElectronMenuService(
        VulcanShared.Model.VulcanClientInfo clientInfo,
        VulcanShared.Services.CircuitMessageBus messageBus,
        TheBrain.Core.BackendPlatformInfo backendPlatformInfo,
        TheBrain.Core.CoreConfiguration coreConfiguration,
        Venus.ILocalizerHelper localizerHelper,
        VulcanShared.Pages.ContentWindow.IRecentLocalFiles recentFiles,
        TheBrain.Client.IClientLogic clientLogic,
        TheBrain.Core.EventBus eventBus,
        Deku.Services.ChannelSignInGate signInGate)
    {
        _clientInfo = clientInfo;
        _signInGate = signInGate;
        // Items disabled for a sign-in-only session (create entries, dynamic entries, Open Recent,
        // gate-blocked commands) get their enabled state again only through a rebuild, so release
        // requests one.
        _signInGate.Released += RebuildMenu;
        _messageBus = messageBus;
        _recentFiles = recentFiles;
        _clientLogic = clientLogic;

        // The Switch Users submenu lists the signed-in accounts, so adding or
        // removing one means rebuilding the whole menu.
        eventBus.SubscribeToAccountChanged(clientInfo.ClientId, (_, _) =>
        {
            // The subscription wants a task back; RebuildMenu either builds synchronously or
            // schedules its own trailing build, so a completed task is returned.
            RebuildMenu();
            return Task.CompletedTask;
        });

        // Localizer for the menu's item labels.
        _menuLocalizer = new VulcanShared.ClientInfoLocalizer(clientInfo, clientLogic: null!, localizerHelper, backendPlatformInfo, coreConfiguration);

        // Subscribe to circuit messages for menu updates
        _messageBus.OnMessage += HandleCircuitMessage;
        
        // Subscribe to KeyboardShortcutsChanged event to rebuild menu when shortcuts change
        _clientInfo.KeyboardShortcutsChanged += HandleKeyboardShortcutsChanged;

        // A focused standalone window supplies its own command states.
        ElectronWindowManager.FocusedStandaloneWindowChanged += windowId =>
            TheBrain.Sys.Extensions.EnableExceptionLogging(RefreshStandaloneMenuStateAsync(windowId), "ElectronMenuService.FocusedStandaloneWindowChanged");

        // A window's command set can change while it stays focused.
        VulcanShared.Pages.ContentWindow.StandaloneContentWindows.MenuStateChanged += windowId =>
        {
            // Only the focused window's state feeds the menu, so only a change there needs a fresh
            // query of its command states.
            if (windowId == ElectronWindowManager.FocusedStandaloneWindowId)
            {
                TheBrain.Sys.Extensions.EnableExceptionLogging(RefreshStandaloneMenuStateAsync(windowId), "ElectronMenuService.MenuStateChanged");
            }
            else
            {
                // A change in an unfocused standalone window needs no query; a plain rebuild
                // re-reads the standalone window list for the Window menu.
                RebuildMenu();
            }
        };

        // Opening or closing a standalone window changes the Window menu list.
        VulcanShared.Pages.ContentWindow.StandaloneContentWindows.WindowsChanged += RebuildMenu;

        // The native Open Recent submenu mirrors the recent-files list.
        _recentFiles.Changed += RebuildMenu;
    }

    /// <summary>
    /// Queries the focused standalone window for the states of the commands it runs
    /// and applies them. The id guards against a focus change while it was awaited.
    /// </summary>
    private async Task RefreshStandaloneMenuStateAsync(int windowId)
    {
        // An id of zero or less means no standalone window has focus, and an id with no matching
        // window also yields null. In both cases the dictionaries stay empty and the block below
        // resets the menu to main-window state.
        var window = windowId > 0 ? StandaloneContentWindows.GetWindowByNativeId(windowId) : null;

        // A command's enabled state is always queried; its visibility only for
        // the visibility-gated ids.
        var commandState = new System.Collections.Generic.Dictionary<string, bool>();
        var commandVisibility = new System.Collections.Generic.Dictionary<string, bool>();
        if (window != null)
        {
            System.Collections.Generic.HashSet<string> visibilityGatedIds;
            System.Collections.Generic.List<string> liveIds;
            // The id sets are copied under the lock because RebuildMenuNow clears and refills them
            // while holding it; the copies are then safe to walk across the awaits below.
            lock (_menuStateGate)
            {
                liveIds = _liveCommandIds.ToList();
                visibilityGatedIds = _visibilityGatedIds.ToHashSet();
            }

            // Each command the window runs is queried in turn, one await at a time. Example: live
            // ids {A, B, C}, with the window running A and C and only C visibility-gated, give
            // commandState {A, C} and commandVisibility {C}. B is left out, and
            // IsEnabledForStandaloneWindow then treats it as disabled unless it is an app-level
            // command.
            foreach (var commandId in liveIds.Where(window.RunsMenuCommand))
            {
                commandState[commandId] = await window.CanExecuteMenuCommandAsync(commandId);
                if (visibilityGatedIds.Contains(commandId))
                {
                    commandVisibility[commandId] = await window.IsMenuCommandVisibleAsync(commandId);
                }
            }
        }

        lock (_menuStateGate)
        {
            // Focus may have moved during the awaits; results gathered for a window that no longer
            // has focus are dropped rather than applied to another window's menu.
            if (windowId != ElectronWindowManager.FocusedStandaloneWindowId)
            {
                return;
            }

            // A missing window stores -1 so CreateMenuItem and BuildApplicationMenu fall back to
            // main-window state. Whole dictionaries are assigned, so code under the lock sees
            // either the old set or the new one.
            _standaloneWindowId = window != null ? windowId : -1;
            _standaloneCommandState = commandState;
            _standaloneCommandVisibility = commandVisibility;
            _standaloneShowsLink = window?.ShowsLink ?? false;
        }

        // The rebuild is requested outside the lock; RebuildMenu takes the lock itself and may
        // defer the work by the throttle interval.
        RebuildMenu();
    }

    /// <summary>
    /// Whether a command should be enabled given the focused standalone window's
    /// state. Null means main-window state applies. Commands in
    /// StandaloneWindowAppCommands stay enabled.
    /// </summary>
    private bool? IsEnabledForStandaloneWindow(string commandId, bool isLive)
    {
        // No standalone window has focus (-1 after a reset), so null tells CreateMenuItem to keep
        // the main-window state it already applied.
        if (_standaloneWindowId <= 0)
        {
            return null;
        }

        // App-level commands such as Exit, New Window and Undo stay enabled in a standalone window
        // because ExecuteCommand handles them itself instead of relaying them.
        if (StandaloneWindowAppCommands.Contains(commandId))
        {
            return true;
        }

        if (_standaloneCommandState.TryGetValue(commandId, out var enabled))
        {
            return enabled;
        }

        // No queried state for the command. A live command was queried only if the window runs it,
        // so a missing entry means disabled. A non-live command is never queried, so it is enabled
        // exactly when the window still exists and runs it. Example: the non-live
        // "Thought.PasteThoughtColors" is enabled when RunsMenuCommand returns true, and disabled
        // if the window has gone.
        return !isLive && (StandaloneContentWindows.GetWindowByNativeId(_standaloneWindowId)?.RunsMenuCommand(commandId) ?? false);
    }

    /// <summary>
    /// Looks up a menu label. The key is tried with the "NativeMenu." prefix first, then
    /// "Commands.", against both the primary and fallback dictionaries, and the first hit is read
    /// from the localizer. Example: L("Menu.File", "File") returns the "NativeMenu.Menu.File" text
    /// if either dictionary has it, else the "Commands.Menu.File" text, else "File".
    /// </summary>
    private string L(string key, string fallback)
    {
        try
        {
            foreach (var candidate in new[] { "NativeMenu." + key, "Commands." + key })
            {
                if (_menuLocalizer.LocalizationDict.ContainsKey(candidate) || _menuLocalizer.FallbackLocalizationDict.ContainsKey(candidate))
                {
                    // Electron takes a single "&" in a label as a mnemonic marker, so literal
                    // ampersands are doubled to the "Account Info && Tools" form the hard-coded
                    // labels use.
                    return _menuLocalizer[candidate].Replace("&", "&&");
                }
            }
        }
        catch (System.Exception ex)
        {
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Menu label localization failed for '{key}': {ex.Message}"));
        }
        // Reached when neither key exists or the lookup threw. The fallback comes back unchanged,
        // so callers write their English fallbacks already escaped, as in "Swap Navigation &&
        // Content".
        return fallback;
    }

    /// <summary>
    /// Handles circuit messages for menu updates.
    /// </summary>
    private void HandleCircuitMessage(object? sender, VulcanShared.Services.CircuitMessage message)
    {
        // Dispatches on message type. Any other type is ignored, and an empty payload skips the
        // two update cases without touching state.
        switch (message.MessageType)
        {
            case "menu-state-update":
                if (!string.IsNullOrEmpty(message.Payload))
                {
                    try
                    {
                        // The snapshot is merged under the lock, and RebuildMenu is called outside
                        // it only if ApplyMenuStateSnapshot reports a real difference, so a
                        // repeated identical snapshot costs no rebuild.
                        var snapshot = System.Text.Json.JsonSerializer.Deserialize<MenuStateSnapshot>(message.Payload, _jsonOptions);
                        var changed = false;
                        lock (_menuStateGate)
                        {
                            changed = snapshot != null && ApplyMenuStateSnapshot(snapshot);
                        }

                        if (changed)
                        {
                            RebuildMenu();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A malformed payload is logged and dropped; state merged earlier stays in
                        // place.
                        logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Error parsing menu-state-update payload: {ex.Message}"));
                    }
                }
                break;

            case "menu-command-ids-request":
                // Answers with the ids registered by the latest build; nothing is sent if no build
                // has run yet.
                BroadcastMenuCommandIds();
                break;

            case "undo-redo-labels-update":
                if (!string.IsNullOrEmpty(message.Payload))
                {
                    try
                    {
                        // Absent fields arrive as null. Null labels give plain Undo/Redo text, and
                        // null flags let UpdateUndoRedoMenuLabels derive enablement from the
                        // labels. A literal "null" payload gives all four as null, which disables
                        // both items.
                        var payload = System.Text.Json.JsonSerializer.Deserialize<UndoRedoLabelsPayload>(message.Payload, _jsonOptions);
                        UpdateUndoRedoMenuLabels(
                            payload?.UndoLabel,
                            payload?.RedoLabel,
                            payload?.UndoEnabled,
                            payload?.RedoEnabled);
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Error parsing undo-redo-labels-update payload: {ex.Message}"));
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Merges an authoritative snapshot of the main window's menu state. Returns true
    /// when anything actually changed and a rebuild is warranted.
    /// </summary>
    private bool ApplyMenuStateSnapshot(MenuStateSnapshot snapshot)
    {
        // Merge, not replace: items, lists, focus kind and selection missing from the snapshot
        // keep their previous values. Example: stored {A enabled} plus snapshot {B disabled} keeps
        // both A and B, and returns true because B is new.
        var changed = false;
        foreach (var item in snapshot.Items)
        {
            // Items without an id cannot be keyed and are skipped.
            if (string.IsNullOrEmpty(item.Id))
            {
                continue;
            }

            // A new id, or one whose Enabled, Checked, Visible or Title differs, replaces the
            // stored item and marks a change; an item equal in all four does not count as a
            // change.
            if (!_currentMenuState.TryGetValue(item.Id, out var current)
                || current.Enabled != item.Enabled
                || current.Checked != item.Checked
                || current.Visible != item.Visible
                || current.Title != item.Title)
            {
                _currentMenuState[item.Id] = item;
                changed = true;
            }
        }

        if (snapshot.Lists != null)
        {
            foreach (var (listId, list) in snapshot.Lists)
            {
                // Lists are compared by their serialized JSON text, so a list with the same
                // entries in another order counts as changed. A stored null entry is replaced too.
                _currentDynamicLists.TryGetValue(listId, out var current);
                if (current == null
                    || System.Text.Json.JsonSerializer.Serialize(current) != System.Text.Json.JsonSerializer.Serialize(list))
                {
                    _currentDynamicLists[listId] = list;
                    changed = true;
                }
            }
        }

        // An empty focus kind means the snapshot carries none and is ignored. Any other value,
        // such as "Link", decides which of the Thought and Link menus BuildApplicationMenu shows
        // for the main window.
        if (!string.IsNullOrEmpty(snapshot.FocusKind) && snapshot.FocusKind != _currentFocusKind)
        {
            _currentFocusKind = snapshot.FocusKind;
            changed = true;
        }

        // A missing HasSelection leaves the flag as it was; a value counts only when it differs
        // from the stored one.
        if (snapshot.HasSelection.HasValue && snapshot.HasSelection.Value != _currentHasSelection)
        {
            _currentHasSelection = snapshot.HasSelection.Value;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Broadcasts the command ids the native menu renders, and sends them again to
    /// the focused dialog tab if there is one. Also sent on request.
    /// </summary>
    private void BroadcastMenuCommandIds()
    {
        // These sets are filled only by a build, so before the first one both are empty and no
        // empty registration is sent.
        if (_liveCommandIds.Count == 0 && _dynamicListIds.Count == 0)
        {
            return;
        }

        // One JSON payload lists the ids the current menu renders, grouped as live, dynamic-list,
        // visibility-gated, checkable and editor-focus-gated. These are the same groups that
        // decide, in CreateMenuItem and BuildDynamicChildren, which published state a rebuild
        // applies.
        var payload = System.Text.Json.JsonSerializer.Serialize(new MenuRegistration
        {
            CommandIds = _liveCommandIds.ToList(),
            DynamicListIds = _dynamicListIds.ToList(),
            VisibilityGatedCommandIds = _visibilityGatedIds.ToList(),
            CheckableCommandIds = _checkableIds.ToList(),
            EditorFocusGatedCommandIds = _editorFocusGatedIds.ToList(),
        });

        // Sent with no target tab and circuit id 0.
        _messageBus.Publish(new VulcanShared.Services.CircuitMessage(
            "menu-command-ids",
            payload,
            circuitId: 0,
            source: VulcanShared.Services.CircuitMessageSource.ServerApp));

        // A focused dialog tab also gets its own copy of the same payload, addressed to it through
        // TargetTabId.
        if (ElectronWindowManager.FocusedDialogTabId is { } dialogTabId)
        {
            _messageBus.Publish(new VulcanShared.Services.CircuitMessage(
                "menu-command-ids",
                payload,
                circuitId: 0,
                source: VulcanShared.Services.CircuitMessageSource.ServerApp)
            {
                TargetTabId = dialogTabId,
            });
        }
    }

    /// <summary>
    /// Builds submenu children for a dynamic list: one checkbox command item per
    /// entry, optionally filtered.
    /// </summary>
    private System.Collections.Generic.List<MenuItem> BuildDynamicChildren(
        string listId,
        System.Func<DynamicMenuItem, bool>? include = null)
    {
        // The list id is registered even when the list is empty or was never published, so it
        // still appears in the broadcast registration.
        _dynamicListIds.Add(listId);
        var children = new System.Collections.Generic.List<MenuItem>();
        // A list that was never published, or was published empty, yields no children;
        // CreateDynamicSubmenu decides how to show that.
        if (_currentDynamicLists.TryGetValue(listId, out var items) && items.Count > 0)
        {
            // The optional filter runs over the stored entries. Each click captures its own entry,
            // so it sends that entry's id even after later rebuilds replace the list.
            foreach (var it in (include != null ? items.Where(include) : items))
            {
                var menuItem = new MenuItem
                {
                    Click = () => ExecuteDynamicCommand(listId, it.Id),
                };
                if (!string.IsNullOrEmpty(it.IconPath))
                {
                    // Icon-only entry: the icon stands in for the label.
                    menuItem.Type = MenuType.checkbox;
                    menuItem.Icon = it.IconPath;
                    // Icon entries get an empty label. Both kinds keep the checkbox type, so a
                    // checked entry shows a checkmark either way.
                    menuItem.Label = "";
                    menuItem.Checked = it.Checked;
                }
                else
                {
                    menuItem.Type = MenuType.checkbox;
                    menuItem.Label = it.Label;
                    menuItem.Checked = it.Checked;
                }
                // An entry the UI marks enabled is still disabled while the session is
                // sign-in-only.
                menuItem.Enabled = it.Enabled && !_signInGate.IsSignInOnly;
                children.Add(menuItem);
            }
        }
        return children;
    }

    /// <summary>
    /// Creates a submenu menu item for a dynamic list.
    /// </summary>
    private MenuItem CreateDynamicSubmenu(
        string label,
        string listId,
        string? iconName = null,
        string? createItemLabel = null)
    {
        // The entries are built first and the optional create item goes in front. Example with
        // createItemLabel "New Tag...": no tags give just [New Tag...]; three tags give [New
        // Tag..., separator, tag 1, tag 2, tag 3].
        var submenu = BuildDynamicChildren(listId);
        if (createItemLabel != null)
        {
            var children = new System.Collections.Generic.List<MenuItem>
            {
                new MenuItem
                {
                    Label = createItemLabel,
                    Icon = MenuIconCatalog.GetIconPathForIconName("plus"),
                    Click = () => ExecuteDynamicCommand(listId, CREATE_NEW_DYNAMIC_ITEM_ID),
                    // Creating adds to the brain, which a sign-in-only session cannot do.
                    Enabled = !_signInGate.IsSignInOnly,
                },
            };
            if (submenu.Count > 0)
            {
                // The separator and the entries follow only when there are entries.
                children.Add(CreateSeparator());
                children.AddRange(submenu);
            }
            submenu = children;
        }
        else if (submenu.Count == 0)
        {
            // Without a create item, an empty list gets a disabled "(none)" placeholder instead of
            // having no children.
            submenu.Add(new MenuItem { Label = L("Item.None", "(none)"), Enabled = false });
        }
        // The submenu itself has no click or command id; only its children send commands.
        var item = new MenuItem { Label = label, Type = MenuType.submenu, Submenu = submenu.ToArray() };
        if (iconName != null)
        {
            // An icon name the catalog does not resolve leaves the submenu without an icon rather
            // than setting a null path.
            var iconPath = MenuIconCatalog.GetIconPathForIconName(iconName);
            if (iconPath != null)
            {
                item.Icon = iconPath;
            }
        }
        return item;
    }

    /// <summary>
    /// Publishes a dynamic-list command to the tab owning the focused window.
    /// </summary>
    private void ExecuteDynamicCommand(string listId, string itemId)
    {
        try
        {
            // The payload serializes as {"ListId":..., "ItemId":...}. Default System.Text.Json
            // naming keeps the PascalCase names, and the target tab is resolved at click time, not
            // build time.
            logger.Info(TheBrain.Sys.Logging.LogMessage.Create($"Dynamic menu command: list={listId} item={itemId}"));
            var payload = System.Text.Json.JsonSerializer.Serialize(new { ListId = listId, ItemId = itemId });
            _messageBus.Publish(ForFocusedTab("native-menu-dynamic", payload));
        }
        catch (System.Exception ex)
        {
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Error executing dynamic menu command '{listId}/{itemId}': {ex}"));
        }
    }

    /// <summary>
    /// Handles the KeyboardShortcutsChanged event to rebuild the menu with updated accelerators.
    /// </summary>
    private void HandleKeyboardShortcutsChanged(object? sender, System.EventArgs e)
    {
        // Shortcut changes alter accelerators. RebuildMenuNow reloads the bindings itself, so this
        // handler only has to request a rebuild.
        RebuildMenu();
    }

    /// <summary>
    /// Requests a menu rebuild, throttled and coalesced (see REBUILD_MIN_INTERVAL_MS).
    /// </summary>
    private void RebuildMenu()
    {
        // _currentShortcuts is set only by SetupApplicationMenuAsync and RebuildMenuNow, and
        // RebuildMenuNow is reached only past this check. So before setup, and on any platform
        // other than macOS where setup returns early, requests are dropped, not queued.
        if (_currentShortcuts == null)
        {
            // Not initialized yet
            return;
        }

        lock (_menuStateGate)
        {
            if (_rebuildQueued)
            {
                // A trailing rebuild is already scheduled; it applies this state too.
                return;
            }

            // Throttle example with the 200 ms minimum, last rebuild at t=0. A request at t=50
            // queues a trailing rebuild and waits 150 ms. Requests at t=80 and t=120 return at the
            // queued check. At about t=200 the trailing rebuild runs once with the latest state. A
            // request at t=500 runs at once.
            var elapsed = (System.DateTime.UtcNow - _lastRebuildUtc).TotalMilliseconds;
            if (elapsed < REBUILD_MIN_INTERVAL_MS)
            {
                _rebuildQueued = true;
                // The cast truncates the elapsed time, so 149.7 ms elapsed gives a 51 ms wait (200
                // - 149).
                var delay = System.Math.Max(1, REBUILD_MIN_INTERVAL_MS - (int)elapsed);
                // The task is not awaited; RebuildMenuNow catches and logs its own build failures.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(delay);
                    lock (_menuStateGate)
                    {
                        // The queued flag is cleared and the time stamped before building, so a
                        // request arriving during this build starts a new throttle window instead
                        // of being absorbed by the finished queue.
                        _rebuildQueued = false;
                        _lastRebuildUtc = System.DateTime.UtcNow;
                    }

                    RebuildMenuNow();
                });
                return;
            }

            // The time is stamped under the lock, and the build runs after this block;
            // RebuildMenuNow takes the lock again for the build itself.
            _lastRebuildUtc = System.DateTime.UtcNow;
        }

        RebuildMenuNow();
    }

    /// <summary>
    /// Unthrottled rebuild; use RebuildMenu() unless you must rebuild now.
    /// </summary>
    private void RebuildMenuNow()
    {
        // The whole build and the SetApplicationMenu call run under the state lock, so snapshot
        // merges, label updates and standalone refreshes wait until the installed menu matches one
        // consistent state. The id sets BuildApplicationMenu clears are refilled within the same
        // hold.
        lock (_menuStateGate)
        {
            // Bindings are re-read on every build, so accelerators follow shortcut changes without
            // any caching here.
            _currentShortcuts = _clientInfo.GetLoadedInputBindings();
            try
            {
                var menu = BuildApplicationMenu(_currentShortcuts);
                // A failure in building or installing is logged and not retried; the next rebuild
                // request builds again from scratch.
                Electron.Menu.SetApplicationMenu(menu);
            }
            catch (System.Exception ex)
            {
                logger.Error(TheBrain.Sys.Logging.LogMessage.Create("Error rebuilding menu: " + ex.Message));
            }
        } // end lock
    }

    /// <summary>
    /// Sets up the native application menu bar (macOS only).
    /// </summary>
    public async System.Threading.Tasks.Task SetupApplicationMenuAsync()
    {
        // Only macOS gets the native menu bar. Elsewhere nothing is built, _currentShortcuts stays
        // null, and RebuildMenu ignores every later request.
        if (!OperatingSystem.IsMacOS())
        {
            return; // Only set up on macOS
        }

        try
        {
            logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Setting up native macOS menu bar"));

            // Setting _currentShortcuts here is what lets later RebuildMenu calls go through. This
            // first build bypasses the throttle, so _lastRebuildUtc stays at MinValue and the next
            // request builds at once.
            _currentShortcuts = _clientInfo.GetLoadedInputBindings();
            var menu = BuildApplicationMenu(_currentShortcuts);
            Electron.Menu.SetApplicationMenu(menu);

            // The native menu owns Undo/Redo on macOS, so the web context menu must not
            // add its own.
            _clientInfo.NativeMenuOwnsSystemUndoRedo = true;

            logger.Info(TheBrain.Sys.Logging.LogMessage.Create("Native macOS menu bar setup complete"));
            
            // Request current undo/redo labels from the Blazor component
            _messageBus.Publish(new VulcanShared.Services.CircuitMessage(
                "request-undo-redo-labels",
                null,
                circuitId: 0,
                source: VulcanShared.Services.CircuitMessageSource.ServerApp));

            // Sends the ids this first build registered, right after asking the UI for the current
            // undo/redo labels; any answer comes back through HandleCircuitMessage.
            BroadcastMenuCommandIds();
        }
        catch (System.Exception ex)
        {
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Failed to set up macOS menu bar: {ex}"));
        }
        
        // Nothing above is awaited; the completed task only satisfies the Task-returning
        // signature.
        await System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Builds the application menu from the shortcuts dictionary.
    /// Uses the same shortcuts as the Blazor menu.overlay.
    /// </summary>
    private MenuItem[] BuildApplicationMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Rebuilt from scratch below, so clear ids registered by the previous build.
        _liveCommandIds.Clear();
        // Every CreateMenuItem and BuildDynamicChildren call below adds to these sets again. After
        // the build they hold the ids of every item built, including those in the Thought or Link
        // menu that is not shown.
        _visibilityGatedIds.Clear();
        _checkableIds.Clear();
        _editorFocusGatedIds.Clear();
        _dynamicListIds.Clear();

        var menuItems = new System.Collections.Generic.List<MenuItem>();

        // macOS app menu (first menu)
        menuItems.Add(BuildTheBrainAppMenu(shortcuts));

        // File menu
        menuItems.Add(BuildFileMenu(shortcuts));

        // Edit menu
        menuItems.Add(BuildEditMenu(shortcuts));

        // Thought or Link menu, depending on what has focus; the Selection menu
        // follows while something is selected in the main window.
        var thoughtMenu = BuildThoughtMenu(shortcuts);
        // The Thought, Link and Selection menus are all built on every pass, even when not added,
        // so their command ids and list ids register whichever one appears.
        var linkMenu = BuildLinkMenu(shortcuts);
        // A focused standalone window decides by what it shows; otherwise the main window's
        // published focus kind decides. Example: main focus kind "Link" with a focused standalone
        // window showing a thought gives the Thought menu.
        var showsLink = _standaloneWindowId > 0 ? _standaloneShowsLink : _currentFocusKind == FocusKindLink;
        menuItems.Add(showsLink ? linkMenu : thoughtMenu);
        var selectionMenu = BuildSelectionMenu(shortcuts);
        // The Selection menu follows the main window's selection, and is left out while a
        // standalone window has focus.
        if (_currentHasSelection && _standaloneWindowId <= 0)
        {
            menuItems.Add(selectionMenu);
        }

        // Note menu
        menuItems.Add(BuildNoteMenu(shortcuts));

        // Brain menu
        menuItems.Add(BuildBrainMenu(shortcuts));

        // View menu
        menuItems.Add(BuildViewMenu(shortcuts));

        // Go menu
        menuItems.Add(BuildGoMenu(shortcuts));

        // Window menu
        menuItems.Add(BuildWindowMenu(shortcuts));

        // Help menu
        menuItems.Add(BuildHelpMenu(shortcuts));

        // Resulting top-level order: app menu, File, Edit, Thought or Link, Selection when
        // present, Note, Brain, View, Go, Window, Help.
        return menuItems.ToArray();
    }

    /// <summary>
    /// Builds the TheBrain application menu (macOS first menu).
    /// </summary>
    private MenuItem BuildTheBrainAppMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Account submenu
        var accountMenu = new MenuItem
        {
            Label = L("Submenu.Account", "Account"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("circle-user"),
            Submenu = new[]
            {
                CreateMenuItem("Account Info && Tools", "Account.AccountInfoAndTools", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Notifications", "Account.ToggleNotificationsDisplay", shortcuts, registerAccelerator: false, live: true, dynamicTitle: true, visibilityGated: true),
                CreateMenuItem("API Keys...", "Account.ApiKeys", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateMenuItem("TeamBrain Management", "Account.TeamBrainManagement", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateMenuItem("Manage Users", "Admin.ManageUsers", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateSeparator(),
                BuildSwitchUsersSubmenu(shortcuts),
                CreateMenuItem("Log Out", "Account.LogOut", shortcuts, registerAccelerator: false, live: true, dynamicTitle: true),
            },
        };

        // The first menu mixes command items with Electron system roles (services, hide, hide
        // others, unhide). Role items get their behavior from Electron and only their labels from
        // L. Quit falls back to Command+Q when no binding is configured for its command.
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            CreateMenuItem("About TheBrain", "Account.AboutTheBrain", shortcuts),
            CreateMenuItem("Check for Updates...", "MainMenu.Help.CheckForUpdate", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("View Release Notes", "MainMenu.Help.ReleaseNotes", shortcuts),
            CreateSeparator(),
            CreateMenuItem("Settings...", "MainMenu.Settings", shortcuts),
            CreateSeparator(),
            accountMenu,
            CreateSeparator(),
            new MenuItem
            {
                Role = MenuRole.services,
                Label = L("Role.Services", "Services"),
            },
            CreateSeparator(),
            new MenuItem
            {
                Role = MenuRole.hide,
                Label = L("Role.Hide", "Hide TheBrain"),
            },
            new MenuItem
            {
                Role = MenuRole.hideOthers,
                Label = L("Role.HideOthers", "Hide Others"),
            },
            new MenuItem
            {
                Role = MenuRole.unhide,
                Label = L("Role.ShowAll", "Show All"),
            },
            CreateSeparator(),
            CreateMenuItem("Quit TheBrain", "MainMenu.File.Exit", shortcuts, defaultAccelerator: "Command+Q"),
        };

        // On macOS Electron treats the first top-level menu as the application menu, which is why
        // BuildApplicationMenu adds this one first.
        return new MenuItem
        {
            Label = L("Menu.TheBrain", "TheBrain"),
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Switch Users submenu: one checked item per signed-in account, so the
    /// account in use is plain to see, then the commands for changing who is signed
    /// in. Choosing a different account sends a SwitchUsers dynamic command.
    /// </summary>
    private MenuItem BuildSwitchUsersSubmenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Items are collected in order: the account entries and a separator when there are two or
        // more accounts, then the two account commands.
        var items = new System.Collections.Generic.List<MenuItem>();

        // With no account the current id is Guid.Empty, so no account entry is checked.
        var currentUserId = _clientInfo.Account?.UserId ?? System.Guid.Empty;
        var signedIn = TheBrain.Client.SignedInAccounts.GetSignedInAccounts(_clientLogic);

        // One account needs no list: there is no other account to switch to.
        if (signedIn.Count > 1)
        {
            foreach (var account in signedIn)
            {
                var userId = account.UserId;
                // Name parts that are null or whitespace are dropped. Examples: both names present
                // give "First Last (email)"; only a first name gives "First (email)"; no name
                // gives the bare email, or an empty label if that is null too.
                var label = string.Join(" ", new[] { account.FirstName, account.LastName }
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
                label = label.Length > 0 ? $"{label} ({account.EmailAddress})" : account.EmailAddress ?? "";

                items.Add(new MenuItem
                {
                    Type = MenuType.checkbox,
                    Checked = userId == currentUserId,
                    Label = label.Replace("&", "&&"),
                    Click = () =>
                    {
                        // The current account is read again at click time, not taken from the
                        // build. Electron toggles a checkbox's checkmark on click, so clicking the
                        // account already in use would uncheck it, and the rebuild puts the check
                        // back. Any other account sends a "SwitchUsers" dynamic command with the
                        // user id as the item id.
                        if (userId == (_clientInfo.Account?.UserId ?? System.Guid.Empty))
                        {
                            // Already in use: only restore the checkmark.
                            RebuildMenu();
                            return;
                        }
                        ExecuteDynamicCommand("SwitchUsers", userId.ToString());
                    },
                });
            }
            // A separator closes the account list only when the list was added.
            items.Add(CreateSeparator());
        }

        // Both commands are visibility-gated, so published state can hide either of them.
        items.Add(CreateMenuItem("Log In as Another User...", "Account.LogInAsAnotherUser", shortcuts, registerAccelerator: false, visibilityGated: true));
        items.Add(CreateMenuItem("Log Out All Accounts", "Account.LogOutAllAccounts", shortcuts, registerAccelerator: false, visibilityGated: true));

        // The whole submenu is hidden while signed out, but its children are still built, so their
        // ids still register.
        return new MenuItem
        {
            Label = L("Account.SwitchUsers", "Switch Users"),
            Type = MenuType.submenu,
            // Hidden while signed out.
            Visible = _clientInfo.IsLoggedIn,
            Submenu = items.ToArray(),
        };
    }

    /// <summary>
    /// Builds the File menu: New on top, then Open/Save, then Import/Export, then
    /// window and tab actions.
    /// </summary>
    private MenuItem BuildFileMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Import entries register no accelerators and carry explicit icon names, which
        // CreateMenuItem prefers over the command's catalog icon. They are not live, so published
        // state does not change them.
        var importMenu = new MenuItem
        {
            Label = L("Submenu.ImportBrain", "Import Brain"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForCommand("Brain.ImportBrain"),
            Submenu = new[]
            {
                CreateMenuItem("Bear...", "Brain.ImportBear", shortcuts, registerAccelerator: false, iconName: "fa-solid paw"),
                CreateMenuItem("Brain Archive...", "Brain.ImportBrainArchive", shortcuts, registerAccelerator: false, iconName: "archive"),
                CreateMenuItem("Evernote...", "Brain.ImportEvernote", shortcuts, registerAccelerator: false, iconName: "fa-brands evernote"),
                CreateMenuItem("Folders...", "Brain.ImportFolders", shortcuts, registerAccelerator: false, iconName: "folder"),
                CreateMenuItem("FreeMind...", "Brain.ImportFreeMind", shortcuts, registerAccelerator: false, iconName: "sitemap"),
                CreateMenuItem("Google Keep...", "Brain.ImportGoogleKeep", shortcuts, registerAccelerator: false, iconName: "fa-brands google"),
                CreateMenuItem("Joplin...", "Brain.ImportJoplin", shortcuts, registerAccelerator: false, iconName: "j"),
                CreateMenuItem("Markdown Files...", "Brain.ImportMarkdownFiles", shortcuts, registerAccelerator: false, iconName: "fa-brands markdown"),
                CreateMenuItem("MindManager...", "Brain.ImportMindManager", shortcuts, registerAccelerator: false, iconName: "m"),
                CreateMenuItem("Notion...", "Brain.ImportNotion", shortcuts, registerAccelerator: false, iconName: "n"),
                CreateMenuItem("Obsidian Vault...", "Brain.ImportObsidianVault", shortcuts, registerAccelerator: false, iconName: "fa-solid vault"),
                CreateMenuItem("OPML...", "Brain.ImportOpml", shortcuts, registerAccelerator: false, iconName: "list-tree"),
                CreateMenuItem("Text Outline...", "Brain.ImportTextOutline", shortcuts, registerAccelerator: false, iconName: "file-text"),
                CreateMenuItem("TheBrain 8...", "Brain.ImportTheBrain8", shortcuts, registerAccelerator: false, iconName: "8"),
                CreateMenuItem("XMind...", "Brain.ImportXMind", shortcuts, registerAccelerator: false, iconName: "diagram-project"),
            },
        };

        // Export entries are live, so unlike the import entries their enabled state follows
        // published state.
        var exportMenu = new MenuItem
        {
            Label = L("Submenu.ExportBrain", "Export Brain"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForCommand("Brain.ExportBrain"),
            Submenu = new[]
            {
                CreateMenuItem("Brain Archive...", "Brain.ExportBrainArchive", shortcuts, registerAccelerator: false, live: true, iconName: "archive"),
                CreateMenuItem("Folders...", "Brain.ExportFolders", shortcuts, registerAccelerator: false, live: true, iconName: "folder"),
                CreateMenuItem("JSON Files...", "Brain.ExportJsonFiles", shortcuts, registerAccelerator: false, live: true, iconName: "code"),
                CreateMenuItem("Markdown Files...", "Brain.ExportMarkdownFiles", shortcuts, registerAccelerator: false, live: true, iconName: "fa-brands markdown"),
                CreateMenuItem("Text Outline...", "Brain.ExportTextOutline", shortcuts, registerAccelerator: false, live: true, iconName: "text"),
            },
        };

        // Local files
        var openFile = CreateMenuItem("Open File...", "MainMenu.File.OpenFile", shortcuts, registerAccelerator: false, live: true);
        
        // Order: brain and window/tab creation, local files, import/export and backup, print,
        // servers and decrypted copies, then closing. Close Window is not live, so only the
        // standalone and sign-in rules in CreateMenuItem can change its enabled state.
        var fileMenuItems = new System.Collections.Generic.List<MenuItem>
        {
            // New
            CreateMenuItem("New Brain...", "Brain.NewBrain", shortcuts),
            CreateMenuItem("Open Brains List", "MainMenu.File.OpenBrainsTab", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("New Window", "MainMenu.File.NewWindow", shortcuts),
            CreateMenuItem("New Tab", "MainMenu.File.NewTab", shortcuts),
            CreateSeparator(),
            CreateMenuItem("New Markdown File", "MainMenu.File.NewMarkdownFile", shortcuts, registerAccelerator: false, live: true),
            openFile,
            CreateMenuItem("Save", "LocalFile.Save", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Save As...", "LocalFile.SaveAs", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Revert to Saved", "LocalFile.Revert", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Rename...", "LocalFile.Rename", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            importMenu,
            exportMenu,
            CreateMenuItem("Back Up to Brain Archive...", "Brain.BackupToBrainArchive", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Print...", "Select.Print", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Manage Servers...", "MainMenu.File.ManageEndpoints", shortcuts, registerAccelerator: false),
            CreateMenuItem("Remove Decrypted File Copies", "MainMenu.File.ClearDecryptedCopies", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Close Tab", "MainMenu.File.CloseTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Reopen Closed Tab", "MainMenu.File.ReopenClosedTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Close Window", "MainMenu.File.CloseWindow", shortcuts, registerAccelerator: false),
        };

        // Open Recent is built after Open File so it can copy Open File's final enabled state,
        // which already includes published, standalone and sign-in rules.
        var openRecent = BuildOpenRecentSubmenu(openFile.Enabled);
        if (openRecent != null)
        {
            // Inserted directly after Open File. With no recent paths BuildOpenRecentSubmenu
            // returns null and nothing is inserted.
            fileMenuItems.Insert(fileMenuItems.IndexOf(openFile) + 1, openRecent);
        }

        return new MenuItem
        {
            Label = L("Menu.File", "File"),
            Type = MenuType.submenu,
            Submenu = fileMenuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the native Open Recent submenu from the same path list (and the same
    /// display-name pass) the in-app Open Recent submenu renders, so the two can
    /// never disagree about what was opened last or what an entry is called.
    /// </summary>
    private MenuItem? BuildOpenRecentSubmenu(bool enabled)
    {
        // No recent paths means no submenu at all, rather than an empty one.
        var entries = _recentFiles.Paths;
        if (entries.Count == 0)
        {
            return null;
        }

        // Labels come back in the same order as the paths, so labels[index] names entries[index].
        var labels = VulcanShared.Pages.ContentWindow.RecentLocalFiles.Labels(entries);
        var items = new System.Collections.Generic.List<MenuItem>();
        // Each click captures its own path, and the tooltip shows the full path behind the shorter
        // label.
        for (var index = 0; index < entries.Count; index++)
        {
            var path = entries[index];
            items.Add(new MenuItem
            {
                Label = labels[index].Replace("&", "&&"),
                ToolTip = path,
                Click = () => OpenRecentFile(path),
            });
        }

        // The list ends with a separator and Clear Menu, which calls Clear on the recent-files
        // list; the constructor's Changed subscription rebuilds the menu whenever that list
        // reports a change.
        items.Add(CreateSeparator());
        items.Add(new MenuItem
        {
            Label = L("MainMenu.File.ClearRecentFiles", "Clear Menu"),
            Click = () => _recentFiles.Clear(),
        });

        // Open Recent is a plain submenu, not a registered command, so it is not in the broadcast
        // ids and its enabled state is decided here.
        var submenu = new MenuItem
        {
            Label = L("MainMenu.File.OpenRecent", "Open Recent"),
            Type = MenuType.submenu,
            // Follows Open File's enabled state; a sign-in-only session cannot open files.
            Enabled = enabled && !_signInGate.IsSignInOnly,
            Submenu = items.ToArray(),
        };

        // The icon is looked up by a command-style key; a null result leaves the submenu without
        // an icon.
        var icon = MenuIconCatalog.GetIconPathForCommand("MainMenu.File.OpenRecent");
        if (icon != null)
        {
            submenu.Icon = icon;
        }
        return submenu;
    }

    /// <summary>
    /// Opens a recent file: in the focused standalone window when one is focused,
    /// otherwise on the focused window's active tab, otherwise queued for the main
    /// window's local-file picker.
    /// </summary>
    private void OpenRecentFile(string path)
    {
        try
        {
            // Routing is decided at click time from the current focus, not from the state the menu
            // was built with.
            var standaloneWindowId = ElectronWindowManager.FocusedStandaloneWindowId;
            if (standaloneWindowId > 0
                && StandaloneContentWindows.GetWindowByNativeId(standaloneWindowId) is { } standaloneWindow)
            {
                // A focused standalone window opens the file itself. The returned task is not
                // awaited; the wrapper logs its failures.
                TheBrain.Sys.Extensions.EnableExceptionLogging(standaloneWindow.OpenRecentFileAsync(path), "ElectronMenuService.OpenRecentFile");
            }
            else if (ElectronWindowManager.GetFocusedWindowActiveTabId() is not null)
            {
                // Sent to the focused tab as a dynamic-list command.
                var payload = System.Text.Json.JsonSerializer.Serialize(new { ListId = "RecentLocalFiles", ItemId = path });
                // The "RecentLocalFiles" list id with the path as item id reuses the
                // dynamic-command message shape of ExecuteDynamicCommand.
                _messageBus.Publish(ForFocusedTab("native-menu-dynamic", payload));
            }
            else
            {
                // No window to open it in yet: queue it for the main window's
                // local-file picker.
                VulcanShared.Pages.ContentWindow.LocalFileOpenRequests.Enqueue(new[] { path });
            }
        }
        catch (System.Exception ex)
        {
            // Failures are logged with their message only, and the menu is left as it was.
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create("Error opening a recent file from the menu: " + ex.Message));
        }
    }

    /// <summary>
    /// Builds the Edit menu.
    /// </summary>
    private MenuItem BuildEditMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts) => new()
    {
        Label = L("Menu.Edit", "Edit"),
        Type = MenuType.submenu,
        Submenu = new[]
        {
            // Undo/Redo carry the current action's label and run through
            // ExecuteCommand rather than the system roles.
            CreateInternalUndoMenuItem(),
            CreateInternalRedoMenuItem(),
            CreateSeparator(),
            new MenuItem { Role = MenuRole.cut, Label = L("Role.Cut", "Cut") },
            new MenuItem { Role = MenuRole.copy, Label = L("Role.Copy", "Copy") },
            new MenuItem { Role = MenuRole.paste, Label = L("Role.Paste", "Paste") },
            CreateMenuItem("Paste and Match Style", "Notes.PasteWithoutFormatting", shortcuts, defaultAccelerator: "Command+Shift+V"),
            CreateMenuItem("Paste onto Plex", "View.PasteOnPlex", shortcuts, registerAccelerator: false),
            new MenuItem { Role = MenuRole.selectall, Label = L("Role.SelectAll", "Select All") },
        },
    };

    /// <summary>
    /// Creates the Undo menu item, labelled with the current undo action.
    /// </summary>
    private MenuItem CreateInternalUndoMenuItem()
    {
        // Example: label "Typing" gives "Undo Typing" with the localized "Undo"; a null or empty
        // label gives just "Undo".
        var label = string.IsNullOrEmpty(_currentUndoLabel)
            ? L("Item.Undo", "Undo")
            : L("Item.Undo", "Undo") + " " + _currentUndoLabel;

        // Undo is built outside CreateMenuItem, so no binding, published state, standalone or
        // sign-in rule applies; only _currentUndoEnabled sets it, and its accelerator is fixed. A
        // click goes through ExecuteCommand, where Undo is an app-level command that may run in a
        // lightweight window.
        return new MenuItem
        {
            Label = label,
            Icon = MenuIconCatalog.GetIconPathForCommand("MainMenu.Edit.Undo"),
            Click = () => ExecuteCommand("MainMenu.Edit.Undo"),
            Enabled = _currentUndoEnabled,
            Accelerator = "CommandOrControl+Z",
        };
    }

    /// <summary>
    /// Creates the Redo menu item, labelled with the current redo action.
    /// </summary>
    private MenuItem CreateInternalRedoMenuItem()
    {
        // Same scheme as Undo: "Typing" gives "Redo Typing", and an empty label gives "Redo".
        var label = string.IsNullOrEmpty(_currentRedoLabel)
            ? L("Item.Redo", "Redo")
            : L("Item.Redo", "Redo") + " " + _currentRedoLabel;

        // Like Undo, Redo takes its enabled state only from _currentRedoEnabled and uses a fixed
        // accelerator.
        return new MenuItem
        {
            Label = label,
            Icon = MenuIconCatalog.GetIconPathForCommand("MainMenu.Edit.Redo"),
            Click = () => ExecuteCommand("MainMenu.Edit.Redo"),
            Enabled = _currentRedoEnabled,
            Accelerator = "Shift+CommandOrControl+Z",
        };
    }

    /// <summary>
    /// Updates the undo/redo menu labels and rebuilds the menu.
    /// </summary>
    public void UpdateUndoRedoMenuLabels(string? undoLabel, string? redoLabel, bool? undoEnabled = null, bool? redoEnabled = null)
    {
        // Without explicit flags, an item is enabled when its label is non-empty.
        var effectiveUndoEnabled = undoEnabled ?? !string.IsNullOrEmpty(undoLabel);
        var effectiveRedoEnabled = redoEnabled ?? !string.IsNullOrEmpty(redoLabel);

        lock (_menuStateGate)
        {
            // An update equal in all four values returns without a rebuild. Example: ("Typing",
            // null, null, null) enables Undo and disables Redo; sending it again changes nothing.
            if (_currentUndoLabel == undoLabel
                && _currentRedoLabel == redoLabel
                && _currentUndoEnabled == effectiveUndoEnabled
                && _currentRedoEnabled == effectiveRedoEnabled)
            {
                return;
            }
            _currentUndoLabel = undoLabel;
            _currentRedoLabel = redoLabel;
            _currentUndoEnabled = effectiveUndoEnabled;
            _currentRedoEnabled = effectiveRedoEnabled;
        } // end lock — now rebuild outside the lock
        // The rebuild is requested after the lock is released. The debug log below reports the new
        // values even when the throttle defers the build itself.
        RebuildMenu();
        logger.Debug(TheBrain.Sys.Logging.LogMessage.Create($"Rebuilt menu with undo={undoLabel ?? "(none)"} ({effectiveUndoEnabled}), redo={redoLabel ?? "(none)"} ({effectiveRedoEnabled})"));
    }

    /// <summary>
    /// Builds the Note menu.
    /// </summary>
    private MenuItem BuildNoteMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Paragraph submenu
        var paragraphMenu = new MenuItem
        {
            Label = L("Submenu.Paragraph", "Paragraph"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("paragraph"),
            Submenu = new[]
            {
                CreateMenuItem("Normal", "Notes.ParagraphFormatting.Normal", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 1", "Notes.ParagraphFormatting.Heading1", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 2", "Notes.ParagraphFormatting.Heading2", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 3", "Notes.ParagraphFormatting.Heading3", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 4", "Notes.ParagraphFormatting.Heading4", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 5", "Notes.ParagraphFormatting.Heading5", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Heading 6", "Notes.ParagraphFormatting.Heading6", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Bulleted List", "Notes.ParagraphFormatting.ListBullet", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Numbered List", "Notes.ParagraphFormatting.ListOrdered", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Checklist", "Notes.ParagraphFormatting.ListCheck", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Code Block", "Notes.ParagraphFormatting.CodeBlock", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Align Left", "Notes.ParagraphFormatting.JustifyLeft", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Align Center", "Notes.ParagraphFormatting.JustifyCenter", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Align Right", "Notes.ParagraphFormatting.JustifyRight", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
                CreateMenuItem("Indent", "Notes.ParagraphFormatting.Indent", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Outdent", "Notes.ParagraphFormatting.Outdent", shortcuts, registerAccelerator: false, editorFocusGated: true),
            },
        };

        // Every item in the Paragraph, Insert, Table, Outline and Copy As submenus is
        // editor-focus-gated: it starts disabled, and only published main-window state or a
        // standalone window's state can enable it. Diagram, Footnote and the enable command are
        // also visibility-gated, so their Visible flag follows published state as well.
        var insertMenu = new MenuItem
        {
            Label = L("Submenu.Insert", "Insert"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("plus"),
            Submenu = new[]
            {
                CreateMenuItem("Thought or Web Link...", "Notes.InsertThoughtOrWebLink", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Embed Thought Note...", "Notes.EmbedNote", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Image...", "Notes.InsertImage", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Table", "Notes.InsertTable", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Date", "Notes.InsertDate", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Horizontal Rule", "Notes.InsertHorizontalRule", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Mathematical Expression", "Notes.InsertMathematicalExpression", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Diagram", "Notes.InsertDiagram", shortcuts, registerAccelerator: false, visibilityGated: true, editorFocusGated: true),
                CreateMenuItem("Footnote", "Notes.InsertFootnote", shortcuts, registerAccelerator: false, visibilityGated: true, editorFocusGated: true),
                CreateMenuItem("Table of Contents", "Notes.InsertTOC", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Enable Footnotes and Diagrams...", "Notes.EnableFootnotesAndDiagrams", shortcuts, registerAccelerator: false, visibilityGated: true, editorFocusGated: true),
            },
        };

        // Table submenu
        var tableMenu = new MenuItem
        {
            Label = L("Submenu.Table", "Table"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("table"),
            Submenu = new[]
            {
                CreateMenuItem("Delete Row", "Notes.Table.DeleteRow", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Delete Column", "Notes.Table.DeleteColumn", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Duplicate Row", "Notes.Table.DuplicateRow", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Duplicate Column", "Notes.Table.DuplicateColumn", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Move Row Up", "Notes.Table.MoveRowUp", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Row Down", "Notes.Table.MoveRowDown", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Column Left", "Notes.Table.MoveColumnLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Column Right", "Notes.Table.MoveColumnRight", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Split Table", "Notes.Table.SplitTable", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Merge with Table Above", "Notes.Table.MergeTableAbove", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Merge with Table Below", "Notes.Table.MergeTableBelow", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                new MenuItem
                {
                    Label = L("Submenu.AlignTable", "Align Table"),
                    Type = MenuType.submenu,
                    Submenu = new[]
                    {
                        CreateMenuItem("Left", "Notes.Table.JustifyLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.JustifyCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.JustifyRight", shortcuts, registerAccelerator: false, editorFocusGated: true),
                    },
                },
                new MenuItem
                {
                    Label = L("Submenu.AlignRow", "Align Row"),
                    Type = MenuType.submenu,
                    Submenu = new[]
                    {
                        CreateMenuItem("Left", "Notes.Table.AlignRowLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.AlignRowCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.AlignRowRight", shortcuts, registerAccelerator: false, editorFocusGated: true),
                    },
                },
                new MenuItem
                {
                    Label = L("Submenu.AlignColumn", "Align Column"),
                    Type = MenuType.submenu,
                    Submenu = new[]
                    {
                        CreateMenuItem("Left", "Notes.Table.AlignColumnLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.AlignColumnCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.AlignColumnRight", shortcuts, registerAccelerator: false, editorFocusGated: true),
                    },
                },
                new MenuItem
                {
                    Label = L("Submenu.AlignCell", "Align Cell"),
                    Type = MenuType.submenu,
                    Submenu = new[]
                    {
                        CreateMenuItem("Left", "Notes.Table.AlignCellLeft", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Center", "Notes.Table.AlignCellCenter", shortcuts, registerAccelerator: false, editorFocusGated: true),
                        CreateMenuItem("Right", "Notes.Table.AlignCellRight", shortcuts, registerAccelerator: false, editorFocusGated: true),
                    },
                },
                CreateSeparator(),
                CreateMenuItem("Table Theme...", "Notes.Table.Theme", shortcuts, registerAccelerator: false, editorFocusGated: true),
            },
        };

        // Outline submenu
        var outlineMenu = new MenuItem
        {
            Label = L("Submenu.Outline", "Outline"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("list-tree"),
            Submenu = new[]
            {
                CreateMenuItem("Toggle Collapse", "Notes.ExpandCollapseToggle", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Expand This Level", "Notes.ExpandHere", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Collapse This Level", "Notes.CollapseHere", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Collapse Others", "Notes.CollapseAllExceptHere", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Expand All", "Notes.ExpandAll", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Collapse All", "Notes.CollapseAll", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateSeparator(),
                CreateMenuItem("Move Line Up", "Notes.MoveLineUp", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Move Line Down", "Notes.MoveLineDown", shortcuts, registerAccelerator: false, editorFocusGated: true),
            },
        };

        // Text Format menu
        var formatMenuItems = new System.Collections.Generic.List<MenuItem>
        {
            CreateMenuItem("Bold", "Notes.Formatting.Bold", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Italic", "Notes.Formatting.Italic", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Underline", "Notes.Formatting.Underline", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Strikethrough", "Notes.Formatting.Strike", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Code", "Notes.Formatting.Code", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Highlight", "Notes.Formatting.Highlight", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Superscript", "Notes.Formatting.Superscript", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Subscript", "Notes.Formatting.Subscript", shortcuts, registerAccelerator: false, type: MenuType.checkbox, editorFocusGated: true),
            CreateMenuItem("Remove Formatting", "Notes.Formatting.Remove", shortcuts, registerAccelerator: false, editorFocusGated: true),
            CreateSeparator(),
            paragraphMenu,
            insertMenu,
            tableMenu,
            outlineMenu,
            CreateSeparator(),
            CreateMenuItem("Copy Formatting", "Notes.CopyFormatting", shortcuts, registerAccelerator: false, editorFocusGated: true),
            CreateMenuItem("Paste Formatting", "Notes.PasteFormatting", shortcuts, registerAccelerator: false, editorFocusGated: true),
        };

        // Copy As submenu
        var copyAsMenu = new MenuItem
        {
            Label = L("Submenu.CopyAs", "Copy As"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("copy"),
            Submenu = new[]
            {
                CreateMenuItem("Plain Text", "Notes.CopyAsPlainText", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("Markdown", "Notes.CopyAsMarkdown", shortcuts, registerAccelerator: false, editorFocusGated: true),
                CreateMenuItem("HTML Source", "Notes.CopyAsHtmlSource", shortcuts, registerAccelerator: false, editorFocusGated: true),
            },
        };
        // Copy As joins the format list after the editor submenus and the formatting copy
        // commands.
        formatMenuItems.Add(copyAsMenu);

        formatMenuItems.Add(CreateSeparator());

        // Find in Note is live but not editor-gated, so it starts enabled and then follows
        // published state.
        formatMenuItems.Add(CreateMenuItem("Find in Note...", "Notes.FindReplace", shortcuts, live: true, registerAccelerator: false));

        // Edit as Text is a checkbox, which alone makes it live and checkable.
        formatMenuItems.Add(CreateMenuItem("Edit as Text", "Notes.EditAsText", shortcuts, registerAccelerator: false, type: MenuType.checkbox));

        var formatMenu = formatMenuItems.ToArray();

        return new MenuItem
        {
            Label = L("Menu.Note", "Note"),
            Type = MenuType.submenu,
            Submenu = formatMenu,
        };
    }

    /// <summary>
    /// Builds the View menu.
    /// </summary>
    private MenuItem BuildViewMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // --- View submenus: Navigation Mode, Plex Layout, Window Layout, Text Size ---

        var navigationModeMenu = new MenuItem
        {
            Label = L("Submenu.NavigationMode", "Navigation Mode"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForCommand("View.SetNavigationMode"),
            Submenu = new[]
            {
                CreateMenuItem("Plex", "View.ShowPlexNavigation", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Tree", "View.ShowTree", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Cards", "View.ShowCards", shortcuts, registerAccelerator: false, type: MenuType.radio),
            },
        };

        // Adjacent radio items in one submenu form a group in Electron, but each item's Checked
        // still comes from published state for its own command id.
        var plexLayoutMenu = new MenuItem
        {
            Label = L("Submenu.PlexLayout", "Plex Layout"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("diagram-project"),
            Submenu = new[]
            {
                CreateMenuItem("Normal", "View.PlexLayoutNormal", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Outline", "View.PlexLayoutOutline", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Mind Map", "View.PlexLayoutMindMap", shortcuts, registerAccelerator: false, type: MenuType.radio),
            },
        };

        // Float Content and Show Content Window are visibility-gated, and Float Content also takes
        // its title from published state. Headings Sidebar shares its command id with the one in
        // Note View Options, so both copies render the same state and the id registers once.
        var windowLayoutMenu = new MenuItem
        {
            Label = L("Submenu.WindowLayout", "Window Layout"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("table-columns"),
            Submenu = new[]
            {
                CreateMenuItem("Split Best Fit", "View.PlexPosAuto", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Split Horizontally", "View.PlexPosTop", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Split Vertically", "View.PlexPosLeft", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Maximize Navigation", "View.SetPlexViewMode", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Maximize Content", "View.SetContentViewMode", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Float Content", "View.ToggleContentFloating", shortcuts, registerAccelerator: false, dynamicTitle: true, visibilityGated: true),
                CreateMenuItem("Show Content Window", "View.ShowContentWindow", shortcuts, registerAccelerator: false, visibilityGated: true),
                CreateMenuItem("Headings Sidebar", "Notes.ToggleContentsSidebar", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Swap Navigation && Content", "View.ReverseLayout", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            },
        };

        // The five text sizes form a radio group whose checked item comes from published state.
        var textSizeMenu = new MenuItem
        {
            Label = L("Submenu.TextSize", "Text Size"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("text-height"),
            Submenu = new[]
            {
                CreateMenuItem("Extra Small", "View.PlexFontSize.ExtraSmall", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Small", "View.PlexFontSize.Small", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Medium", "View.PlexFontSize.Medium", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Large", "View.PlexFontSize.Large", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Extra Large", "View.PlexFontSize.ExtraLarge", shortcuts, registerAccelerator: false, type: MenuType.radio),
            },
        };

        // --- Sort Thoughts By ---

        var sortThoughtsByMenu = new MenuItem
        {
            Label = L("Submenu.SortThoughtsBy", "Sort Thoughts By"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("arrow-down-short-wide"),
            Submenu = new[]
            {
                CreateMenuItem("Name", "View.ArrangeThoughtsByName", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Type", "View.ArrangeThoughtsByType", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Modified", "View.ArrangeThoughtsByModified", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Created", "View.ArrangeThoughtsByCreated", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Activated", "View.ArrangeThoughtsByActivated", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Name (Reverse)", "View.ArrangeThoughtsByNameReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Type (Reverse)", "View.ArrangeThoughtsByTypeReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Modified (Reverse)", "View.ArrangeThoughtsByModifiedReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Created (Reverse)", "View.ArrangeThoughtsByCreatedReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Date Activated (Reverse)", "View.ArrangeThoughtsByActivatedReverse", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Custom", "View.ArrangeThoughtsByCustom", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Clear Custom Order", "View.ClearCustomOrder", shortcuts, registerAccelerator: false, live: true),
            },
        };

        // --- Panels submenu: panel toggles and the floating panel toggle ---

        var panelsMenu = new MenuItem
        {
            Label = L("Submenu.Panels", "Panels"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("toolbox"),
            Submenu = new[]
            {
                CreateMenuItem("AI Chat", "View.ShowAiChat", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("To Do List", "View.ShowToDoList", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Report", "View.ShowReport", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Timeline", "View.ShowTimeline", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Interactive Tutorials", "View.ShowInteractiveTutorials", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Float Panel", "View.ToggleToolsPanelFloating", shortcuts, registerAccelerator: false, live: true, dynamicTitle: true),
                CreateSeparator(),
                CreateMenuItem("Selection", "View.ShowSelection", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Pins", "View.ShowPins", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Types", "View.ShowTypes", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Tags", "View.ShowTags", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("BrainBox", "View.ShowBrainBox", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Quick Thoughts", "View.ShowQuickThoughts", shortcuts, registerAccelerator: false, live: true, visibilityGated: true),
            },
        };

        // --- Note View Options submenu: the thought note panel toggles ---
        // n.b. Show Pins in Plex lives on the main View menu below.

        var noteViewOptionsMenu = new MenuItem
        {
            Label = L("Submenu.NoteViewOptions", "Note View Options"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("sliders"),
            Submenu = new[]
            {
                CreateMenuItem("Keep Properties Visible When Scrolling", "ThoughtProperties.TogglePinnedThoughtPropertiesDisplay", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Always Show Edit Controls", "ThoughtProperties.AlwaysShowEditControls", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Mapped Links", "Notes.ToggleShowMappedLinks", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Backlinks", "Notes.ToggleShowBacklinks", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Unlinked Mentions", "Notes.ToggleShowUnlinkedMentions", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Headings Sidebar", "Notes.ToggleContentsSidebar", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Show Bottom Status Bar", "ThoughtProperties.ShowBottomStatusBar", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Show Word Count", "Notes.ToggleWordCount", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateMenuItem("Show Character Count", "Notes.ToggleCharacterCount", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                CreateSeparator(),
                CreateMenuItem("Toolbar on Top", "ThoughtProperties.NotesToolbarTop", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Toolbar on Top with All Commands", "ThoughtProperties.NotesToolbarTopFull", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateMenuItem("Toolbar on Bottom", "ThoughtProperties.NotesToolbarBottom", shortcuts, registerAccelerator: false, type: MenuType.radio),
                CreateSeparator(),
                CreateMenuItem("Notes Settings...", "Notes.ShowNotesSettings", shortcuts, registerAccelerator: false, live: true),
            },
        };

        // Assemble the menu.
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            navigationModeMenu,
            plexLayoutMenu,
            windowLayoutMenu,
            noteViewOptionsMenu,
            textSizeMenu,
            CreateSeparator(),
            CreateMenuItem("Expand All", "View.PlexExpandAll", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Collapse All", "View.PlexCollapseAll", shortcuts, registerAccelerator: false, live: true),
            sortThoughtsByMenu,
            CreateSeparator(),
            panelsMenu,
            CreateSeparator(),
            CreateMenuItem("Show Forgotten Thoughts", "View.ShowForgottenThoughts", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Hide Private Thoughts", "View.HidePrivateThoughts", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Show Pins in Plex", "View.ShowPinsInPlex", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateSeparator(),
            CreateMenuItem("Brain Theme...", "View.BrainTheme", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Wander", "View.Wander", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Presentation Mode", "View.PresentationMode", shortcuts, registerAccelerator: false, live: true),
        };

        // Only the assembled list becomes the View menu; each submenu above was built, and its ids
        // registered, before assembly.
        return new MenuItem
        {
            Label = L("Menu.View", "View"),
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Go menu.
    /// </summary>
    private MenuItem BuildGoMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Pinned Thoughts submenu, read from the pins the windows publish.
        var pinnedThoughtsMenu = CreateDynamicSubmenu(
            label: L("Submenu.PinnedThoughts", "Pinned Thoughts"),
            listId: "PinnedThoughts",
            iconName: "thumbtack");

        // Pinned Thoughts is a dynamic list without a create item, so an empty list shows the
        // disabled "(none)" placeholder.
        var goMenuItems = new System.Collections.Generic.List<MenuItem>
        {
            // History
            CreateMenuItem("Back", "Brain.NavigateBackward", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Forward", "Brain.NavigateForward", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Home Thought", "Brain.ActivateHomeThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Search...", "View.ShowSearch", shortcuts, registerAccelerator: false, live: true),
            pinnedThoughtsMenu,
            CreateSeparator(),
            
            // Brain
            CreateMenuItem("Focus Plex", "Brain.FocusPlex", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Focus Notes", "Brain.FocusNotes", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Brains List", "Account.BrainsList", shortcuts, registerAccelerator: false, live: true),
        };

        // Back, Forward and the focus commands are live, so their enabled state follows published
        // state.
        return new MenuItem
        {
            Label = L("Menu.Go", "Go"),
            Type = MenuType.submenu,
            Submenu = goMenuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Link menu.
    /// </summary>
    private MenuItem BuildLinkMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // The link's Set Type list ("LinkTypes") has no create item, unlike the thought's. Add
        // Attachment is built here a second time, as its own copy of the submenu the Thought menu
        // also builds.
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            // Set Type submenu
            CreateDynamicSubmenu(
                label: L("Submenu.SetType", "Set Type"),
                listId: "LinkTypes",
                iconName: "shapes"),
            CreateSeparator(),

            // Copy/Paste
            CreateMenuItem("Copy Link Properties", "Link.CopyLinkProperties", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Paste Link Properties", "Link.PasteLinkProperties", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            BuildAddAttachmentSubmenu(shortcuts),
            CreateMenuItem("Open Notes", "Link.ShowNotes", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Link type management
            CreateMenuItem("Edit Link Types...", "Link.EditLinkTypes", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Unlink and properties
            CreateMenuItem("Unlink", "Link.Unlink", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Properties", "Link.ShowProperties", shortcuts, registerAccelerator: false, live: true),
        };

        return new MenuItem
        {
            Label = L("Menu.Link", "Link"),
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Brain menu.
    /// </summary>
    private MenuItem BuildBrainMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Brain icon submenu
        var brainIconMenu = new MenuItem
        {
            Label = L("Submenu.BrainIcon", "Brain Icon"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("image"),
            Submenu = new[]
            {
                CreateMenuItem("Set Brain Icon...", "Brain.SetBrainIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Remove Brain Icon", "Brain.RemoveBrainIcon", shortcuts, registerAccelerator: false, live: true),
            },
        };

        // Brain menu
        var brainMenuItems = new System.Collections.Generic.List<MenuItem>
        {
            CreateMenuItem("Sync", "Brain.Sync", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Sync Automatically", "Brain.AutoSync", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Sync Status...", "Account.SyncStatus", shortcuts, registerAccelerator: false, live: true, visibilityGated: true, dynamicTitle: true),
            CreateMenuItem("Light Sync Attachments", "Brain.AttachmentsLightSync", shortcuts, registerAccelerator: false, type: MenuType.checkbox, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Brain Access and Sharing...", "Brain.BrainAccessAndSharing", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Brain Settings...", "Brain.BrainSettings", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Find in Brain...", "Brain.BrainFind", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Replace in Brain...", "Brain.BrainFindAndReplace", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Rebuild Search Index", "Brain.RebuildBrainIndex", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Verify Data Integrity", "Brain.PerformDataIntegrityScan", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Statistics...", "Brain.BrainStatistics", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Activity Report...", "Brain.ActivityReport", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Show Brain History...", "Brain.ShowHistory", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("All Types Visible When Parent", "Thought.AllTypesVisibleWhenParent", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("All Types Hidden When Parent", "Thought.AllTypesNotVisibleWhenParent", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            brainIconMenu,
            CreateMenuItem("Rename Brain...", "Brain.RenameBrain", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy Brain ID", "Brain.CopyId", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Delete Local Brain", "Brain.DeleteLocalBrain", shortcuts, registerAccelerator: false, live: true, visibilityGated: true),
            CreateMenuItem("Delete Brain...", "Brain.DeleteRemoteBrain", shortcuts, registerAccelerator: false, live: true, visibilityGated: true),
        };

        // Sync Automatically and Light Sync Attachments are checkboxes. Sync Status is live,
        // visibility-gated and dynamic-titled, so published state sets its enabled flag,
        // visibility and label.
        return new MenuItem
        {
            Label = L("Menu.Brain", "Brain"),
            Type = MenuType.submenu,
            Submenu = brainMenuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Thought menu.
    /// </summary>
    private MenuItem BuildThoughtMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Icon submenu
        var iconMenu = new MenuItem
        {
            Label = L("Submenu.Icon", "Icon"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("image"),
            Submenu = new[]
            {
                CreateMenuItem("View Icon", "Thought.ViewThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Select Stock Icon...", "Thought.SelectStockIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Upload Icon...", "Thought.UploadThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Paste Icon", "Thought.PasteThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Copy Icon", "Thought.CopyThoughtIcon", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Delete Icon", "Thought.DeleteThoughtIcon", shortcuts, registerAccelerator: false, live: true),
            },
        };

        // Share submenu
        var shareMenu = new MenuItem
        {
            Label = L("Submenu.Share", "Share"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("share-nodes"),
            Submenu = new[]
            {
                CreateMenuItem("Share Thought Page", "Thought.ShareThought", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Remove Shared Page", "Thought.UnshareThought", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Manage Shared Pages...", "Thought.ManageSharedPages", shortcuts, registerAccelerator: false, live: true),
            },
        };

        // Thought menu items
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            // Basic actions
            CreateMenuItem("Create Child", "Thought.CreateOrLinkChild", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Create Parent", "Thought.CreateOrLinkParent", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Create Jump Thought", "Thought.CreateOrLinkJump", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Create Orphan Thought", "Thought.CreateOrActivateOrphan", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Copy/Paste
            CreateMenuItem("Copy Thought", "Thought.CopyThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy Local Thought URL", "Thought.CopyLocalThoughtUrl", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy Web Thought URL", "Thought.CopyWebThoughtUrl", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Paste Thought Colors", "Thought.PasteThoughtColors", shortcuts, registerAccelerator: false),
            CreateMenuItem("Duplicate Thought", "Thought.DuplicateThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Metadata submenus
            CreateDynamicSubmenu(
                label: L("Submenu.SetType", "Set Type"),
                listId: "ThoughtTypes",
                iconName: "shapes",
                createItemLabel: L("Item.NewType", "New Type...")),
            CreateDynamicSubmenu(
                label: L("Submenu.SetTags", "Set Tags"),
                listId: "Tags",
                iconName: "tags",
                createItemLabel: L("Item.NewTag", "New Tag...")),
            CreateMenuItem("Change Thought Kind", "Thought.ChangeThoughtKind", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Icon, Attach
            iconMenu,
            BuildAddAttachmentSubmenu(shortcuts),
            CreateMenuItem("Delete Attachment...", "Attachment.DeleteAttachment", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Notes
            CreateMenuItem("Open Notes", "Thought.ShowNotes", shortcuts, registerAccelerator: false, live: true),

            // Web search
            CreateMenuItem("Web Search", "Thought.WebSearch", shortcuts, registerAccelerator: false, live: true),

            // Events
            CreateMenuItem("Add Event to Thought...", "CalendarEvent.CreateEventForThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Selection
            CreateMenuItem("Toggle Selection", "Thought.ToggleSelection", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Select Related...", "Select.SelectRelated", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Properties
            CreateMenuItem("Pin Thought", "Thought.TogglePin", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateMenuItem("Set as Home Thought", "Thought.SetHomeThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Make Private", "Thought.TogglePrivateThought", shortcuts, registerAccelerator: false, type: MenuType.checkbox, visibilityGated: true),
            CreateSeparator(),

            // Share and open in new places
            shareMenu,
            CreateMenuItem("Open in New Tab", "Thought.OpenThoughtInNewTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Open in New Window", "Thought.OpenThoughtInNewWindow", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Open in New Content Window", "Thought.OpenInContentWindow", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Destructive actions
            CreateMenuItem("Remember Thought", "Thought.RememberThought", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Forget Thought", "Thought.ForgetThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Delete Thought", "Thought.DeleteThought", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // History and properties
            CreateMenuItem("Show History", "Thought.ShowHistory", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Properties", "Thought.Properties", shortcuts, registerAccelerator: false, live: true),
        };

        // The fallback label reuses FocusKindThought, whose text is also the menu's English title.
        return new MenuItem
        {
            Label = L("Menu.Thought", FocusKindThought),
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Selection menu — visible only while a thought is selected (see _currentHasSelection).
    /// </summary>
    private MenuItem BuildSelectionMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Its Set Type and Set Tags read the "SelectionTypes" and "SelectionTags" lists, separate
        // from the Thought menu's "ThoughtTypes" and "Tags"; both carry a create item.
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            // Clear and Copy
            CreateMenuItem("Clear Selection", "Select.Clear", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            
            CreateMenuItem("Copy Thoughts", "Select.Copy", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy as Text Outline", "Select.CopyAsTextOutline", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Copy as Text Outline with Notes", "Select.CopyAsTextOutlineWithNote", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Metadata operations
            CreateDynamicSubmenu(
                label: L("Submenu.SetType", "Set Type"),
                listId: "SelectionTypes",
                iconName: "shapes",
                createItemLabel: L("Item.NewType", "New Type...")),
            CreateDynamicSubmenu(
                label: L("Submenu.SetTags", "Set Tags"),
                listId: "SelectionTags",
                iconName: "tags",
                createItemLabel: L("Item.NewTag", "New Tag...")),
            CreateSeparator(),

            // Link operations
            CreateMenuItem("Link Selection as Children", "Select.LinkAsChildren", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Link Selection as Parents", "Select.LinkAsParents", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Link Selection as Jumps", "Select.LinkAsJumps", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Unlink Selection", "Select.Unlink", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Privacy operations
            CreateMenuItem("Make Private", "Select.MakePrivate", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Make Public", "Select.MakePublic", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Create operations
            CreateMenuItem("Create Document...", "Select.CreateDocument", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Remember/Forget thoughts
            CreateMenuItem("Forget Thoughts", "Select.ForgetThoughts", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Remember Thoughts", "Select.RememberThoughts", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),

            // Delete operation
            CreateMenuItem("Delete Thoughts", "Select.DeleteThoughts", shortcuts, registerAccelerator: false, live: true),

            CreateSeparator(),

            // Merge
            CreateMenuItem("Merge Thoughts", "Select.MergeThoughts", shortcuts, registerAccelerator: false, live: true),
        };

        // Added to the bar only when BuildApplicationMenu sees a main-window selection and no
        // focused standalone window.
        return new MenuItem
        {
            Label = L("Menu.Selection", "Selection"),
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Add Attachment submenu.
    /// </summary>
    private MenuItem BuildAddAttachmentSubmenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Called from both the Thought and Link menus, so each build creates two copies whose
        // command ids register once. Paste on Thought/Link is the only item here that is not live.
        return new MenuItem
        {
            Label = L("Submenu.AddAttachment", "Add Attachment"),
            Type = MenuType.submenu,
            Icon = MenuIconCatalog.GetIconPathForIconName("paperclip"),
            Submenu = new[]
            {
                CreateMenuItem("Link to File", "Attachment.LinkToFileAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Link to Folder", "Attachment.LinkToFolderAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Add URL", "Attachment.AddUrlAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Upload File", "Attachment.AddFileAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Paste on Thought/Link", "View.PasteOnItem", shortcuts, registerAccelerator: false),
                CreateSeparator(),
                CreateMenuItem("Create from Template...", "Attachment.AddFromTemplateAttachment", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Open Thought/Link Folder", "Attachment.OpenAttachmentSourceFolder", shortcuts, registerAccelerator: false, live: true),
                CreateSeparator(),
                CreateMenuItem("Copy Folder Path", "Attachment.CopyAttachmentSourceFolderPath", shortcuts, registerAccelerator: false, live: true),
                CreateMenuItem("Template Information", "Attachment.TemplateInfo", shortcuts, registerAccelerator: false, live: true),
            },
        };
    }

    /// <summary>
    /// Builds the Window menu (matching VulcanShared.Pages.Windows).
    /// </summary>
    private MenuItem BuildWindowMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Minimize and Zoom are Electron roles, and Minimize also shows Command+M. Always on Top
        // and the tab-label checkboxes are checkable and therefore live.
        var windowMenuItems = new System.Collections.Generic.List<MenuItem>
        {
            new MenuItem { Label = L("Role.Minimize", "Minimize"), Role = MenuRole.minimize, Accelerator = "Command+M" },
            new MenuItem { Label = L("Role.Zoom", "Zoom"), Role = MenuRole.zoom },
            CreateMenuItem("Always on Top", "View.AlwaysOnTop", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateSeparator(),
            CreateMenuItem("Previous Tab", "MainMenu.File.PreviousTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Next Tab", "MainMenu.File.NextTab", shortcuts, registerAccelerator: false, live: true),
            CreateMenuItem("Move Tab to New Window", "MainMenu.File.MoveTabToNewWindow", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Duplicate Tab", "MainMenu.File.DuplicateTab", shortcuts, registerAccelerator: false, live: true),
            CreateSeparator(),
            CreateMenuItem("Reset Window Positions...", "MainMenu.File.ResetWindowPositions", shortcuts, registerAccelerator: false),
            CreateSeparator(),
            CreateMenuItem("Close Other Tabs", "MainMenu.File.CloseOtherTabs", shortcuts, registerAccelerator: false, live: true),
            new MenuItem
            {
                Label = L("Submenu.TabLabel", "Tab Label"),
                Type = MenuType.submenu,
                Icon = MenuIconCatalog.GetIconPathForIconName("tag"),
                Submenu = new[]
                {
                    CreateMenuItem("Show Brain Name in Tabs", "MainMenu.File.SetTabLabelToBrainName", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                    CreateMenuItem("Show Thought Name in Tabs", "MainMenu.File.SetTabLabelToThoughtName", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
                },
            },
            CreateSeparator(),
            new MenuItem { Label = L("Role.BringAllToFront", "Bring All to Front"), Role = MenuRole.front },
        };

        // Entries of the published window list whose ids belong to live browser
        // windows, followed by the standalone content windows.
        var brainWindowIds = ElectronWindowManager.HasRegisteredMainWindow
            ? ElectronWindowManager.ValidBrowserWindows.Select(w => w.Id).ToHashSet()
            : new System.Collections.Generic.HashSet<int>();
        // Entries whose id is not an integer, or names no valid window, are dropped. Without a
        // registered main window the set is empty, so the whole published list is filtered out.
        // Example: published ids "3", "7", "x" with valid windows {3} keep only "3".
        var windowListItems = BuildDynamicChildren("WindowList",
            item => int.TryParse(item.Id, out var id) && brainWindowIds.Contains(id));

        // While a standalone window is focused, none of the main window's entries
        // is checked.
        if (_standaloneWindowId > 0)
        {
            // Only the built items are unchecked; the stored list is untouched, so the next build
            // starts from the published values again.
            foreach (var item in windowListItems)
            {
                item.Checked = false;
            }
        }

        // Standalone windows come after the filtered entries, whether or not any entries survived.
        windowListItems.AddRange(BuildStandaloneWindowItems());

        // The separator and the window list appear only when at least one window entry exists.
        if (windowListItems.Count > 0)
        {
            windowMenuItems.Add(CreateSeparator());
            windowMenuItems.AddRange(windowListItems);
        }

        return new MenuItem
        {
            Label = L("Menu.Window", "Window"),
            Type = MenuType.submenu,
            Submenu = windowMenuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds checkbox items for the standalone content windows, listed after the
    /// registered ones. A window that hasn't reported its title yet reads "TheBrain"
    /// until it does.
    /// </summary>
    private System.Collections.Generic.List<MenuItem> BuildStandaloneWindowItems()
    {
        // Items follow the order ListWindows returns. An item is checked only when its id equals
        // the focused standalone window recorded by the last refresh.
        var items = new System.Collections.Generic.List<MenuItem>();
        // Each click restores and focuses its window by captured id; the task is not awaited, and
        // the wrapper logs failures.
        foreach (var (windowId, title) in StandaloneContentWindows.ListWindows())
        {
            items.Add(new MenuItem
            {
                Type = MenuType.checkbox,
                Label = string.IsNullOrWhiteSpace(title) ? "TheBrain" : title.Replace("&", "&&"),
                Checked = windowId == _standaloneWindowId,
                Click = () => TheBrain.Sys.Extensions.EnableExceptionLogging(ElectronWindowManager.RestoreAndFocusWindowAsync(windowId), "ElectronMenuService.FocusStandaloneWindow"),
            });
        }

        return items;
    }

    /// <summary>
    /// Builds the Help menu.
    /// </summary>
    private MenuItem BuildHelpMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Several entries are visibility-gated, and Switch Internal/Production Mode also takes its
        // title from published state.
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            CreateMenuItem("TheBrain Help", "MainMenu.Help.HelpBrain", shortcuts),
            CreateMenuItem("Getting Started", "MainMenu.Help.GettingStarted", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Video Tutorials", "Account.VideoTutorials", shortcuts),
            CreateSeparator(),
            CreateMenuItem("Send Feedback", "Account.SendFeedback", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Write a Review", "MainMenu.Help.WriteReview", shortcuts, registerAccelerator: false),
            CreateSeparator(),
            CreateMenuItem("Open Log Directory", "MainMenu.Help.OpenLogDirectory", shortcuts),
            CreateMenuItem("Server Health", "Account.ServerHealth", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateSeparator(),
            CreateMenuItem("Switch Internal/Production Mode", "MainMenu.File.ToggleInternalMode", shortcuts, registerAccelerator: false, dynamicTitle: true, visibilityGated: true),
            CreateMenuItem("Internal Test", "MainMenu.Help.InternalTest", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Show Color Themes", "MainMenu.Help.ShowColorThemesDialog", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Show Venus Demo Page", "MainMenu.Help.ShowVenusDemoPage", shortcuts, registerAccelerator: false, visibilityGated: true),
            CreateMenuItem("Disable Hint Decorators", "MainMenu.Help.DisableHintDecorators", shortcuts, registerAccelerator: false, visibilityGated: true),
        };

        // MenuRole.help marks this as the Help menu for Electron.
        return new MenuItem
        {
            Label = L("Menu.Help", "Help"),
            Role = MenuRole.help,
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Builds the Debug menu.
    /// </summary>
    private MenuItem BuildDebugMenu(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts)
    {
        // Like the other builders, calling this registers its command ids; the Lightweight Windows
        // checkbox registers as live and checkable.
        var menuItems = new System.Collections.Generic.List<MenuItem>
        {
            CreateMenuItem("Open MainWindow DevTools", "MainMenu.Debug.OpenMainWindowDevTools", shortcuts),
            CreateMenuItem("Open Active Tab DevTools", "MainMenu.Debug.OpenActiveTabDevTools", shortcuts),
            CreateSeparator(),
            CreateMenuItem("Lightweight Windows", "MainMenu.Debug.LightweightWindows", shortcuts, registerAccelerator: false, type: MenuType.checkbox),
            CreateSeparator(),
            CreateMenuItem("Show Review Prompt", "MainMenu.Debug.ShowReviewPrompt", shortcuts, registerAccelerator: false),
        };

        // The Debug items carry no flags beyond the checkbox type.
        return new MenuItem
        {
            Label = L("Menu.Debug", "Debug"),
            Type = MenuType.submenu,
            Submenu = menuItems.ToArray(),
        };
    }

    /// <summary>
    /// Helper to create a menu item with command execution.
    /// </summary>
    private MenuItem CreateMenuItem(
        string label,
        string commandId,
        System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Venus.KeyboardInputBinding>> shortcuts,
        string? defaultAccelerator = null,
        bool registerAccelerator = true,
        MenuType type = MenuType.normal,
        bool live = false,
        bool dynamicTitle = false,
        bool visibilityGated = false,
        bool editorFocusGated = false,
        string? iconName = null)
    {
        // Localize against the command's own label key before falling back to the
        // hard-coded English.
        label = L(commandId, label);

        // Checkboxes and radios must refresh their checked state too, and any item
        // that drives a visibility or label must refresh on every rebuild.
        var isLive = live || dynamicTitle || visibilityGated || editorFocusGated
            || type == MenuType.checkbox || type == MenuType.radio;
        // Example: a checkbox such as "View.ShowAiChat" is live without live: true. A plain item
        // such as "Brain.NewBrain" with no flags is not live, so published state is not applied to
        // it.
        if (isLive)
        {
            _liveCommandIds.Add(commandId);
        }

        if (visibilityGated)
        {
            _visibilityGatedIds.Add(commandId);
        }

        // The sets record registration only; adding an id twice, as shared commands do, keeps one
        // entry.
        if (type == MenuType.checkbox || type == MenuType.radio)
        {
            _checkableIds.Add(commandId);
        }

        if (editorFocusGated)
        {
            _editorFocusGatedIds.Add(commandId);
        }

        // Resolve the accelerator from the configured shortcuts, falling back to an
        // explicit default such as "Command+Q".
        string? accelerator = null;
        // Only the first configured binding becomes the accelerator; an id with a null or empty
        // binding list falls through to the default.
        if (shortcuts.TryGetValue(commandId, out var shortcutList) && shortcutList?.Count > 0)
        {
            accelerator = ElectronAcceleratorConverter.GetFirstAccelerator(shortcutList);
        }

        // Override with default if not set
        if (accelerator == null)
        {
            // With no binding and no default the item gets no accelerator.
            accelerator = defaultAccelerator;
        }

        // The click captures the command id; routing is decided in ExecuteCommand when the item is
        // clicked.
        var item = new MenuItem
        {
            Label = label,
            Type = type,
            Click = () => ExecuteCommand(commandId),
            // Editor-gated items start disabled until published state says otherwise.
            Enabled = !editorFocusGated,
        };

        // Apply the main window's authoritative state when it's already known.
        if (isLive && _currentMenuState.TryGetValue(commandId, out var known))
        {
            // Published state applies only to live items. Enabled always applies; Visible only to
            // visibility-gated items; Checked only to checkboxes and radios; Title only to
            // dynamic-title items with a non-empty title. Example: stored {Enabled false, Title
            // "T"} for "Account.LogOut" disables it and relabels it "T".
            item.Enabled = known.Enabled;
            if (visibilityGated)
            {
                item.Visible = known.Visible;
            }

            if (type == MenuType.checkbox || type == MenuType.radio)
            {
                item.Checked = known.Checked;
            }

            if (dynamicTitle && !string.IsNullOrEmpty(known.Title))
            {
                item.Label = known.Title;
            }
        }

        // A focused standalone window's own state overrides the main window's.
        if (IsEnabledForStandaloneWindow(commandId, isLive) is { } standaloneEnabled)
        {
            // Override order: main-window state, then the standalone window's enabled value, then
            // its visibility, then the sign-in gate last, so a gate-blocked command stays disabled
            // whatever the windows report.
            item.Enabled = standaloneEnabled;
        }

        // Likewise for the visibility the standalone window reports.
        if (visibilityGated && _standaloneWindowId > 0
            && _standaloneCommandVisibility.TryGetValue(commandId, out var visible))
        {
            // A visibility-gated command that the standalone window did not report keeps the main
            // window's visibility.
            item.Visible = visible;
        }

        // Commands the sign-in gate blocks stay disabled.
        if (!_signInGate.IsCommandAllowed(commandId))
        {
            item.Enabled = false;
        }

        if (!string.IsNullOrEmpty(accelerator))
        {
            // An empty accelerator string is treated like none.
            item.Accelerator = accelerator;
        }

        // Show the accelerator without registering it with the native menu.
        if (!registerAccelerator)
        {
            // With RegisterAccelerator false, Electron still displays the accelerator text but
            // does not register the key with the system.
            item.RegisterAccelerator = false;
        }

        // Any command can carry an icon shown beside it in the native menu.
        var icon = iconName != null
            ? MenuIconCatalog.GetIconPathForIconName(iconName)
            : MenuIconCatalog.GetIconPathForCommand(commandId);
        // An explicit icon name wins over the command's catalog icon; no match leaves the item
        // without an icon.
        if (icon != null)
        {
            item.Icon = icon;
        }

        return item;
    }

    /// <summary>
    /// Helper to create a separator menu item.
    /// </summary>
    private static MenuItem CreateSeparator() => new()
    {
        Type = MenuType.separator,
    };

    /// <summary>
    /// Executes a command from the native menu.
    /// </summary>
    private void ExecuteCommand(string commandId)
    {
        try
        {
            // Checks run in a fixed order: main-window recovery for New Window/Tab and Exit, relay
            // to a focused standalone window, lightweight-window close, lightweight-window edit,
            // then a plain publish to the focused tab.
            logger.Info(TheBrain.Sys.Logging.LogMessage.Create($"Menu command executed: {commandId}"));

            // With no main window registered, New Window and New Tab both bring the main window
            // back instead of being published.
            if ((commandId == "MainMenu.File.NewWindow" || commandId == "MainMenu.File.NewTab")
                && !ElectronWindowManager.HasRegisteredMainWindow)
            {
                // No main window exists (all brain windows closed), so recreate it.
                ElectronWindowManager.ShowMainWindowAsync();
                return;
            }

            // Exit without a main window takes its own exit path instead of being published.
            if (commandId == "MainMenu.File.Exit" && !ElectronWindowManager.HasRegisteredMainWindow)
            {
                TheBrain.Sys.Extensions.EnableExceptionLogging(ElectronWindowManager.ExitWithoutMainWindowAsync(), "ElectronMenuService.ExecuteCommand");
                return;
            }

            // When a standalone content window is focused, a command it runs is
            // relayed to it and any other command is dropped. Commands in
            // StandaloneWindowAppCommands are never relayed and take the path below.
            var standaloneWindowId = ElectronWindowManager.FocusedStandaloneWindowId;
            // Example: with a standalone window focused, "Thought.DeleteThought" is relayed if the
            // window runs it and dropped otherwise. "MainMenu.Edit.Undo" is an app command, so it
            // skips this block and reaches the edit-action path below.
            if (standaloneWindowId > 0 && !StandaloneWindowAppCommands.Contains(commandId))
            {
                var standaloneWindow = StandaloneContentWindows.GetWindowByNativeId(standaloneWindowId);
                if (standaloneWindow != null && standaloneWindow.RunsMenuCommand(commandId))
                {
                    TheBrain.Sys.Extensions.EnableExceptionLogging(standaloneWindow.RunMenuCommandAsync(commandId), "ElectronMenuService.ExecuteCommand");
                }
                // Returning here even for commands the window does not run keeps them from
                // reaching the main window's tab.
                return;
            }

            // Close Tab/Window closes a focused lightweight window, or is published.
            if (commandId == "MainMenu.File.CloseTab" || commandId == "MainMenu.File.CloseWindow")
            {
                // Close Tab and Close Window share one path: a focused lightweight window closes
                // as a whole either way, and otherwise the command is published.
                TheBrain.Sys.Extensions.EnableExceptionLogging(CloseLightweightWindowOrPublishAsync(commandId), "ElectronMenuService.ExecuteCommand");
                return;
            }

            // Undo/Redo/Paste-and-Match-Style run in a focused lightweight window's
            // editor, or are published.
            if (LightweightWindowEditActions.TryGetValue(commandId, out var editAction))
            {
                // Example: Redo maps to edit action "redo"; Paste and Match Style maps to
                // "pasteAndMatchStyle".
                TheBrain.Sys.Extensions.EnableExceptionLogging(EditInLightweightWindowOrPublishAsync(commandId, editAction), "ElectronMenuService.ExecuteCommand");
                return;
            }

            // Every other command goes to the tab owning the focused window as a
            // native-menu-command message with the id as payload.
            PublishMenuCommand(commandId);
        }
        catch (System.Exception ex)
        {
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Error executing menu command '{commandId}': {ex}"));
        }
    }

    /// <summary>
    /// Runs an edit action in the focused lightweight window; falls back to the
    /// normal publish when no such window handles it.
    /// </summary>
    private async Task EditInLightweightWindowOrPublishAsync(string commandId, string editAction)
    {
        // Publishes only when no focused lightweight window handled the action. An exception from
        // the attempt goes to the logging wrapper in ExecuteCommand, and no publish happens.
        var handled = await ElectronWindowManager.TryEditInFocusedLightweightWindowAsync(editAction);
        if (!handled)
        {
            PublishMenuCommand(commandId);
        }
    }

    /// <summary>
    /// Closes the focused lightweight window as a whole. Falls back to the normal
    /// command path when the focused window isn't a lightweight one.
    /// </summary>
    private async Task CloseLightweightWindowOrPublishAsync(string commandId)
    {
        // Same fallback as the edit path: publish only if no focused lightweight window was
        // closed.
        var handled = await ElectronWindowManager.TryCloseFocusedLightweightWindowAsync();
        if (!handled)
        {
            PublishMenuCommand(commandId);
        }
    }

    /// <summary>
    /// Publishes a native menu command to the tab that owns the focused window.
    /// </summary>
    private void PublishMenuCommand(string commandId) =>
        _messageBus.Publish(ForFocusedTab("native-menu-command", commandId));

    /// <summary>
    /// Builds a message targeted at the tab currently owning the focused window,
    /// with circuit id 0.
    /// </summary>
    private static VulcanShared.Services.CircuitMessage ForFocusedTab(string messageType, string? payload) =>
        new(messageType, payload, circuitId: 0,
            source: VulcanShared.Services.CircuitMessageSource.ServerApp)
        {
            TargetTabId = ElectronWindowManager.GetFocusedWindowActiveTabId(),
        };

    /// <summary>
    /// JSON shape of undo-redo-labels-update payloads; _jsonOptions matches its property names
    /// case-insensitively.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    private sealed class UndoRedoLabelsPayload
    {
        /// <summary>
        /// Label text of the action each item would run; null or empty gives the plain "Undo" or
        /// "Redo".
        /// </summary>
        public string? UndoLabel { get; set; }
        public string? RedoLabel { get; set; }
        /// <summary>
        /// Null means the flag was not sent, which UpdateUndoRedoMenuLabels treats differently from
        /// false by deriving enablement from the label.
        /// </summary>
        public bool? UndoEnabled { get; set; }
        public bool? RedoEnabled { get; set; }
    }

    /// <summary>
    /// Shared by both deserializers in HandleCircuitMessage; case-insensitive matching lets
    /// camelCase JSON names fill the PascalCase properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
