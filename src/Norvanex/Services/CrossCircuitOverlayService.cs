using Microsoft.AspNetCore.Components.Server.Circuits;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Host-side implementation of <see cref="ICrossCircuitOverlayService"/>.
/// Subscribes when toolbar overlays are being displayed and unsubscribes when disposed.
/// </summary>
public class CrossCircuitOverlayService : CircuitHandler, ICrossCircuitOverlayService, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.CrossCircuitOverlayService");

    private readonly CircuitMessageBus _circuitMessageBus;
    private readonly ICircuitContext _circuitContext;
    private readonly TheBrain.Client.TabState _tabState;
    private bool _isSubscribed;
    private bool _isDisposed;

    /// <summary>
    /// Tracks overlays currently being shown so they can be re-announced on resubscribe
    /// (reconnect, tab activation, circuit recovery) and hidden on close. Key: overlayId,
    /// Value: isDismissible.
    /// </summary>
    private readonly Dictionary<string, bool> _activeOverlays = new();

    public event EventHandler<string>? OnToolbarOverlayClicked;

    public CrossCircuitOverlayService(
        CircuitMessageBus circuitMessageBus,
        ICircuitContext circuitContext,
        TheBrain.Client.TabState tabState)
    {
        _circuitMessageBus = circuitMessageBus;
        _circuitContext = circuitContext;
        _tabState = tabState;
    }

    private void EnsureSubscribed()
    {
        if (!_isSubscribed && !_isDisposed)
        {
            _circuitMessageBus.OnMessage += HandleCircuitMessage;
            _isSubscribed = true;
        }
    }

    public void NotifyOverlayShowing(string overlayId, bool isDismissible)
    {
        EnsureSubscribed();

        // Track so we can re-announce on resubscribe (tab activation, reconnect,
        // circuit recovery).
        lock (_activeOverlays)
        {
            _activeOverlays[overlayId] = isDismissible;
        }

        if (_tabState.IsActiveTab)
        {
            PublishOverlayShowing(overlayId, isDismissible);
        }
    }

    public void NotifyOverlayHiding(string overlayId)
    {
        // Always publish hide - even if we're not the active tab. If we published
        // a show while we WERE active and then tab-switched away, the host's
        // window-keyed show state still needs a matching hide; otherwise the
        // show ref-count never drains and the toolbar overlay stays "active"
        // forever.
        lock (_activeOverlays)
        {
            _activeOverlays.Remove(overlayId);
        }

        _circuitMessageBus.Publish(
            "overlay-hiding",
            overlayId,
            _circuitContext.WindowId,
            CircuitMessageSource.Global);
    }

    private void PublishOverlayShowing(string overlayId, bool isDismissible)
    {
        var payload = $"{overlayId}|{(isDismissible ? "1" : "0")}";
        _circuitMessageBus.Publish(
            "overlay-showing",
            payload,
            _circuitContext.WindowId,
            CircuitMessageSource.Global);
    }

    private void HandleCircuitMessage(object? sender, CircuitMessage message)
    {
        // We care about:
        // 1. Toolbar overlay clicked messages from other tabs
        // 2. Tab activation changes (to hide overlay when tab becomes inactive)

        // Only process circuit-scoped messages (same window)
        if (message.Source != CircuitMessageSource.Circuit)
            return;

        // Also filter by window ID to prevent cross-window message propagation
        // In multi-window setups, each window should only process its own messages
        if (_circuitContext.WindowId != 0 && message.WindowId != 0 && message.WindowId != _circuitContext.WindowId)
            return;

        if (message.MessageType == "toolbar-overlay-clicked")
        {
            // Raise event for toolbar overlay component to handle
            if (!string.IsNullOrEmpty(message.Payload))
            {
                OnToolbarOverlayClicked?.Invoke(this, message.Payload);
            }
        }
        else if (message.MessageType == "tab-activated")
        {
            // Tab activation changed
            // If we're no longer the active tab, hide our toolbar overlay
            // If we became the active tab, re-show our toolbar overlay if we have one
            if (message.TargetTabId.HasValue)
            {
                if (message.TargetTabId.Value == _tabState.TabId)
                {
                    // We became active - re-show any overlays we're tracking
                    ReannounceActiveOverlays("tab activated");
                }
                else
                {
                    // We became inactive - hide any overlays we're showing
                    PublishHidingForActiveOverlays("tab deactivated");
                }
            }
        }
    }

    /// <summary>
    /// Called when the circuit's browser connection drops. The WebView is about to
    /// be unloaded and the renderer JS connection is being torn down - any toolbar
    /// overlay this circuit was showing is now in an orphan state. Publishing
    /// overlay-hiding here lets the host remove the matching ref-count row so the
    /// next connection-up or tab-activation re-show can take effect cleanly.
    /// </summary>
    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        PublishHidingForActiveOverlays("connection down");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unloaded circuits reclaimed by Blazor's reconnect window keep their
    /// Component trees intact while Razor state (and therefore every overlay
    /// ref-count on the host) decays. Hide-on-down / restore-on-up has to be
    /// symmetric: re-announce each tracked overlay on reconnect or the toolbar
    /// stays gone for the life of the reclaimed circuit.
    /// </summary>
    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (_tabState.IsActiveTab)
        {
            ReannounceActiveOverlays("reconnect");
        }

        return Task.CompletedTask;
    }

    private void ReannounceActiveOverlays(string reason)
    {
        KeyValuePair<string, bool>[] active;
        lock (_activeOverlays)
        {
            active = _activeOverlays.ToArray();
        }

        foreach (var overlay in active)
        {
            logger.Info($"Re-announcing overlay {overlay.Key} ({reason}, windowId={_circuitContext.WindowId})");
            PublishOverlayShowing(overlay.Key, overlay.Value);
        }
    }

    /// <summary>
    /// Called when the circuit closes. Publishes a hide for every tracked overlay
    /// so the host releases their show state, then forgets them.
    /// </summary>
    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        PublishHidingForActiveOverlays("circuit closed");

        lock (_activeOverlays)
        {
            _activeOverlays.Clear();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Publishes an overlay-hiding message for every overlay currently tracked.
    /// </summary>
    private void PublishHidingForActiveOverlays(string reason)
    {
        KeyValuePair<string, bool>[] active;
        lock (_activeOverlays)
        {
            active = _activeOverlays.ToArray();
        }

        foreach (var overlay in active)
        {
            logger.Info($"Hiding toolbar overlay {overlay.Key} ({reason}, windowId={_circuitContext.WindowId})");
            _circuitMessageBus.Publish(
                "overlay-hiding",
                overlay.Key,
                _circuitContext.WindowId,
                CircuitMessageSource.Global);
        }
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        _isDisposed = true;
        if (_isSubscribed)
        {
            _circuitMessageBus.OnMessage -= HandleCircuitMessage;
            _isSubscribed = false;
        }
    }
}
