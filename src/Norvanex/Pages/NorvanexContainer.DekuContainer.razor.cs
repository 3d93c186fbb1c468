using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Models;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.Services;
using Deku;
using Deku.Services;
using Deku.Services.Controls.Dialogs;
using Norvanex.Services;
using System.Collections.Concurrent;
using System.Text.Json;
using Deku.Services.Platform;
using Deku.Services.WebSync;
using Norvanex.Services.WebSync;
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Venus;
using Venus.CommandLine;
using Venus.CommandManager;
using Venus.Services;
using static TheBrain.Core.Constants;
using TheBrain.Client.Controls.Dialogs;
using KezaCore;
using VulcanShared.Services.CommandExecutors;
using VulcanShared.Controls.Common;
using VulcanShared.Pages.BrainsListView;
using Deku.Services.Controls.Common;
using VulcanShared.Pages.ThoughtView;
using TheBrain.Client;
using TheBrain.Cloud.Core;
using VulcanShared.Pages.PersonalView;
using Deku.Services.Controls.Personal;
using static TheBrain.Sys.Utils;

namespace Norvanex.Pages
{
    public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        #region File Activation

        /// <summary>
        /// Handles a startup command-line .BRZ argument captured by native handlers (Windows/Linux).
        /// Consumes the argument immediately to prevent double-processing.
        /// </summary>
        private void HandleFileActivationRequest(GeneralBrainDialogs generalBrainDialogs)
        {
            if (generalBrainDialogs == null)
                return;

            // The pending request is cleared before the upload starts, so a later call cannot
            // submit the same file twice.
            var filePath = NativeHandlers.PendingFileActivationRequest;
            NativeHandlers.PendingFileActivationRequest = null;

            generalBrainDialogs.BrzFileUploadedAsync(
                new List<string> { filePath }).EnableExceptionLogging("NorvanexContainer.HandleFileActivationRequest");
        }

        /// <summary>
        /// Opens .BRZ files, either directly via GeneralBrainDialogs or once a brains list
        /// page or brain page has initialized.
        /// </summary>
        private void OpenBrzFiles(List<string> paths)
        {
            if (paths.Count == 0)
                return;

            if (InteractionManager.GeneralBrainDialogs != null)
            {
                InteractionManager.GeneralBrainDialogs.BrzFileUploadedAsync(paths).EnableExceptionLogging("NorvanexContainer.OpenBrzFiles");
            }
            else
            {
                // Pending pick: use for whichever locator fires first, then discard for the other
                var pending = paths;
                BrainsListPageLocator.PerformActionAfterInitialization(page =>
                {
                    var toOpen = pending;
                    pending = null;
                    if (toOpen != null)
                        InteractionManager.GeneralBrainDialogs?.BrzFileUploadedAsync(toOpen).EnableExceptionLogging("NorvanexContainer.OpenBrzFiles");
                });
                BrainPageLocator.PerformActionAfterInitialization(page =>
                {
                    var toOpen = pending;
                    pending = null;
                    if (toOpen != null)
                        InteractionManager.GeneralBrainDialogs?.BrzFileUploadedAsync(toOpen).EnableExceptionLogging("NorvanexContainer.OpenBrzFiles");
                });
            }
        }

        #endregion

        #region IDekuContainer Implementation
        public async Task HandleReminderActivationAsync(string reminderData)
        {
            // Parse the reminder data: "brainid=uuid;eventid=uuid;sourceid=uuid"
            var parameters = reminderData.Split(';');
            Guid brainId = Guid.Empty;
            Guid eventId = Guid.Empty;
            Guid sourceId = Guid.Empty;
            
            foreach (var param in parameters)
            {
                var keyValue = param.Split('=');
                if (keyValue.Length == 2)
                {
                    switch (keyValue[0].ToLower())
                    {
                        case "brainid":
                            Guid.TryParse(keyValue[1], out brainId);
                            break;
                        case "eventid":
                            Guid.TryParse(keyValue[1], out eventId);
                            break;
                        case "sourceid":
                            Guid.TryParse(keyValue[1], out sourceId);
                            break;
                    }
                }
            }
            
            // Navigate to the brain for the reminder's event
            if (brainId != Guid.Empty && _windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync(
                    TheBrain.Sys.Utils.GetBrainRoute(brainId, sourceId, eventId: eventId),
                    forceUseCurrentTab: false,
                    skipBrainsListRebuild: true);
            }
        }

