/*
 * Builds and publishes the native menu's state for this container. It reads each configured
 * command's visibility, enabled state, checked state and title, using awaits for fully async
 * commands. It rebuilds the cached dynamic menu lists only when they are missing or dirty,
 * throttled by a minimum rebuild interval. The snapshot is serialized and sent on the circuit
 * message bus only when its JSON differs from the last one sent and this window is still the
 * active tab. Undo/redo labels are published on their own path, chosen by undo context. Creating a
 * type or tag from the dialog ends by resending the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Deku.Services;
using Norvanex.Services;
using Venus;
using Venus.CommandManager;
using VulcanShared.Commands;
using VulcanShared.Services;

namespace Norvanex.Pages;

public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
    /// <summary>
    /// Reads the state of every native-menu command plus the dynamic menu lists and
    /// publishes the snapshot when it differs from the last one sent.
    /// </summary>
    private async Task SendMenuStateSnapshotAsync()
    {
        // Nothing is read until the command ids exist. A disposed container or an abandoned pass
        // stops before any work.
        if (_menuCommandIds == null || _isDisposed || _menuPassAbandoned)
            return;

        // Only the focused window's active tab publishes, so a background tab cannot overwrite the
        // menu with its own state.
        if (!IsFocusedWindowActiveTab())
            return;

        try
        {
            var items = new List<MenuItemState>(_menuCommandIds.Count);
            var hasVisibilityGatedIds = _menuVisibilityGatedIds is { Count: > 0 };
            var hasCheckableIds = _menuCheckableIds is { Count: > 0 };
            var processed = 0;
            // The list is allocated only when some command is slow. The previous pass's slow-pull
            // summary is cleared so that a fast pass reports none.
            List<(string Id, long Ms)>? slowPulls = null;
            _lastPassSlowPulls = null;

            foreach (var id in _menuCommandIds)
            {
                // This is rechecked for each command because every await lets disposal or
                // abandonment happen mid-pass. Returning here publishes nothing from the partial
                // pass.
                if (_isDisposed || _menuPassAbandoned)
                    return;

                // Editor-focus gated commands stay disabled unless the notes editor owns the undo context.
                if (_menuEditorFocusGatedIds != null && _undoContext != "notes" && _menuEditorFocusGatedIds.Contains(id))
                {
                    // This is added without fetching the command at all, so it costs nothing while
                    // another context owns undo.
                    items.Add(new MenuItemState { Id = id, Enabled = false });
                    continue;
                }

                var visible = true;
                var enabled = true;
                var isChecked = false;
                string? title = null;
                // Visibility and checked state are queried only for ids in the gated and checkable
                // sets. Other ids report visible and unchecked without calling the command.
                var readVisibility = hasVisibilityGatedIds && _menuVisibilityGatedIds.Contains(id);
                var readChecked = hasCheckableIds && _menuCheckableIds.Contains(id);
                CommandBase? command = null;
                var startedAt = Environment.TickCount64;

                try
                {
                    // If no command is found, the defaults stand: visible, enabled, unchecked,
                    // with a null title.
                    command = VulcanCommandManager.GetCommandById(InteractionManager, id);
                    if (command is VulcanCommandBaseFullyAsync fullyAsyncCommand)
                    {
                        if (readVisibility)
                            visible = await fullyAsyncCommand.IsVisibleAsync();
                        enabled = await fullyAsyncCommand.CanExecuteAsync();
                        if (readChecked)
                            isChecked = await fullyAsyncCommand.IsCheckedAsync();
                        title = await fullyAsyncCommand.TitleAsync();
                    }
                    else if (command != null)
                    {
                        if (readVisibility)
                            visible = command.IsVisible();
                        enabled = command.CanExecute();
                        if (readChecked)
                            isChecked = command.IsChecked();
                        title = command.Title();
                    }
                }
                catch (Exception ex)
                {
                    // The item is still added below with whatever values were read before the
                    // throw, so one failing command does not drop the whole pass.
                    logger.Error(TheBrain.Sys.Logging.LogMessage.Create(
                        $"Error reading menu state for '{id}': {ex.Message}"));
                }
                finally
                {
                    (command as IDisposable)?.Dispose();
                }

                // Timing covers lookup, reads and disposal. For example, a start at 5000 and an
                // end at 5150 gives 150 ms, which exceeds 100 and is recorded.
                var elapsedMs = Environment.TickCount64 - startedAt;
                if (elapsedMs > 100)
                    (slowPulls ??= new List<(string Id, long Ms)>()).Add((id, elapsedMs));

                items.Add(new MenuItemState { Id = id, Visible = visible, Enabled = enabled, Checked = isChecked, Title = title });

                // Yield every eight commands so a long pass doesn't starve the renderer.
                if ((++processed & 7) == 0)
                    await Task.Yield();
            }

            if (slowPulls != null)
            {
                // Only the eight slowest pulls are kept, slowest first, formatted like "a=300ms,
                // b=120ms".
                _lastPassSlowPulls = string.Join(", ", slowPulls
                    .OrderByDescending(p => p.Ms)
                    .Take(8)
                    .Select(p => $"{p.Id}={p.Ms}ms"));
            }

            // The snapshot uses the cached lists whenever no rebuild happens, including when no
            // dynamic list ids are configured.
            var lists = _menuDynamicListsCache;
            _lastPassListMs = 0;
            _lastPassRebuiltLists = false;

            if (_menuDynamicListIds is { Count: > 0 })
            {
                // A dirty cache that was built too recently is kept as it is, and a retry is
                // scheduled for the remaining time. If the interval were 2 s and 0.5 s had passed,
                // the retry would come 1.5 s later.
                var rebuild = lists == null || _menuListsDirty;
                if (rebuild && lists != null)
                {
                    var sinceLastBuild = DateTime.UtcNow - _menuListsLastBuiltUtc;
                    if (sinceLastBuild < MenuListsMinRebuildInterval)
                    {
                        rebuild = false;
                        ScheduleThrottledMenuListsRetry(MenuListsMinRebuildInterval - sinceLastBuild);
                    }
                }

                if (rebuild)
                {
                    // The dirty flag is cleared before the awaited builds, so a change that marks
                    // the lists dirty during the build causes another rebuild instead of being
                    // lost.
                    _menuListsDirty = false;
                    var stopwatch = Stopwatch.StartNew();
                    // The lists are built into a fresh dictionary, and the cache is replaced only
                    // after every list id has been built.
                    lists = new Dictionary<string, List<DynamicMenuItem>>();
                    foreach (var listId in _menuDynamicListIds)
                    {
                        lists[listId] = await BuildDynamicListAsync(listId);
                    }

                    _menuDynamicListsCache = lists;
                    _menuListsLastBuiltUtc = DateTime.UtcNow;
                    _lastPassListMs = stopwatch.ElapsedMilliseconds;
                    _lastPassRebuiltLists = true;

                    // No focused thought yet while the brain is loaded: build again once focus lands.
                    if (!GetMenuFocusedThoughtId().HasValue && InteractionManager?.BrainContext != null)
                    {
                        // The lists were built without a focused thought, so they are marked dirty
                        // again and a retry is scheduled one full interval out.
                        _menuListsDirty = true;
                        ScheduleThrottledMenuListsRetry(MenuListsMinRebuildInterval);
                    }
                }
            }

            var snapshot = new MenuStateSnapshot
            {
                Items = items,
                Lists = lists,
                FocusKind = GetMenuFocusKind(),
                HasSelection = InteractionManager?.SelectedThoughts?.Count > 0
            };

            // Comparing serialized JSON suppresses identical snapshots. For example, a pass where
            // nothing changed produces the same string and returns here.
            var json = JsonSerializer.Serialize(snapshot);
            if (json == _lastSentMenuStateJson)
                return;

            // Focus is checked again because the pass awaited many times and the tab may have lost
            // focus meanwhile.
            if (!IsFocusedWindowActiveTab())
                return;

            // The last-sent JSON is recorded only when actually publishing, so a snapshot skipped
            // because of focus is not treated as sent.
            _lastSentMenuStateJson = json;
            CircuitMessageBus.Publish(new CircuitMessage(
                "menu-state-update",
                json,
                0,
                CircuitMessageSource.Deku));
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed. Because the last-sent JSON is unchanged, a later
            // pass can still publish.
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Error sending menu state snapshot: {ex.Message}"));
        }
    }

    /// <summary>
    /// Publishes the undo/redo labels for the current undo context.
    /// </summary>
    public async Task OnUndoStackChangedAsync()
    {
        if (!IsFocusedWindowActiveTab())
            return;

        try
        {
            // Three contexts short-circuit without labels. Any other value falls through to the
            // brain's own undo stack.
            switch (ResolveUndoContext(_undoContext))
            {
                case "editable":
                    // In an editable context both actions are offered, with no action names.
                    PublishUndoRedoLabels(null, null, true, true);
                    return;
                case "notes":
                    // The notes editor's own undo and redo commands decide whether each action is
                    // enabled.
                    PublishUndoRedoLabels(
                        null,
                        null,
                        GetEditorUndoRedoState("VenusEditor.Undo"),
                        GetEditorUndoRedoState("VenusEditor.Redo"));
                    return;
                case "blocked":
                    PublishUndoRedoLabels(null, null, false, false);
                    return;
            }

            // With no brain loaded, both actions are disabled.
            var brainContext = InteractionManager?.BrainContext;
            if (brainContext is null)
            {
                PublishUndoRedoLabels(null, null, false, false);
                return;
            }

            // The last item of each list supplies the label. Enabled comes from the count, and a
            // null stack or list compares as false, so undo and redo stay disabled.
            var stack = await brainContext.GetUndoRedoStackAsync();
            var undoItem = stack?.UndoItems?.LastOrDefault()?.ActionName;
            var redoItem = stack?.RedoItems?.LastOrDefault()?.ActionName;
            var hasUndoItem = stack?.UndoItems?.Count > 0;
            var hasRedoItem = stack?.RedoItems?.Count > 0;

            PublishUndoRedoLabels(undoItem, redoItem, hasUndoItem, hasRedoItem);
        }
        catch (Exception ex)
        {
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create(
                $"Error sending undo/redo stack labels: {ex.Message}"));
        }
    }

    /// <summary>
    /// Marks the maintenance overlay completed with a final message.
    /// </summary>
    private async Task CompleteMaintenanceLoadingAsync(string message)
    {
        // The completion state is set before the listener is detached and the render is queued, so
        // that render shows the final message.
        _maintenanceCompleted = true;
        _maintenanceMessage = message;

        // The listener is detached only when the progress object is a Progress<double>, which
        // stops later reports from touching the completed overlay.
        if (_maintenanceProgress is Progress<double> maintenanceProgress)
            maintenanceProgress.ProgressChanged -= OnMaintenanceProgressChanged;

        // Invoke so StateHasChanged runs on the renderer sync context.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Applies a typed name as a tag or type, with the target chosen by the list that opened the
    /// dialog.
    /// </summary>
    private async Task CreateTypeTagFromDialogAsync(string? name)
    {
        try
        {
            // A null or whitespace-only name becomes empty and returns early; the finally block
            // still hides the dialog.
            name = (name ?? string.Empty).Trim();
            var brainContext = InteractionManager?.BrainContext;
            if (name.Length == 0 || brainContext == null)
            {
                return;
            }

            // Auto-capitalize first letter of new names when the user setting is on.
            var autoCapitalize = ClientInfo.UserSettings?.AutoCapitalizeThoughtNameOnCreation ?? false;

            // Tags and ThoughtTypes act on the focused thought, while the Selection cases act on
            // every selected thought. An unknown list id changes nothing but still resends the
            // menu state.
            switch (_createTypeTagDialogListId)
            {
                case "Tags":
                {
                    var focusedId = GetMenuFocusedThoughtId();
                    if (focusedId.HasValue)
                    {
                        await brainContext.SetTagAsync(focusedId.Value, name, autoCapitalize);
                    }
                    break;
                }
                case "SelectionTypes":
                {
                    var selectedIds = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
                    if (selectedIds is { Count: > 0 })
                    {
                        await brainContext.SetSelectionTypeAsync(selectedIds, name, autoCapitalize);
                    }
                    break;
                }
                case "SelectionTags":
                {
                    var selectedIds = InteractionManager?.SelectedThoughts?.Select(t => t.Id).ToList();
                    if (selectedIds is { Count: > 0 })
                    {
                        await brainContext.SetSelectionTagAsync(selectedIds, name, autoCapitalize);
                    }
                    break;
                }
                case "ThoughtTypes":
                {
                    var focusedId = GetMenuFocusedThoughtId();
                    if (focusedId.HasValue)
                    {
                        await brainContext.SetTypeAsync(focusedId.Value, name, autoCapitalize);
                    }
                    break;
                }
            }

            // The menu state is resent after the change. An identical snapshot is suppressed
            // inside that call.
            await SendMenuStateSnapshotAsync();
        }
        catch (Exception ex)
        {
            logger.Error(TheBrain.Sys.Logging.LogMessage.Create($"Error creating type/tag from native menu: {ex.Message}"));
        }
        finally
        {
            // This runs on every path, including the early return and failures.
            _createTypeTagDialog?.Hide();
        }
    }
}
