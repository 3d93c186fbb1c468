/*
 * Wires the container's navigation, native menu sync and startup work to the JavaScript side and
 * to shared app services. Swipe and back/forward calls from JavaScript come in through a
 * DotNetObjectReference created on first render, and turn into toolbar or command-manager
 * navigation. Navigation state and menu state are published on CircuitMessageBus for this
 * container's _windowId. SetPageContext, focus and undo-context changes keep one subscription per
 * brain graph, brain context, selection context, focus manager and editor event bus, and each
 * event marks the menu lists dirty or pushes fresh undo/redo labels and menu snapshots. After the
 * first render, background setup waits for _isReady. It then handles pending launch and activation
 * requests, schedules the update check and starts a timer for multi-device checks.
 */
using Deku.Services;
using Norvanex.Components;
using Norvanex.Services;
using ElectronNET.API;
using TheBrain.Cloud.Core;
using TheBrain.Cloud.Info;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using TheBrain.Sys.Logging;
using TheBrain.Client;
using TheBrain.Client.Services;
using TheBrain.Core;
using TheBrain.Core.Exceptions;
using TheBrain.Core.Model;
using TheBrain.Core.Services;
using TheBrain.Core.Requests;
using TheBrain.Drawing;
using TheBrain.Drawing.Export;
using TheBrain.Sys;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using VulcanJS = VulcanShared.Services.VulcanJS;
using VenusJS = Venus.VenusJS;
using Venus.CommandManager;
using Venus.Services;
using Venus.Pages;
using VulcanShared.Services;
using Venus;
using Venus.Audio;
using Venus.Model;
using Venus.Composite.Keyboard;
using Venus.Model.Theme;
using Venus.Pages.BaseView;
using Venus.Pages.BrainView.View;
using Venus.Pages.BrainView;
using Venus.Pages.MobileModePage;
using Venus.Pages.MobileModePage.Thought;
using VulcanShared;
using VulcanShared.Audio;
using VulcanShared.Entity;
using VulcanShared.Helper;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.CommandManager;

namespace Norvanex.Pages
{
    public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
    {
        #region Navigation handlers

        /// <summary>
        /// Reached from JavaScript through the DotNetObjectReference that OnAfterRenderAsync passes
        /// to the gesture recognizer. Nothing happens when DekuMainToolbar is null.
        /// </summary>
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void OnSwipeRight()
        {
            // Swipe right triggers Go Back (HistoryBackward)
            DekuMainToolbar?.GoBack();
        }

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public void OnSwipeLeft()
        {
            // Swipe left triggers Go Forward (HistoryForward)
            DekuMainToolbar?.GoForward();
        }

        /// <summary>
        /// Unlike the swipe handlers, this routes through the command manager and not the toolbar,
        /// so the command's own checks run first.
        /// </summary>
        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public Task OnNavigateBack() => HandleBackClickAsync();

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public Task OnNavigateForward() => HandleForwardClickAsync();

        /// <summary>
        /// Works synchronously and returns a completed task. When no command is registered under
        /// the id, the lookup yields null and the click does nothing.
        /// </summary>
        private Task HandleBackClickAsync()
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.NavigateBackward");
            command?.VerifyAndExecute();
            return Task.CompletedTask;
        }