        public async Task HandleNavigateToBrainAsync(NavigateToBrainEventArgs args)
        {
            if (_windowTabManager != null)
            {
                // The menu transition begins before either navigation path, so both in-place and
                // tab-manager opens start it.
                BeginMenuTransition();

                // Fast path: navigate in place when possible, keeping the current tab/window.
                var inPlaceHandled = await TryOpenBrainInPlaceAsync(args);
                if (inPlaceHandled)
                    return;

                // Otherwise navigate through the tab manager.
                await _windowTabManager.NavigateAndUpdateTabsAsync(
                    args.Route, args.ForceUseCurrentTab, skipBrainsListRebuild: true,
                    skipAutoIndexOnLoad: args.SkipAutoIndexOnLoad);
            }
        }

        /// <summary>
        /// Navigates to the brain in place (transform the current tab and Blazor-navigate) instead of
        /// the replace-tab route.
        /// Returns false when it's a hard-load request, the current page is neither the brains list
        /// nor a brain, or the current tab can't be transformed - the caller falls back to the replace path.
        /// </summary>
        private async Task<bool> TryOpenBrainInPlaceAsync(NavigateToBrainEventArgs args)
        {
            // AbsolutePath drops query and fragment, so "/brain/x?y=1" compares as "/brain/x".
            var currentPath = new Uri(NavigationManager.Uri).AbsolutePath;
            var onBrainsList = currentPath == "/brains";
            // A forced load, or any page other than the brains list, a brain or the brainbox, goes
            // to the replace path.
            if (args.ForceLoad ||
                (!onBrainsList && !currentPath.StartsWith("/brain/") && currentPath != "/brainbox"))
                return false;

            // A brains list whose tab has already navigated away must not act on a late
            // request; treat it as handled.
            if (onBrainsList)
            {
                if (_windowTabManager is ElectronWindowTabManager listTabManager &&
                    !listTabManager.IsBrainsListTab(TabState.TabId))
                {
                    logger.Info(LogMessage.Create(
                        $"Ignoring brain-open request from a brains list whose tab already navigated away: {args.Route}"), 1779);
                    // Returning true stops the caller from falling back to tab-manager navigation
                    // for this stale request.
                    return true;
                }
            }

            if (_windowTabManager is ElectronWindowTabManager electronTabManager &&
                electronTabManager.CanTransformCurrentTabToBrain(TabState.TabId, args.Route, args.ForceUseCurrentTab))
            {
                // The tab is transformed before Blazor navigates, so the tab state already
                // describes the target route when the brain page loads.
                await electronTabManager.TransformCurrentTabToBrainAsync(TabState.TabId, args.Route, args.SkipAutoIndexOnLoad);

                if (onBrainsList)
                    BrainOpenTiming.Start("in-place");

                NavigationManager.NavigateTo(args.Route);
                return true;
            }

            // Replace-tab timing starts only for a brain route opened from the brains list. The
            // in-place branch records its own label above.
            if (onBrainsList && args.Route != null && args.Route.StartsWith("/brain/"))
                BrainOpenTiming.Start("replace-tab");

            return false;
        }

        public void ShowSyncStatusDialog()
        {
            // Opens the sync-status sheet via the host UI surface.
            HostedDialogService.ShowAsync<SyncStatusContent>().EnableExceptionLogging("NorvanexContainer.ShowSyncStatusDialog");
        }

        public void ShowDownloadRemoteBrainDialog(
            TheBrain.Client.ExtendedBrainInfo brain, Func<Task> onDownloadAsync)
        {
            _downloadRemoteBrainDialog?.Show(brain, onDownloadAsync);
        }

        public void ShowOfflineActivationDialog()
        {
            InvokeAsync(() => _offlineActivationDialog?.Show()).EnableExceptionLogging("NorvanexContainer.ShowOfflineActivationDialog");
        }

