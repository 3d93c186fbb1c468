using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Services.CircuitSupervision;
using TheBrain.Sys.Logging;
using static TheBrain.Sys.Extensions;

namespace Norvanex.Services;

/// <summary>
/// Keeps the app's SignalR circuits healthy. Blazor Server latches its state
/// machine to PermanentlyDisconnected after a failed reconnect, and nothing on
/// the client ever recovers - most painfully after the machine resumes from
/// sleep, which looks like a hang. This service is the host-side half of the
/// response: it force-terminates circuits the grace/strike logic marks
/// irrecoverable (so the client shows its normal fatal UI and auto-reloads,
/// which builds a brand new circuit), and it nudges renderers whose library view
/// finished loading while the server was away, since that loaded page holds the
/// clean module map the stuck double-wrapped page needs.
///
/// All inputs funnel through this one class (Electron signals, circuit lifecycle
/// callbacks, and a background sweep); the decisions live in the
/// <see cref="VulcanShared.Services.CircuitSupervision.CircuitSupervisorCore"/>,
/// so everything here except building the state snapshot is OS-independent.
/// </summary>
public class CircuitSupervisorService : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.CircuitSupervisor");

    /// <summary>Sweep cadence - fine-grained enough for the 60s grace to land
    /// within ~10s of its deadline, cheap enough to be free.</summary>
    private static readonly TimeSpan SWEEP_INTERVAL = TimeSpan.FromSeconds(10);

    /// <summary>How often a state snapshot is written to the log while something
    /// is disconnected - so a quiet-but-diagnosable log survives between sweeps
    /// with unchanged state (the sweep only logs when a decision was made).</summary>
    private static readonly TimeSpan STATE_LOG_INTERVAL = TimeSpan.FromMinutes(2);

    private readonly IServiceProvider serviceProvider;
    private readonly ElectronPowerMonitorService powerMonitorService;
    private readonly BlazorCircuitControl circuitControl;
    private readonly CircuitSupervisorCore core = new();
    private readonly object gate = new();

    private Timer? sweepTimer;
    private ElectronGlobalWebViewPoolManager? poolManager;
    private DateTime lastStateLogUtc = DateTime.MinValue;

    public CircuitSupervisorService(
        IServiceProvider serviceProvider,
        ElectronPowerMonitorService powerMonitorService,
        BlazorCircuitControl circuitControl)
    {
        this.serviceProvider = serviceProvider;
        this.powerMonitorService = powerMonitorService;
        this.circuitControl = circuitControl;
    }

    public void Start()
    {
        circuitControl.Initialize();

        poolManager = serviceProvider.GetRequiredService<ElectronGlobalWebViewPoolManager>();
        poolManager.SlotShown += OnSlotShown;
        powerMonitorService.OnResuming += OnSystemResumed;
        ElectronWindowManager.LightweightWindowClosed += OnLightweightWindowClosed;

        sweepTimer = new Timer(_ => Sweep(), null, SWEEP_INTERVAL, SWEEP_INTERVAL);
        logger.Info($"Circuit supervisor started (sweep every {SWEEP_INTERVAL.TotalSeconds:n0}s, termination available: {circuitControl.IsAvailable}).");
    }

    // --- Circuit lifecycle (feed state; no immediate action) ------------------

    public void OnCircuitOpened(Circuit circuit, string uri, ElectronCircuitContext context)
    {
        // Register first: the core may ask for a termination on this same sweep
        // and the registry must already be able to find the circuit.
        circuitControl.Register(circuit);
        lock (gate)
        {
            core.OnCircuitOpened(circuit.Id, uri, ToKind(context),
                context.IsInitialized ? context.WindowId : -1, context.SlotId, DateTime.UtcNow);
            MarkIfReloadableWindow(circuit, uri, context);
        }
    }

    /// <summary>
    /// Dialog windows are the ONE lightweight kind worth reloading after a
    /// connection loss - they are pop-up UIs independent of the main window,
    /// so recreating them after a death is feature recovery, not the redundant
    /// session restore the rest of this supervisor avoids. Gated to the
    /// DialogWindowHost page so other content windows (reboot progress, error
    /// pages) are never mistaken for a dialog.
    /// </summary>
    private void MarkIfReloadableWindow(Circuit circuit, string uri, ElectronCircuitContext context)
    {
        if (context.IsLightweight && IsDialogWindowPage(uri))
        {
            core.MarkReloadableWindow(circuit.Id);
        }
    }

    // Exact component match (&component= or ?component=) rather than a bare
    // Contains("component=DialogWindowHost"), so a content URI that merely
    // embeds another route in a query param can't pass as a dialog window (and
    // remain reloadable after a connection loss for a circuit that needs none).
    private static bool IsDialogWindowPage(string uri)
    {
        var query = Uri.TryCreate(uri, UriKind.Absolute, out var parsed) ? parsed.Query : "";
        return System.Web.HttpUtility.ParseQueryString(query)["component"] == "DialogWindowHost";
    }

    public void OnContextInitialized(Circuit circuit, string uri, ElectronCircuitContext context)
    {
        lock (gate)
        {
            core.UpdateDescriptor(circuit.Id, uri, ToKind(context),
                context.IsInitialized ? context.WindowId : -1, context.SlotId);
            MarkIfReloadableWindow(circuit, uri, context);
        }
    }

    public void OnConnectionUp(Circuit circuit, string uri, ElectronCircuitContext context)
    {
        lock (gate)
        {
            core.UpdateDescriptor(circuit.Id, uri, ToKind(context),
                context.IsInitialized ? context.WindowId : -1, context.SlotId);
            core.OnConnectionUp(circuit.Id, DateTime.UtcNow);
        }
    }

    public void OnConnectionDown(Circuit circuit, string uri, ElectronCircuitContext context)
    {
        // Capture the visibility BEFORE taking the gate: the slot observer fires
        // OnSlotShown (which takes the same gate) from inside HideLibrary's
        // SetVisible call, so calling into the pool manager under the gate would
        // invert the lock order.
        bool slotOnScreen = IsSlotOnScreen(context.SlotId);

        lock (gate)
        {
            core.UpdateDescriptor(circuit.Id, uri, ToKind(context),
                context.IsInitialized ? context.WindowId : -1, context.SlotId);
            core.OnConnectionDown(circuit.Id, uri, DateTime.UtcNow, slotOnScreen);
        }
    }

    public void OnCircuitClosed(Circuit circuit)
    {
        circuitControl.Unregister(circuit.Id);
        lock (gate)
        {
            core.OnCircuitClosed(circuit.Id);
        }
    }

    // --- Non-circuit signals ---------------------------------------------------

    private void OnSystemResumed()
    {
        lock (gate)
        {
            core.OnResume(DateTime.UtcNow);
            logger.Info("System resumed; supervisor state: " + core.DescribeState(DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Called by the electron WindowManager AFTER the WebView and its circuit
    /// context are torn down (see ElectronWindowManager.CloseLightweightWindow).
    /// The delay lets the circuit's own closed callback run first: the
    /// registration is still intact (dead circuit objects live a while in the
    /// disconnect retention, where is the termination still works), and the
    /// core's closed-plus-view-gone rule then retires the registration
    /// silently - while a circuit that survives its closure still gets the
    /// gate's honest outcome.
    /// </summary>
    private void OnLightweightWindowClosed(int windowId)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(ClosedWindowCircuitDelay);
            IReadOnlyList<SupervisorAction> actions;
            lock (gate)
            {
                actions = core.OnLightweightWindowClosed(windowId);
            }
            ExecuteActions(actions);
        }).EnableExceptionLogging("CircuitSupervisorService.OnLightweightWindowClosed");
    }

    private void OnSlotShown(int slotId)
    {
        lock (gate)
        {
            core.OnViewShown(slotId, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Called by the <c>v1/Content/Fix</c> endpoint when a hosted renderer
    /// detects the poisoned library module map. Client-initiated reloads were
    /// hot loops - MJQ6: each reloaded UI got poisoned all over again, a ~20s
    /// cycle until a server restart cleared the daemon cache - so the detection
    /// now goes through the core's breaker. Returns true when this is the page
    /// load of an already-processed recovery (counted, no action) or the poison
    /// escalation has claimed the window - the caller should suppress the
    /// diagnostic error page. Returning false lets the original handling run
    /// (show the error page); the core decides whether to also hand the window
    /// to the escalation's loader-page recovery.
    /// </summary>
    public bool TryRecoverPoisonedView(ElectronCircuitContext context, string contentUri, string trigger)
    {
        var kind = ToKind(context);
        var windowId = context.IsInitialized ? context.WindowId : -1;

        PoisonRecoveryResult result;
        lock (gate)
        {
            result = core.OnModuleMapPoisoned(kind, windowId, context.SlotId, contentUri, DateTime.UtcNow);
        }

        logger.Warn($"Module map poisoned (kind={kind} windowId={windowId} slotId={context.SlotId} uri={contentUri}): {result.Reason}. Trigger: {trigger}");

        if (result.Action != null)
        {
            ExecuteActions(new[] { result.Action });
        }

        return result.SuppressErrorPage;
    }

    /// <summary>
    /// Gives the recovered window's error-page auto-reload countdown its single
    /// right to reload after a poison escalation - see
    /// <see cref="CircuitSupervisorCore.TryClaimPoisonAutoReload"/> for why that
    /// countdown is the one that must always win.
    /// </summary>
    public bool TryClaimErrorPageAutoReload(ElectronCircuitContext context)
    {
        var windowId = context.IsInitialized ? context.WindowId : -1;
        bool granted;
        lock (gate)
        {
            granted = core.TryClaimPoisonAutoReload(windowId, DateTime.UtcNow);
        }

        logger.Info(granted
            ? $"Error page auto-reload claim granted for window {windowId}"
            : $"Error page auto-reload claim denied for window {windowId} - another error page is already reloading it");
        return granted;
    }

    // --- Sweep -----------------------------------------------------------------

    private void Sweep()
    {
        try
        {
            IReadOnlyList<SupervisorAction> actions;
            string? stateSnapshot = null;

            lock (gate)
            {
                var now = DateTime.UtcNow;
                actions = core.Sweep(now);

                // Periodic snapshot while anything is down. Logged OUTSIDE the
                // gate: building it serializes descriptors and calls the pool
                // manager, both of which want their own locks.
                if (core.DisconnectedCount > 0 && now - lastStateLogUtc >= STATE_LOG_INTERVAL)
                {
                    lastStateLogUtc = now;
                    stateSnapshot = core.DescribeState(now);
                }
            }

            if (stateSnapshot != null)
            {
                logger.Info("Supervisor state: " + stateSnapshot);
            }

            ExecuteActions(actions);

            // Pull renderer-side events (blacklist marks, poll spins, dispose
            // failures) into the log even while every page is dead.
            DrainRendererEvents().EnableExceptionLogging("CircuitSupervisorService.DrainRendererEvents");
        }
        catch (Exception ex)
        {
            logger.Error($"Supervisor sweep failed: {ex}");
        }
    }

    private void ExecuteActions(IReadOnlyList<SupervisorAction> actions)
    {
        foreach (var action in actions)
        {
            logger.Info($"Supervisor action: {action}");
            ExecuteActionAsync(action).EnableExceptionLogging("CircuitSupervisorService.ExecuteAction");
        }
    }

    private async Task ExecuteActionAsync(SupervisorAction action)
    {
        switch (action.Type)
        {
            case SupervisorActionType.ReloadViewSmart:
                await RecoverPoolViewAsync(action);
                break;

            case SupervisorActionType.ReloadWindow:
                // A dialog window's WebView may already be gone (user closed it
                // while the server was down). Sending the reload to a renderer
                // that no longer has it is not a no-op on the wire - the reply
                // never comes, the core counts a dispatch failure, and the
                // circuit escalates to a guaranteed 30s termination of a circuit
                // with nothing to show anyone. Ask the window manager first.
                if (action.Kind == SupervisedCircuitKind.Lightweight)
                {
                    var windowManager = serviceProvider.GetRequiredService<ElectronWindowManager>();
                    if (windowManager.GetLightweightWindow(action.WindowId) == null)
                    {
                        HandleViewGone(action);
                        break;
                    }
                }

                await CallHookAsync(action, "supervisor-reloadWindow", new { windowId = action.WindowId });
                break;

            case SupervisorActionType.TerminateCircuit:
                circuitControl.Terminate(action.CircuitId, action.Reason);
                break;
        }
    }

    /// <summary>
    /// Reloads the circuit's slot through the same recovery path
    /// IntentionalReload uses - but ONLY if the pool manager still knows the
    /// slot. A stale view id reloads the wrong WebViewElement, or throws a .NET
    /// exception out of the await (the ce-l0 lesson: never call into a hook
    /// whose preconditions you haven't checked).
    /// </summary>
    private async Task RecoverPoolViewAsync(SupervisorAction action)
    {
        var slot = poolManager?.GetSlotById(action.SlotId);
        if (slot == null || slot.BrowserViewId < 0)
        {
            HandleViewGone(action);
            return;
        }

        logger.Info($"Recovering view for circuit {action.CircuitId}: reloading slot {action.SlotId} (view {slot.BrowserViewId}, tab {slot.CurrentTabId}, route {slot.CurrentRoute})");

        var dispatched = poolManager != null && await poolManager.RecoverSlotAsync(slot);

        if (!dispatched)
        {
            logger.Error($"Recovery dispatch FAILED for circuit {action.CircuitId} slot {action.SlotId}; will retry with backoff");
            lock (gate)
            {
                core.OnRecoveryDispatchFailed(action.CircuitId, DateTime.UtcNow);
            }
        }
    }

    /// <summary>
    /// The target left between sweep and dispatch. Hiding a view does NOT set
    /// this - hidden slots legitimately recover through the next show event or
    /// the sweep's visibility gate; hooks do nothing to a hidden element. Once
    /// the circuit has connected at least once the renderer knows exactly what
    /// to reload when the user returns (markConnectedContext), so the circuit
    /// graduates to reclaim-only instead of being hard-terminated the way a
    /// startup failure is.
    /// </summary>
    private void HandleViewGone(SupervisorAction action)
    {
        var target = action.Kind == SupervisedCircuitKind.PoolView
            ? $"Slot {action.SlotId}"
            : $"Window {action.WindowId}";

        logger.Info($"{target} no longer exists (recovery for circuit {action.CircuitId}); circuit is reclaim-only now");

        lock (gate)
        {
            core.OnViewGone(action.CircuitId, DateTime.UtcNow);
        }
    }

    private async Task CallHookAsync(SupervisorAction action, string hookName, object payload)
    {
        var result = await HostHookHelper.CallAsync<SupervisorHookResult>(
            hookName,
            logger,
            JsonSerializer.Serialize(payload));

        if (result?.Success == true)
        {
            logger.Info($"{hookName} ok for circuit {action.CircuitId}" +
                (string.IsNullOrEmpty(result.Detail) ? "" : ": " + result.Detail));
        }
        else
        {
            logger.Warn($"{hookName} FAILED for circuit {action.CircuitId}: {result?.Error ?? "timeout/no response"}");
            lock (gate)
            {
                core.OnRecoveryDispatchFailed(action.CircuitId, DateTime.UtcNow);
            }
        }
    }

    private class SupervisorHookResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Detail { get; set; }
    }

    private class SupervisorEventsResult
    {
        public bool Success { get; set; }
        public List<SupervisorEvent>? Events { get; set; }
    }

    private class SupervisorEvent
    {
        public string? Type { get; set; }
        public string? Target { get; set; }
        public string? Detail { get; set; }
    }

    private async Task DrainRendererEvents()
    {
        var result = await HostHookHelper.CallAsync<SupervisorEventsResult>("supervisor-drainEvents", logger);
        var events = result?.Events;
        if (events == null || events.Count == 0)
        {
            return;
        }

        foreach (var ev in events)
        {
            logger.Info($"Renderer event: {ev.Type} target={ev.Target} {ev.Detail}");
        }
    }

    private bool IsSlotOnScreen(int slotId)
    {
        var slot = slotId >= 0 ? poolManager?.GetSlotById(slotId) : null;
        return slot != null && slot.IsActive && !slot.IsHidden;
    }

    private static SupervisedCircuitKind ToKind(ElectronCircuitContext context)
    {
        if (!context.IsInitialized)
        {
            return SupervisedCircuitKind.Unknown;
        }

        return context.CircuitType switch
        {
            ElectronCircuitType.MainWindow => SupervisedCircuitKind.MainWindow,
            ElectronCircuitType.PoolView => SupervisedCircuitKind.PoolView,
            ElectronCircuitType.Lightweight => SupervisedCircuitKind.Lightweight,
            _ => SupervisedCircuitKind.Unknown
        };
    }

    public void Dispose()
    {
        sweepTimer?.Dispose();
        sweepTimer = null;
        powerMonitorService.OnResuming -= OnSystemResumed;
        ElectronWindowManager.LightweightWindowClosed -= OnLightweightWindowClosed;
        if (poolManager != null)
        {
            poolManager.SlotShown -= OnSlotShown;
        }
    }

    /// <summary>Let the dead circuit's own closed callback run, and give a
    /// terminated circuit's notification time to round-trip, before the core
    /// retires or re-evaluates a window registration.</summary>
    private static readonly TimeSpan ClosedWindowCircuitDelay = TimeSpan.FromSeconds(2);
}