        private Task HandleForwardClickAsync()
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, "Brain.NavigateForward");
            command?.VerifyAndExecute();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Does nothing when there is no tab manager. Otherwise it pushes a history entry for "/"
        /// and raises a location change, so tab listeners see the navigation.
        /// </summary>
        private async Task GoToRootAsync()
        {
            if (_windowTabManager != null)
            {
                await _windowTabManager.NavigateAndUpdateTabsAsync("/", pushState: true, notifyLocationChanged: true);
            }
        }

        // Publish navigation state (can go back / can go forward) for the toolbar
        private void PublishNavigationState()
        {
            // Both flags are read from PageHistory at publish time, so each message carries a full
            // snapshot and not a change.
            var canGoBack = PageHistory.CanGoBack();
            var canGoForward = PageHistory.CanGoForward();
            // With the default serializer options this gives property names as written, for
            // example {"CanGoBack":true,"CanGoForward":false}.
            var payload = System.Text.Json.JsonSerializer.Serialize(new { CanGoBack = canGoBack, CanGoForward = canGoForward });
            CircuitMessageBus.Publish("navigation-state-update", payload, _windowId, CircuitMessageSource.Deku);
        }

        // Called when PageHistory notifies navigation state changed (replaces JS polling)
        private void OnNavigationStateChanged()
        {
            // Only the active tab publishes to shared toolbar state — inactive tabs' PageHistory
            // events must not overwrite the active tab's toolbar state.
            if (TabState.IsActiveTab)
            {
                // When the tab is inactive the event is simply dropped. The active tab's state is
                // sent again when a container gains focus, because ContainerFocusedHandler
                // publishes without this check.
                PublishNavigationState();
            }
        }

        /// <summary>
        /// Only the Electron tab manager keeps tab identity in step with the URL; any other manager
        /// ignores location changes.
        /// </summary>
        private void HandleLocationChangedForTabSync(object? sender, LocationChangedEventArgs e)
        {
            if (_windowTabManager is ElectronWindowTabManager electronTabManager)
            {
                var path = new Uri(e.Location).AbsolutePath;
                // Fire-and-forget: the handler returns at once and failures surface only through
                // the exception logging wrapper.
                electronTabManager.SyncTabIdentityToLocationAsync(TabState.TabId, path).EnableExceptionLogging("NorvanexContainer.SyncTabIdentityToLocation");
            }
        }

        #endregion

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Disposal can happen while earlier awaits were pending, so later renders bail out
            // before touching JS or state.
            if (_isDisposed)
            {
                return;
            }

            if (firstRender)
            {
                // Capturing the dispatcher's context on the first render ties it to the renderer's
                // synchronization context.
                if (MainThreadDispatcher is ElectronMainThreadDispatcher electronDispatcher)
                {
                    electronDispatcher.CaptureContext();
                }

                // This reference is what JavaScript uses to call the [JSInvokable] members,
                // including the swipe handlers and UndoContextChangedAsync.
                _objRef = DotNetObjectReference.Create(this);
                await VulcanJS.GestureRecognizerJSInvokeVoidAsync("init", _objRef);
                // Checked again after every await because the container may have been disposed
                // while the JS call was in flight.
                if (_isDisposed)
                {
                    return;
                }

                // Undo context tracking feeds the native Edit menu on macOS
                if (OperatingSystem.IsMacOS())
                {
                    await VenusJS.KeyboardJSInvokeVoidAsync("initUndoContextTracking", _objRef);
                    if (_isDisposed)
                    {
                        return;
                    }
                }

                // A zero _windowId means the window was not known at construction and must be read
                // back from the page.
                if (_windowId == 0)
                {
                    await RecoverWindowIdFromJsAsync();
                }

                // Not awaited, so the render completes while the setup waits for _isReady in the
                // background.
                HandleFirstCompleteRenderSetupAsync().EnableExceptionLogging("NorvanexContainer.OnAfterRenderAsync");
            }

            // Runs on every render, not only the first, so _isReady follows _isInitialized as soon
            // as a render sees it set.
            _isReady = _isInitialized;
        }

        /// <summary>
        /// Resolves the Electron window id from three sources, in order: a value already stored on
        /// the JS window object, the windowId query parameter, and the first valid browser window.
        /// When none is found the id becomes -1.
        /// </summary>
        private async Task RegisterWindowTabManagerAsync()
        {
            try
            {
                // The "|| 0" turns a missing value into 0, so a fresh page falls through to the
                // URL lookup.
                var storedWindowId = await JSRuntime.InvokeAsync<int>("eval", "window._electronWindowId || 0");
                if (storedWindowId > 0)
                {
                    _electronWindowId = storedWindowId;
                    logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: Using stored windowId = " + _electronWindowId));
                }
                else
                {
                    var urlWindowId = await JSRuntime.InvokeAsync<string>("eval", "new URLSearchParams(window.location.search).get('windowId')");
                    logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: windowId from URL = '" + urlWindowId + "'"));

                    // A missing or non-numeric parameter fails TryParse, and so does "0" by the
                    // check that follows. For example "?windowId=3" gives 3, while "?windowId=abc"
                    // falls back to the window list.
                    if (int.TryParse(urlWindowId, out var parsedWindowId) && parsedWindowId > 0)
                    {
                        _electronWindowId = parsedWindowId;
                        logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: Using URL windowId = " + _electronWindowId));
                    }
                    else
                    {
                        var windows = ElectronWindowManager.ValidBrowserWindows.ToList();
                        logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: No URL windowId, " + windows.Count + " windows exist"));
                        var firstWindow = windows.FirstOrDefault();
                        // Using the first window is a guess when several windows exist. With no
                        // windows the id stays at -1, which blocks both storing and registration
                        // below.
                        _electronWindowId = firstWindow != null ? firstWindow.Id : -1;
                        logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: Using fallback windowId = " + _electronWindowId));
                    }

                    if (_electronWindowId > 0)
                    {
                        // Saving the resolved id on the JS window lets a later call take the first
                        // branch without parsing the URL again.
                        await JSRuntime.InvokeVoidAsync("eval", $"window._electronWindowId = {_electronWindowId}");
                        logger.Info(LogMessage.Create("RegisterWindowTabManagerAsync: Stored windowId in JS"));
                    }
                }

                logger.Info(LogMessage.Create("NorvanexContainer registering with window ID: " + _electronWindowId));

                // Registration needs both a positive id and Electron persistent state; otherwise
                // the id is only logged.
                if (_electronWindowId > 0 && PersistentApplicationState is ElectronPersistentApplicationState electronState)
                {
                    electronState.RegisterWindowTabManager(_electronWindowId, _windowTabManager);
                    if (_windowTabManager is ElectronWindowTabManager electronTabManager)
                    {
                        electronTabManager.WindowId = _electronWindowId;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so _electronWindowId may keep a partly
                // resolved value.
                logger.Error(LogMessage.Create("Failed to register window tab manager: " + ex.Message));
            }
        }

        private async Task HandleFirstCompleteRenderSetupAsync()
        {
            // WaitForReadyAsync can give up after its timeout, so the following steps also run on
            // a container that never became ready.
            await WaitForReadyAsync();
            // These three start independently; launch handling and the update check are not
            // awaited and run in parallel.
            HandleLaunchAndActivationRequestsAsync().EnableExceptionLogging("NorvanexContainer.HandleFirstRenderSetup");
            ScheduleUpdateCheckAsync().EnableExceptionLogging("NorvanexContainer.HandleFirstRenderSetup");
            StartMultiDeviceUseChecks();
        }

        #region Multi-device use checks

        private void StartMultiDeviceUseChecks()
        {
            // No timer is created when background tasks are disabled or the platform is not the
            // desktop build, so _multiDeviceCheckTimer stays unset.
            if (TheBrain.Core.BackendPlatformInfo.DisableBackgroundTasks || !BackendPlatformInfo.IsDekuDesktop)
            {
                return;
            }

            // Check twice per device info interval
            var interval = TimeSpan.FromTicks(DeviceInfoService.CheckInterval.Ticks / 2);
            // The first check fires one interval after start, not immediately. If CheckInterval is
            // ten minutes, checks run every five.
            _multiDeviceCheckTimer = new System.Threading.Timer(_ => CheckForMultiDeviceUse(), null, interval, interval);
        }

        /// <summary>
        /// The timer invokes this on a thread-pool thread, so the work is moved into a task and UI
        /// work is marshalled with InvokeAsync.
        /// </summary>
        private void CheckForMultiDeviceUse()
        {
            Task.Run(async () =>
            {
                // Only a Mismatch result leads to a prompt; every other result ends the check
                // quietly.
                if (DeviceInfoService.CheckForMultiDeviceUse() != DeviceInfoCheckResult.Mismatch)
                {
                    return;
                }

                try
                {
                    // InvokeAsync runs the dialog code on the component's dispatcher, as rendering
                    // requires.
                    await InvokeAsync(ShowMultiDeviceUseWarning);
                }
                catch
                {
                    // The pending warning is abandoned in the service before the exception is
                    // rethrown, so a failed prompt does not leave it pending. The rethrow lets the
                    // exception logging wrapper record the failure.
                    AbandonMultiDeviceWarning();
                    throw;
                }
            }).EnableExceptionLogging("NorvanexContainer.CheckForMultiDeviceUse");
        }

        private void ShowMultiDeviceUseWarning()
        {
            // Without an alert host nothing can be shown, so the warning is abandoned instead of
            // left pending.
            if (!VenusSession.HasAlertDialog)
            {
                AbandonMultiDeviceWarning();
                return;
            }

            // The flag stays set until one of the buttons calls ResolveMultiDeviceUse or the
            // warning is abandoned.
            _showingMultiDeviceWarning = true;
            VenusSession.DisplayAlert(
                Localizer["DeviceInfo.MismatchPrompt"],
                Localizer["DeviceInfo.MismatchTitle"],
                new string[] { Localizer["DeviceInfo.MismatchOnlyThisComputer"], Localizer["DeviceInfo.MismatchOtherComputersToo"] },
                new Func<Task>[]
                {
                    () =>
                    {
                        // The callbacks match the button array by position: the first button
                        // reports use on this computer only.
                        ResolveMultiDeviceUse(true);
                        return Task.CompletedTask;
                    },
                    () =>
                    {
                        // Choosing "other computers too" records the answer first and then shows a
                        // follow-up risk notice.
                        ResolveMultiDeviceUse(false);
                        ShowMultiDeviceRiskWarning();
                        return Task.CompletedTask;
                    }
                },
                true, false, null);
        }

        private void ShowMultiDeviceRiskWarning()
        {
            // The answer was already recorded by the caller, so a missing alert host only skips
            // the notice and does not abandon anything.
            if (!VenusSession.HasAlertDialog)
            {
                return;
            }

            VenusSession.DisplayAlert(
                Localizer["DeviceInfo.RiskPrompt"],
                Localizer["DeviceInfo.RiskTitle"],
                new string[] { Localizer["Button.OK"] },
                null,
                true, false, null);
        }

        /// <summary>
        /// Clears the local flag before reporting, so the container and DeviceInfoService both
        /// treat the warning as closed.
        /// </summary>
        private void ResolveMultiDeviceUse(bool willUseThisComputer)
        {
            _showingMultiDeviceWarning = false;
            DeviceInfoService.ResolveMultiDeviceUse(willUseThisComputer);
        }

        private void AbandonMultiDeviceWarning()
        {
            _showingMultiDeviceWarning = false;
            DeviceInfoService.AbandonMultiDeviceWarning();
        }

        #endregion

        // Waits until the container is ready, giving up after 10 seconds
        private async Task WaitForReadyAsync()
        {
            // Fast path: when ready, the caller continues with no timer allocated.
            if (_isReady)
            {
                return;
            }

            // The timeout task is created once, so the ten seconds count from the first wait, not
            // from each poll.
            var timeout = Task.Delay(TimeSpan.FromSeconds(10));
            while (!_isReady)
            {
                // Polls _isReady every 100 ms. When the timeout wins, the loop ends without an
                // error and the caller cannot tell a timeout from readiness except by reading
                // _isReady.
                var completed = await Task.WhenAny(Task.Delay(TimeSpan.FromMilliseconds(100)), timeout);
                if (completed == timeout)
                {
                    break;
                }
            }
        }

        private async Task ScheduleUpdateCheckAsync()
        {
            await WaitForReadyAsync();
            // The extra two-second delay applies only when readiness was reached. After a timeout
            // the update check runs at once.
            if (_isReady)
            {
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
            _updateHelper?.HandleStartupUpdateCheck();
        }

        /// <summary>
        /// Zero or negative sizes are ignored. The JS call is not awaited, so its failures are not
        /// observed here.
        /// </summary>
        private void BaseFontSizeChangedHandler(double fontSize)
        {
            // Update CSS custom property for calc() calculations
            if (fontSize > 0)
            {
                VenusJS.VenusUtilsInvokeVoidAsync("setBaseFontSize", fontSize);
            }
        }

        /// <summary>
        /// Order matters: InteractionManager is initialized with the new context before the
        /// subscriptions below read its BrainContext, InteractionContext and FocusManager.
        /// </summary>
        public void SetPageContext(IPageContext pageContext)
        {
            _pageContext = pageContext;

            InteractionManager.Initialize(_pageContext);

            SubscribeToBrainGraphDataEvicted();
            MarkMenuListsDirty();
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshotOnPageContext");

            // Activation is announced only when this container is the one DekuContainerLocator
            // considers current, so background containers stay silent.
            if (DekuContainerLocator.Current == this)
            {
                CircuitMessageBus.Publish("container-activated", null, _windowId, CircuitMessageSource.Deku);
            }
        }

        /// <summary>
        /// Subscribe to BrainGraph.DataEvicted so the native Edit menu's Undo/Redo labels refresh
        /// after data sweeps.
        /// Re-subscribes when BrainContext.BrainGraph changes (normal disconnect + reconnect flow).
        /// </summary>
        private void SubscribeToBrainGraphDataEvicted()
        {
            // Each source follows the same pattern: unsubscribe from the old object when it
            // changed, then subscribe to the new one if it is non-null. Calling again with
            // unchanged objects does nothing, and no handler is attached twice.
            var brainContext = InteractionManager?.BrainContext;
            var brainGraph = brainContext?.BrainGraph;
            var selectionContext = InteractionManager?.InteractionContext;

            if (_subscribedBrainGraph != null && _subscribedBrainGraph != brainGraph)
            {
                _subscribedBrainGraph.DataEvicted -= OnBrainGraphDataEvicted;
                _subscribedBrainGraph = null;
            }

            if (_subscribedMenuBrainContext != null && _subscribedMenuBrainContext != brainContext)
            {
                _subscribedMenuBrainContext.ActivatingThought -= OnActivatingThoughtForMenu;
                _subscribedMenuBrainContext = null;
                // The remembered active thought belonged to the old brain context, so it is
                // cleared along with the subscription.
                _menuActiveThoughtId = null;
            }

            if (_subscribedSelectionContext != null && _subscribedSelectionContext != selectionContext)
            {
                ((IBrainTabContext)_subscribedSelectionContext).SelectionChanged -= OnSelectionChangedForMenu;
                _subscribedSelectionContext.LinkSelectionChanged -= OnSelectionChangedForMenu;
                _subscribedSelectionContext = null;
            }

            if (brainGraph != null && _subscribedBrainGraph != brainGraph)
            {
                brainGraph.DataEvicted += OnBrainGraphDataEvicted;
                _subscribedBrainGraph = brainGraph;
                // This block runs only on a brain graph switch, so the initial labels and snapshot
                // are sent once per graph.
                MarkMenuListsDirty();  // Brain graph changed (e.g. reconnect); rebuild the navigation memory panels
                InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("NorvanexContainer.SendUndoRedoStackLabels");  // Send initial undo/redo labels after data loads
                InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshot");  // Send initial menu state now that brain graph is ready
            }

            if (brainContext != null && _subscribedMenuBrainContext != brainContext)
            {
                brainContext.ActivatingThought += OnActivatingThoughtForMenu;
                _subscribedMenuBrainContext = brainContext;
            }

            if (selectionContext != null && _subscribedSelectionContext != selectionContext)
            {
                ((IBrainTabContext)selectionContext).SelectionChanged += OnSelectionChangedForMenu;
                selectionContext.LinkSelectionChanged += OnSelectionChangedForMenu;
                _subscribedSelectionContext = selectionContext;
            }

            var focusManager = InteractionManager?.FocusManager;
            if (_subscribedFocusManager != null && _subscribedFocusManager != focusManager)
            {
                _subscribedFocusManager.OnSearchUIShowingChanged -= OnSearchUIShowingChangedForMenu;
                _subscribedFocusManager = null;
            }
            if (focusManager != null && _subscribedFocusManager != focusManager)
            {
                focusManager.OnSearchUIShowingChanged += OnSearchUIShowingChangedForMenu;
                _subscribedFocusManager = focusManager;
            }

            // Runs on every call, because the editor event bus can change even when the other
            // sources have not.
            SubscribeToEditorUndoRedoStateForMenu();
        }

        /// <summary>
        /// Only the undo/redo labels are refreshed when search UI visibility changes; the menu
        /// snapshot is left alone.
        /// </summary>
        private Task OnSearchUIShowingChangedForMenu(bool isShowing)
        {
            return InvokeAsync(SendUndoRedoStackLabelsAsync);
        }

        #region Undo context active flag

        [JSInvokable]
        [Obfuscation(Exclude = true)]
        public Task UndoContextChangedAsync(string context)
        {
            _undoContext = context;

            // Re-subscribe so Undo/Redo enabled-state changes route here while the notes editor is the undo context
            SubscribeToEditorUndoRedoStateForMenu();

            // Push a fresh snapshot so native menu item state flips immediately when the active surface changes,
            // rather than waiting for the next selection / editor state change.
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshotOnUndoContext");

            // The snapshot is fire-and-forget, while the label refresh is the task returned to the
            // JS caller.
            return InvokeAsync(SendUndoRedoStackLabelsAsync);
        }

        #endregion

        #region Editor Undo/Redo state for native Edit menu (menu-undo-redo-state push)

        /// <summary>
        /// Called by the editor bus when any command state changes. Refreshes the undo/redo labels when
        /// undo or redo availability changed, and pushes a fresh menu state snapshot when a checked-state
        /// command changed while the notes editor is the undo context. Other changes are ignored.
        /// </summary>
        private void OnEditorCommandStateChangedForMenu(string commandId, bool isEnabled)
        {
            // Undo and redo changes always refresh labels, whatever the undo context. Other ids
            // push a snapshot only while the context is "notes" and the id is among
            // _menuCheckedStateKeys.
            if (commandId == "VenusEditor.Undo" || commandId == "VenusEditor.Redo")
            {
                // Undo/redo availability changed — refresh the labels
                InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("NorvanexContainer.UndoRedoEditorState");
            }
            else if (_undoContext == "notes" &&
                     _menuCheckedStateKeys.Contains(commandId))
            {
                // A Bold/Italic/Heading/etc. state change affects only the native menu's checkbox states
                InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.EditorCheckedStateForMenu");
            }
        }

        private void SubscribeToEditorUndoRedoStateForMenu()
        {
            // Each step of the chain may be null, for example when no notes editor is loaded. The
            // result is then null and any old subscription is dropped below.
            var activeEditorEventBus = InteractionManager?.InteractionContext?.NoteEditControl?.NotesEditor?.GetEventBus();

            // Re-subscribe only if the bus actually changed (e.g. after the notes page reloaded its editor)
            if (ReferenceEquals(_subscribedEditorEventBus, activeEditorEventBus))
                return;

            if (_subscribedEditorEventBus != null)
            {
                _subscribedEditorEventBus.CommandStateChanged -= OnEditorCommandStateChangedForMenu;
                _subscribedEditorEventBus = null;
            }

            if (activeEditorEventBus != null)
            {
                activeEditorEventBus.CommandStateChanged += OnEditorCommandStateChangedForMenu;
                _subscribedEditorEventBus = activeEditorEventBus;
            }
        }

        #endregion

        #region Navigation menu state (menu-sync-state push)

        /// <summary>
        /// Any selection change can alter the native navigation memory panels.
        /// </summary>
        private Task OnSelectionChangedForMenu(object? sender, EventArgs e)
        {
            // Unlike the activation handler, the snapshot task is returned to the event source
            // instead of being fire-and-forget.
            MarkMenuListsDirty();
            return InvokeAsync(SendMenuStateSnapshotAsync);
        }

        /// <summary>
        /// Track the active thought directly so menu sync does not mine the visual linked-thought / dimmed sets.
        /// </summary>
        private void OnActivatingThoughtForMenu(object? sender, ActivatingEventArgs e)
        {
            // Only thought activations update the id. Other entity types keep the previous id but
            // still mark the lists dirty and push a snapshot.
            if (e.EntityType == EntityType.Thought)
                _menuActiveThoughtId = e.Id;
            MarkMenuListsDirty();
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshotOnActivate");
        }

        /// <summary>
        /// Labels are sent before the snapshot, and each is awaited, so they reach the menu in that
        /// order.
        /// </summary>
        private async Task OnBrainGraphDataEvicted(object? sender, DataChangedEventArgs e)
        {
            MarkMenuListsDirty();
            await SendUndoRedoStackLabelsAsync();
            await SendMenuStateSnapshotAsync();
        }

        #endregion

        private void ContainerBlurredHandler(object? sender, EventArgs e)
        {
            // Background sync on blur is skipped while the app is still starting, while Electron
            // state is restoring and while all windows are closing.
            if (!DekuStateManager.IsAppFullyInitializedAndReady)
            {
                return;
            }

            if (PersistentApplicationState is ElectronPersistentApplicationState { IsRestoring: true })
            {
                return;
            }

            if (WindowManager is ElectronWindowManager { IsClosingAllWindows: true })
            {
                return;
            }

            PerformSyncInBackgroundAsync().EnableExceptionLogging("NorvanexContainer.ContainerBlurredHandler");
        }

        /// <summary>
        /// Hand the native menu back to this container: forget the last sent menu state, mark the
        /// navigation lists dirty, request the menu command ids and push a fresh snapshot.
        /// </summary>
        private void ClaimNativeMenu()
        {
            // _menuPassAbandoned is reset as well, so the next snapshot starts a fresh pass.
            _lastSentMenuStateJson = null;  // Force re-delivery of the menu state
            _menuPassAbandoned = false;
            MarkMenuListsDirty();
            // The command id request goes out before the snapshot is queued, on this container's
            // window channel.
            CircuitMessageBus.Publish("menu-command-ids-request", null, _windowId, CircuitMessageSource.Deku);
            InvokeAsync(SendMenuStateSnapshotAsync).EnableExceptionLogging("NorvanexContainer.SendMenuStateSnapshotOnFocus");
        }

        private void ContainerFocusedHandler(object? sender, EventArgs e)
        {
            // This container becomes current first, so code that checks
            // DekuContainerLocator.Current, such as SetPageContext, treats it as active from here
            // on.
            DekuContainerLocator.SetCurrent(this);
            AppStateManager.RaiseContainerActivated(this, _containerId);
            HandleLaunchAndActivationRequestsAsync().EnableExceptionLogging("NorvanexContainer.ContainerFocusedHandler");

            CircuitMessageBus.Publish("container-activated", null, _windowId, CircuitMessageSource.Deku);

            // Published without the active-tab check used in OnNavigationStateChanged, so the
            // focused container's history always reaches the toolbar.
            PublishNavigationState();

            ClaimNativeMenu();

            // Refresh native Edit menu Undo/Redo labels
            InvokeAsync(SendUndoRedoStackLabelsAsync).EnableExceptionLogging("NorvanexContainer.SendUndoRedoStackLabelsOnFocus");
        }

        public void HandlePendingLaunchAndActivationRequests()
        {
            // Public entry that moves the handling onto the thread pool and returns at once;
            // failures reach only the exception logging wrapper.
            Task.Run(async () => await HandleLaunchAndActivationRequestsAsync()).EnableExceptionLogging("NorvanexContainer.HandlePendingLaunchAndActivationRequests");
        }

        /// <summary>
        /// Handle pending launch and activation requests: files opened from the command line,
        /// reminder notifications, and files or folders to add to the inbox.
        /// </summary>
        private async Task HandleLaunchAndActivationRequestsAsync()
        {
            // Brain archives among the local files handed to the app open here, as brains.
            if (!_isDisposed)
                OpenBrzFiles(VulcanShared.Pages.ContentWindow.LocalFileOpenRequests.TakeAll(".brz").ToList());

            if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
            {
                // When dialogs are available the request is handled now. Otherwise the same
                // handling is queued on both the brains list page and the brain page locators.
                if (InteractionManager.GeneralBrainDialogs != null)
                {
                    HandleFileActivationRequest(InteractionManager.GeneralBrainDialogs);
                }
                else
                {
                    // Otherwise, probably on the BrainsListPage perform the action once it is initialising
                    BrainsListPageLocator.PerformActionAfterInitialization
                    (
                        brainsListPage =>
                        {
                            // Each queued callback checks the request again, so whichever page
                            // initializes second skips it if it is no longer pending.
                            if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
                            {
                                HandleFileActivationRequest(brainsListPage.GeneralBrainDialogs);
                            }
                        }
                   );

                    // Or on the BrainPage perform the action once it is initialising
                    BrainPageLocator.PerformActionAfterInitialization
                    (
                        brainPage =>
                        {
                            if (!string.IsNullOrEmpty(NativeHandlers.PendingFileActivationRequest))
                            {
                                HandleFileActivationRequest(brainPage.GeneralBrainDialogs);
                            }
                        }
                    );
                }
            }

            // Handle pending reminder activation from notification click
            if (!string.IsNullOrEmpty(NativeHandlers.PendingReminderNavigationRequest))
            {
                var reminderId = NativeHandlers.PendingReminderNavigationRequest;
                // The request is cleared before the await so that another call running at the same
                // time cannot handle the same reminder.
                NativeHandlers.PendingReminderNavigationRequest = null;
                await HandleReminderActivationAsync(reminderId);
                // Returning here leaves any pending inspectable request for a later call, such as
                // the next focus or HandlePendingLaunchAndActivationRequests.
                return;
            }

            // Handle pending inspectable activation from command line
            if (NativeHandlers.PendingInspectableActivationRequest != null && NativeHandlers.PendingInspectableActivationRequest.Length > 0)
            {
                var filePaths = NativeHandlers.PendingInspectableActivationRequest;
                // Cleared up front for the same reason as the reminder: a second call sees no
                // work.
                NativeHandlers.PendingInspectableActivationRequest = null;

                int itemsAdded = 0;
                int itemsAlreadyExisting = 0;
                int itemsFailed = 0;

                foreach (var filePath in filePaths)
                {
                    // Paths that are neither files nor folders are skipped and not counted in any
                    // of the three totals.
                    if (File.Exists(filePath) || Directory.Exists(filePath))
                    {
                        var result = await MetaBrainManager.AttachFileOrFolderToInboxAsync(ClientInfo.UserId, filePath);
                        if (result.IsSuccess())
                        {
                            itemsAdded++;
                        }
                        else if (result.Errors.Contains("Attachment already exists"))
                        {
                            itemsAlreadyExisting++;
                        }
                        else
                        {
                            itemsFailed++;
                        }
                    }
                }

                // Show notifications for each type of result
                if (itemsAdded > 0)
                {
                    var notification = new VenusNotification(NotificationType.Info, Guid.NewGuid())
                    {
                        Title = "",
                        Description = itemsAdded > 1
                            ? Localizer.Format("BrainBoxPage.ItemsAddedToBrainBox", itemsAdded)
                            : Localizer["BrainBoxPage.ItemAddedToBrainBox"]
                    };
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                }

                if (itemsAlreadyExisting > 0)
                {
                    var notification = new VenusNotification(NotificationType.Info, Guid.NewGuid())
                    {
                        Title = "",
                        Description = itemsAlreadyExisting > 1
                            ? Localizer.Format("BrainBoxPage.ItemsAlreadyExists", itemsAlreadyExisting)
                            : Localizer["BrainBoxPage.ItemAlreadyExists"]
                    };
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                }

                if (itemsFailed > 0)
                {
                    // Failures also use NotificationType.Info, like the other two notifications.
                    var notification = new VenusNotification(NotificationType.Info, Guid.NewGuid())
                    {
                        Title = "",
                        Description = itemsFailed > 1
                            ? Localizer.Format("BrainBoxPage.ItemsFailedToAddToBrainBox", itemsFailed)
                            : Localizer["BrainBoxPage.ItemFailedToAddToBrainBox"]
                    };
                    await ClientInfo.ShowNotificationAndAutoDismissAsync(notification, 3000);
                }
            }
        }

    }
}