        public void ShowEulaDialog()
        {
            // Shows the EULA acceptance dialog; quits the app if it isn't accepted.
            InvokeAsync(async () =>
            {
                var agreed = await EulaContent.ShowForAcceptanceAsync(HostedDialogService);
                if (!agreed)
                    QuitApp();
            }).EnableExceptionLogging("NorvanexContainer.ShowEulaDialog");
        }

        public void QuitApp()
        {
            Electron.App.Quit();
        }

        public void ShowUpdateDialog(Version latestVersion, string title, string updateMessage,
            string updateButtonLabel, bool isUserInitiated, bool isPaidUpdate,
            Func<Task> onUpdateButtonClickedAsync)
        {
            UpdateContent.ShowAsync(HostedDialogService, latestVersion, title, updateMessage,
                updateButtonLabel, isUserInitiated, isPaidUpdate, onUpdateButtonClickedAsync)
                .EnableExceptionLogging("NorvanexContainer.ShowUpdateDialog");
        }

        public void DisplayVenusSessionAlert(string message, string title = null, string[] buttons = null, 
            Func<Task>[] actions = null, bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false)
        {
            InvokeAsync(() =>
            {
                VenusSession.DisplayAlert(
                    message,
                    title,
                    buttons: buttons,
                    actions: actions,
                    allowHtml: allowHtml,
                    ignoreIfAlreadyShowingAlert: ignoreIfAlreadyShowingAlert);
            }).EnableExceptionLogging("NorvanexContainer.DisplayVenusSessionAlert");
        }

        public async Task EnterMaintenanceMode(string message, IProgress<double> progress)
        {
            await ShowMaintenanceModeAsync(message, progress);
            await Task.Delay(100);
        }

        public async Task ShowMaintenanceComplete(string message)
        {
            await InvokeAsync(() =>
            {
                _maintenanceProgressValue = 100;
                _maintenanceMessage = message;
                StateHasChanged();
            });
            await CompleteMaintenanceLoadingAsync(message); // the overlay shows Exit

            // The caller resumes only 1.5 s after the completion state has been pushed to the
            // overlay.
            await Task.Delay(1500);
        }

        public Task ExitMaintenanceMode() => HideMaintenanceModeAsync();

        async Task ExitApplicationAsync()
        {
            await WindowManager.CloseAllWindowsAndExitAsync();
        }

        // The window manager reports maintenance progress through the Progress<double> it hands in.
        Progress<double> MaintenanceProgress => _maintenanceProgress as Progress<double> ?? new Progress<double>();

        void OnMaintenanceProgressChanged(object sender, double progress)
        {
            // Clamped to 0–100. For example, 120 becomes 100 and -5 becomes 0.
            _maintenanceProgressValue = Math.Min(100, Math.Max(0, progress));
            // StateHasChanged is marshalled through InvokeAsync because progress reports may
            // arrive off the renderer's context.
            InvokeAsync(StateHasChanged);
        }

        async Task PerformSyncInBackgroundAsync()
        {
            if (UserManager is not DekuUserManager dekuUserManager)
                return;

            if (!dekuUserManager.AllowSync)
                return;

            // Don't queue up a bunch of sync's if they're already happening.
            if (_isWorkingOnSync)
                return;

            _isWorkingOnSync = true;

            // The finally block clears _isWorkingOnSync on every exit, including the too-soon
            // early return.
            try
            {
                // Check if it's too soon to sync
                if (_lastBackgroundSyncDateTime != DateTime.MinValue)
                {
                    var timeSinceLastSync = DateTime.UtcNow - _lastBackgroundSyncDateTime;
                    if (timeSinceLastSync.TotalMinutes < 1)
                        return;
                }

                // Wait to let everything else start up and not compete for resources
                await Task.Delay(1000);

                await BackgroundSyncExecutor.PerformSyncInBackgroundAsync();
                _lastBackgroundSyncDateTime = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Exception occurred while performing background sync:\n{ex}"), 1912);
            }
            finally
            {
                _isWorkingOnSync = false;
            }
        }

        // Deep link support: trigger sync for remote brains navigated to via URL
        async Task OnDeepLinkReceived(string uri)
        {
            logger.Debug(LogMessage.Create($"NorvanexContainer received deep link: {uri}"), 1919);

            if (uri.StartsWith("/brain/"))
            {
                // For "/brain/abc/def" this yields ["brain", "abc", "def"]: parts[1] is the brain
                // ID and the optional parts[2] is a thought ID.
                var parts = uri.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2 && Guid.TryParse(parts[1], out var brainId))
                {
                    logger.Debug(LogMessage.Create($"NorvanexContainer deep link is for brain ID: {brainId}"), 1925);

                    // Check if there's a specific thought in the URL
                    Guid thoughtId = Guid.Empty;
                    if (parts.Length >= 3 && Guid.TryParse(parts[2], out var parsedThoughtId))
                    {
                        thoughtId = parsedThoughtId;
                    }

                    // Check if this is a remote brain
                    var remoteBrain = await BrainProvider.TryGetBrainAsync(
                        ClientInfo.UserId, brainId);
                    if (remoteBrain == null)
                    {
                        // A cache miss triggers one refresh from the remote list, then a single
                        // retry of the lookup.
                        await BrainProvider.PopulateCacheWithRemoteBrainsAsync(
                            ClientInfo.UserId);
                        remoteBrain = await BrainProvider.TryGetBrainAsync(
                            ClientInfo.UserId, brainId);
                    }

                    // A Remote brain is synced instead of navigated to. The sync command works
                    // against the brain that InteractionManager was just initialized with.
                    if (remoteBrain?.BrainStatus == BrainStatus.Remote)
                    {
                        logger.Debug(LogMessage.Create($"NorvanexContainer deep link is for Remote brain - triggering sync command"), 1942);

                        // Trigger the sync command to sync this remote brain
                        InteractionManager.Initialize(
                            pageContext: _pageContext,
                            selectedBrain: remoteBrain);

                        var syncCommand = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.Sync");
                        syncCommand.VerifyAndExecute();
                        return;
                    }

                    var activeTab = _windowTabManager?.GetActiveTab();
                    // If the same brain is already active, nothing happens unless a thought ID was
                    // given. Other brains, or URIs without a parsable brain ID, fall through to
                    // the tab manager.
                    if (activeTab != null && activeTab.BrainId == brainId)
                    {
                        logger.Debug(LogMessage.Create($"NorvanexContainer deep link - same brain, navigating to thought {thoughtId}"), 1952);

                        // Just navigate - BrainPage will handle selecting the specific thought
                        if (thoughtId != Guid.Empty)
                            NavigationManager.NavigateTo(uri);
                        return;
                    }
                }
            }

            // Everything else goes through the tab manager
            if (_windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync(uri, skipBrainsListRebuild: true);
            }
        }

        void WindowTabsRestoredHandler(IPlatformWindow window)
        {
            // Only the restore event for this container's own window enables deep links.
            if (window != CurrentWindow)
                return;

            EnsureDeepLinkSubscription();
        }

        Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
        {
            CircuitMessageBus.Publish("account-state-changed", null, 0, CircuitMessageSource.ContainerPage);
            return Task.CompletedTask;
        }

        void OnPresentationModeChanged(object sender, bool isPresentationMode)
        {
            // Broadcast presentation mode change to all windows
            CircuitMessageBus.Publish("presentation-mode-changed", isPresentationMode.ToString().ToLower(), _windowId, CircuitMessageSource.ContainerPage);
        }

        void EnsureDeepLinkSubscription()
        {
            if (_isDeepLinkSubscribed) return;

            // Don't subscribe until the window's tabs have actually been restored,
            // so a deep link can't navigate before the restored tabs are in place.
            if (PersistentApplicationState is ElectronPersistentApplicationState electronState &&
                electronState.IsWindowPendingTabRestore(_windowId))
                return;
            
            // Subscribe AFTER restoration is complete to avoid premature navigation.
            _isDeepLinkSubscribed = true;
        }
        #endregion

        #region Native Menu Commands

        public async Task ExecuteNativeMenuCommand(string commandId)
        {
            // A missing hub counts as not executed.
            var executed = _commandStatusHub?.ExecuteCommand(commandId) ?? false;
            if (!executed)
            {
                logger.Info(LogMessage.Create(
                    $"NATIVE-MENU: command '{commandId}' did not run (not ready or unregistered) on tab {TabState.TabId}")
                    .WithMenuAttr("commandId", commandId).WithMenuAttr("tabPageCommand", false), 0);
            }
        }

        async Task SendUndoRedoStackLabelsAsync()
        {
            try
            {
                var undoContext = ResolveUndoContext(await GetLiveUndoContextAsync());
                string editorUndoId = "BrainNote.Edit.Undo";
                string editorRedoId = "BrainNote.Edit.Redo";

                if (undoContext == "editable")
                {
                    // Editable focused (Notes Editor or Search textbox) - prefer Source when Source is visible
                    var notesEditor = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor;
                    // Source counts as visible only when it is the active tab and not hidden. A
                    // null editor yields false.
                    bool sourceVisible = notesEditor?.ActiveTabIndex == (int)NotesEditor.TabTypes.Source
                                      && !notesEditor.IsTabHidden(NotesEditor.TabTypes.Source);
                    if (sourceVisible)
                    {
                        editorUndoId = "BrainNote.Edit.Undo_Source";
                        editorRedoId = "BrainNote.Edit.Redo_Source";
                    }
                }

                bool undoEnabled, redoEnabled;

                if (undoContext == "editable")
                {
                    // Editable pane focused: primary path is WebView2 / Chromium native undo.
                    // Editor custom stack disabled state may lag behind live DOM history,
                    // so do not gate the menu on those disabled flags.
                    undoEnabled = GetEditorUndoRedoState("BrainNote.Edit.Undo_Both")
                               || GetEditorUndoRedoState("BrainNote.Edit.Undo_Source")
                               || GetEditorUndoRedoState("BrainNote.Edit.Undo");

                    redoEnabled = GetEditorUndoRedoState("BrainNote.Edit.Redo_Both")
                               || GetEditorUndoRedoState("BrainNote.Edit.Redo_Source")
                               || GetEditorUndoRedoState("BrainNote.Edit.Redo");
                }
                else
                {
                    // Non-editable focus: semantic context controls Undo/Redo visibility,
                    // while state still reflects command availability independently.
                    undoEnabled = string.Equals(undoContext, "thoughts", StringComparison.OrdinalIgnoreCase)
                               && ((InteractionManager?.InteractionContext?.UndoManager?.UndoLevel ?? 0) > 0);

                    redoEnabled = string.Equals(undoContext, "thoughts", StringComparison.OrdinalIgnoreCase)
                               && ((InteractionManager?.InteractionContext?.UndoManager?.RedoLevel ?? 0) > 0);
                }

                PublishUndoRedoLabels(null, null, undoEnabled, redoEnabled); // the menu adds its own "Undo"/"Redo"
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to send undo/redo stack labels", ex), 0);
            }
        }
        
        /// <summary>
        /// A "search" context only counts as editable while the search UI is actually showing.
        /// </summary>
        string ResolveUndoContext(string context)
        {
            if (context == "search")
                return InteractionManager?.FocusManager?.IsSearchUIShowing ?? false ? "editable" : "none";

            return context;
        }

        /// <summary>
        /// Reads the real focused element's undo context from JS, falling back to the
        /// last pushed _undoContext if the interop call fails.
        /// </summary>
        async Task<string> GetLiveUndoContextAsync()
        {
            try
            {
                return await VenusJS.KeyboardJSInvokeAsync<string>("getUndoContext");
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create(
                    $"getUndoContext interop failed, using pushed context '{_undoContext}': {ex.Message}"), 2126);
                return _undoContext;
            }
        }

        bool GetEditorUndoRedoState(string commandId)
        {
            var states = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus()?.CommandStates;
            // A missing state map or command ID reads as disabled.
            return states != null && states.TryGetValue(commandId, out var enabled) && enabled;
        }
        
        void PublishUndoRedoLabels(string undoLabel, string redoLabel, bool undoEnabled, bool redoEnabled)
        {
            var json = JsonSerializer.Serialize(new 
            { 
                undoLabel = undoLabel, 
                redoLabel = redoLabel,
                undoEnabled = undoEnabled,
                redoEnabled = redoEnabled
            });
            
            // Broadcast to all circuits (including non-focused windows) - no sourceCircuitId
            CircuitMessageBus.Publish(new CircuitMessage("undo-redo-labels-update", json,
                source: CircuitMessageSource.ContainerPage));
        }
        
        /// <summary>
        /// Returns true if the focused window is showing the active tab (its visible content).
        /// Only the focused window's visible tab should receive menu state updates and initiate actions.
        /// </summary>
        bool IsFocusedWindowActiveTab()
        {
            var windowTabManager = _windowTabManager as ElectronWindowTabManager;
            var windowId = windowTabManager?.WindowId ?? _windowId;
            return ElectronWindowManager.IsMenuTab(TabState.TabId, TabState.IsActiveTab, windowId);
        }

        void HandleMenuCommandIds(string payload)
        {
            if (string.IsNullOrEmpty(payload) || _commandStatusHub == null)
                return;

            try
            {
                var registration = JsonSerializer.Deserialize<MenuRegistration>(payload);
                if (registration == null) return;

                // Unregister from any previous command IDs
                _commandStatusHub.UnregisterComponent(this);

                _menuCommandIds = registration.CommandIds;
                _menuDynamicListIds = registration.DynamicListIds;
                // Null or empty ID lists are stored as null rather than empty sets.
                _menuVisibilityGatedIds = registration.VisibilityGatedCommandIds?.Count > 0
                    ? new HashSet<string>(registration.VisibilityGatedCommandIds) : null;
                _menuCheckableIds = registration.CheckableCommandIds?.Count > 0
                    ? new HashSet<string>(registration.CheckableCommandIds) : null;
                _menuEditorFocusGatedIds = registration.EditorFocusGatedCommandIds?.Count > 0
                    ? new HashSet<string>(registration.EditorFocusGatedCommandIds) : null;

                // Register for state change notifications
                foreach (var cmdId in _menuCommandIds)
                    _commandStatusHub.RegisterComponent(cmdId, this);

                // Only a changed registration invalidates the dynamic lists; a full
                // state push always follows.
                if (payload != _lastMenuRegistrationPayload)
                {
                    _lastMenuRegistrationPayload = payload;
                    _menuDynamicListsCache = null; // new registration - dynamic lists may differ
                    MarkMenuListsDirty();
                }
                InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshot");
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error handling menu-command-ids: {ex.Message}"), 2202);
            }
        }

        /// <summary>
        /// Called by Venus when a registered command's status changes.
        /// Pushes a menu state snapshot via CircuitMessageBus.
        /// </summary>
        public void CommandStatusChanged()
        {
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshot");
        }

        /// <summary>
        /// Marks the dynamic menu lists (Bookmarks, Brains, Switch Window) for rebuild
        /// on the next menu state push. The cached lists stay in place until then.
        /// </summary>
        void MarkMenuListsDirty()
        {
            _menuListsDirty = true;
        }

        void ScheduleThrottledMenuListsRetry(TimeSpan delay)
        {
            // Only one retry in flight - a burst of dirty-marks early in startup must not
            // stack delayed rebuilds behind the throttle window.
            if (Interlocked.CompareExchange(ref _menuListsRetryScheduled, 1, 0) != 0)
                return;

            Task.Delay(delay).ContinueWith(_ =>
            {
                // The flag resets before the snapshot is queued, so a dirty-mark arriving during
                // that rebuild can schedule the next retry.
                Interlocked.Exchange(ref _menuListsRetryScheduled, 0);
                if (!_isDisposed)
                    InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.MenuListsThrottledRetry");
            });
        }

        /// <summary>
        /// Fires once the notifying page considers startup settled: a brain visibly
        /// rendered, or a static page (settings/brains list) hydrated. Releases a
        /// menu-state pass that was waiting out its remaining settle window.
        /// </summary>
        public void NotifyInitialPageSettled()
        {
            // TrySetResult ignores repeated signals, so the login page's fallback call and a later
            // settle can both reach here.
            _initialPageSettled.TrySetResult();

            // Resume a menu pass that was abandoned while waiting on this signal.
            if (_menuPassAbandoned)
            {
                _menuPassAbandoned = false;
                InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.ResumeMenuAfterSettle");
            }
        }

        /// <summary>
        /// Fires once a page determines it can open windows: a static page has
        /// hydrated, or a brain has visibly rendered. Restores the standalone
        /// content windows unless this is a hidden launch.
        /// </summary>
        public void NotifyPageCanOpenWindows()
        {
            if (ElectronWindowManager.IsHiddenLaunch)
                return;

            // A null InteractionManager leaves no service provider, and window restore is skipped.
            var services = ((InteractionManager)InteractionManager)?.ServiceProvider;
            if (services == null)
                return;

            InvokeAsync(() => RestoreStandaloneContentWindowsFromRegistryAsync(services))
                .EnableExceptionLogging("NorvanexContainer.RestoreStandaloneContentWindows");
        }

        static void AddOverflowRow(List<DynamicMenuItem> rows, int overflowCount)
        {
            // The overflow row has an empty Id and is disabled, so it cannot be chosen. The count
            // uses N0 grouping, for example 1234 becomes "1,234" under a culture that groups with
            // commas.
            if (overflowCount > 0)
                rows.Add(new DynamicMenuItem
                {
                    Id = string.Empty,
                    Label = Localization.GetText("NativeMenu.Item.MoreItems", new[] { overflowCount.ToString("N0") }),
                    Enabled = false
                });
        }

        /// <summary>
        /// Builds the list of open brain windows for the Window menu.
        /// Each item has an ID (window ID) and label (brain name), with the current window checked.
        /// </summary>
        List<DynamicMenuItem> BuildWindowList()
        {
            var items = new List<DynamicMenuItem>();

            try
            {
                var windowManager = WindowManager as ElectronWindowManager;
                if (windowManager == null)
                    return items;

                var localWindowId = (_windowTabManager as ElectronWindowTabManager)?.WindowId ?? _windowId;
                // Tab managers whose window is no longer a valid browser window are left out of
                // the list.
                var validWindowIds = ElectronWindowManager.ValidBrowserWindows
                    .Select(w => w.Id).ToHashSet();

                // Ordering by window ID keeps the menu order stable between rebuilds.
                foreach (var (windowId, tabManager) in windowManager.GetAllWindowTabManagers().OrderBy(kv => kv.Key))
                {
                    if (!validWindowIds.Contains(windowId))
                        continue;

                    var activeTab = tabManager.GetActiveTab();
                    var brainName = !string.IsNullOrWhiteSpace(activeTab?.BrainName)
                        ? activeTab.BrainName
                        : "TheBrain";

                    // Show tab count if more than one tab
                    var tabCount = tabManager.Tabs.Count;
                    // For example, a window showing "Work" with 3 tabs is labelled "Work  (3
                    // tabs)".
                    if (tabCount > 1)
                        brainName = $"{brainName}  ({tabCount} tabs)";

                    items.Add(new DynamicMenuItem
                    {
                        Id = windowId.ToString(),
                        Label = brainName,
                        Checked = windowId == localWindowId
                    });
                }
            }
            catch (Exception ex)
            {
                // On an exception, the items added before the failure are still returned.
                logger.Error(LogMessage.Create($"Error building window list: {ex.Message}"), 2777);
            }

            return items;
        }

        static string GetMenuIconDir()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "thebrain-menu-icons");
            // CreateDirectory does nothing if the folder already exists. The folder is shared by
            // all instances.
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Produces a depth-first pre-order walk that excludes the root, with siblings sorted by
        /// name and the root's children at depth 0. Example: root{B{C}, A} gives (A,0), (B,0),
        /// (C,1). Recursion depth equals tree depth.
        /// </summary>
        static List<(T Item, int Depth)> FlattenTree<T>(TreeNode<T> root, Func<T, string> nameSelector)
        {
            var result = new List<(T, int)>();
            void Walk(TreeNode<T> node, int depth)
            {
                foreach (var child in node.UnsortedChildren.OrderBy(c => nameSelector(c.Item)))
                {
                    result.Add((child.Item, depth));
                    Walk(child, depth + 1);
                }
            }
            Walk(root, 0);
            return result;
        }

        #endregion
    }
}
