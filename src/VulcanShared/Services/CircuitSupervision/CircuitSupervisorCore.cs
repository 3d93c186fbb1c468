namespace VulcanShared.Services.CircuitSupervision;

/// <summary>
/// The decisions of circuit supervision, free of timers and I/O: the host feeds it circuit
/// lifecycle events and the clock, and carries out the actions it returns. A circuit that stays
/// disconnected past its grace is reloaded in place (pool views only while on screen); each
/// reload that does not bring the connection back is a strike, and a circuit out of strikes, or
/// with nothing to reload, is terminated so its client shows the fatal UI and reloads itself.
/// </summary>
public class CircuitSupervisorCore
{
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan RecoveryTimeout = TimeSpan.FromSeconds(30);
    public const int MaxStrikes = 3;
    private static readonly TimeSpan PoisonSettle = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PoisonWindow = TimeSpan.FromMinutes(5);
    private const int PoisonBreakerCount = 3;
    private static readonly TimeSpan AutoReloadClaimSpan = TimeSpan.FromSeconds(30);

    private sealed class Entry
    {
        public required string Id;
        public string Uri = "";
        public SupervisedCircuitKind Kind;
        public int WindowId = -1, SlotId = -1, Strikes;
        public bool Reloadable, EverConnected, ReclaimOnly, SlotOnScreen;
        public DateTime? DownSince;
        public DateTime Deadline;
    }

    private readonly Dictionary<string, Entry> _circuits = new();
    private readonly Dictionary<string, List<DateTime>> _poisonHits = new();
    private readonly Dictionary<string, DateTime> _poisonRecoveredAt = new();
    private readonly Dictionary<int, DateTime> _autoReloadClaims = new();

    public int DisconnectedCount => _circuits.Values.Count(e => e.DownSince != null);

    public void OnCircuitOpened(string circuitId, string uri, SupervisedCircuitKind kind, int windowId, int slotId, DateTime now)
    {
        _circuits[circuitId] = new Entry { Id = circuitId };
        UpdateDescriptor(circuitId, uri, kind, windowId, slotId);
    }

    public void UpdateDescriptor(string circuitId, string uri, SupervisedCircuitKind kind, int windowId, int slotId)
    {
        if (_circuits.TryGetValue(circuitId, out var e))
        {
            (e.Uri, e.Kind, e.WindowId, e.SlotId) = (uri, kind, windowId, slotId);
        }
    }

    /// <summary>Lets a lightweight window's circuit be recovered by reloading its window.</summary>
    public void MarkReloadableWindow(string circuitId)
    {
        if (_circuits.TryGetValue(circuitId, out var e)) e.Reloadable = true;
    }

    public void OnConnectionUp(string circuitId, DateTime now)
    {
        if (!_circuits.TryGetValue(circuitId, out var e)) return;
        e.DownSince = null;
        e.Strikes = 0;
        e.ReclaimOnly = false;
        e.EverConnected |= e.Kind != SupervisedCircuitKind.Unknown;
    }

    public void OnConnectionDown(string circuitId, string uri, DateTime now, bool slotOnScreen)
    {
        if (!_circuits.TryGetValue(circuitId, out var e)) return;
        e.Uri = uri;
        e.SlotOnScreen = slotOnScreen;
        if (e.DownSince == null)
        {
            e.DownSince = now;
            e.Deadline = now + Grace;
        }
    }

    public void OnCircuitClosed(string circuitId) => _circuits.Remove(circuitId);

    /// <summary>After sleep every disconnected circuit gets a fresh grace and clean strikes.</summary>
    public void OnResume(DateTime now)
    {
        foreach (var e in _circuits.Values.Where(e => e.DownSince != null))
        {
            e.Deadline = e.Deadline > now + Grace ? e.Deadline : now + Grace;
            e.Strikes = 0;
        }
    }

    /// <summary>A hidden pool slot came on screen: its down circuit may now be recovered.</summary>
    public void OnViewShown(int slotId, DateTime now)
    {
        foreach (var e in _circuits.Values.Where(e => e.SlotId == slotId && e.Kind == SupervisedCircuitKind.PoolView))
        {
            e.SlotOnScreen = true;
        }
    }

    /// <summary>A recovery could not be delivered: the circuit is terminated after the recovery timeout.</summary>
    public void OnRecoveryDispatchFailed(string circuitId, DateTime now)
    {
        if (!_circuits.TryGetValue(circuitId, out var e)) return;
        e.Strikes = MaxStrikes;
        e.Deadline = now + RecoveryTimeout;
    }

    /// <summary>The view to reload is gone: a circuit that once connected is left for its client to reclaim; one that never did is terminated.</summary>
    public void OnViewGone(string circuitId, DateTime now)
    {
        if (!_circuits.TryGetValue(circuitId, out var e)) return;
        if (e.EverConnected)
        {
            e.ReclaimOnly = true;
            return;
        }

        e.Strikes = MaxStrikes;
        e.Deadline = now;
    }

    /// <summary>A lightweight window closed: its registrations retire, and a circuit that outlived its window is terminated.</summary>
    public IReadOnlyList<SupervisorAction> OnLightweightWindowClosed(int windowId)
    {
        var gone = _circuits.Values.Where(e => e.Kind == SupervisedCircuitKind.Lightweight && e.WindowId == windowId).ToList();
        gone.ForEach(e => _circuits.Remove(e.Id));
        return gone.Select(e => Act(SupervisorActionType.TerminateCircuit, e, "window closed, circuit still alive")).ToList();
    }

    public IReadOnlyList<SupervisorAction> Sweep(DateTime now)
    {
        var actions = new List<SupervisorAction>();
        foreach (var e in _circuits.Values.ToList())
        {
            if (e.DownSince is not { } since || e.ReclaimOnly || now < e.Deadline) continue;
            var down = $"down {(now - since).TotalSeconds:n0}s";
            var canReload = e.Kind is SupervisedCircuitKind.PoolView or SupervisedCircuitKind.MainWindow
                || (e.Kind == SupervisedCircuitKind.Lightweight && e.Reloadable);
            if (e.Strikes >= MaxStrikes || !canReload)
            {
                _circuits.Remove(e.Id);
                actions.Add(Act(SupervisorActionType.TerminateCircuit, e, canReload ? $"{down}, {e.Strikes} recoveries failed" : $"{down}, nothing to reload"));
            }
            else if (e.Kind != SupervisedCircuitKind.PoolView || e.SlotOnScreen)
            {
                e.Strikes++;
                e.Deadline = now + RecoveryTimeout;
                var type = e.Kind == SupervisedCircuitKind.PoolView ? SupervisorActionType.ReloadViewSmart : SupervisorActionType.ReloadWindow;
                actions.Add(Act(type, e, $"{down}, recovery {e.Strikes}/{MaxStrikes}"));
            }
        }

        return actions;
    }

    /// <summary>
    /// A renderer found its module map poisoned. The first detections reload the view (the reload's own
    /// page load is counted, not acted on); past the breaker the error page is shown and its auto-reload
    /// recovers the window.
    /// </summary>
    public PoisonRecoveryResult OnModuleMapPoisoned(SupervisedCircuitKind kind, int windowId, int slotId, string contentUri, DateTime now)
    {
        if (kind == SupervisedCircuitKind.Unknown) return new(null, false, "circuit kind unknown");
        var key = kind == SupervisedCircuitKind.PoolView ? $"slot {slotId}" : $"window {windowId}";
        if (_poisonRecoveredAt.TryGetValue(key, out var at) && now - at < PoisonSettle)
            return new(null, true, "page load of a recovery already under way");

        if (!_poisonHits.TryGetValue(key, out var hits)) _poisonHits[key] = hits = new();
        hits.RemoveAll(t => now - t > PoisonWindow);
        hits.Add(now);
        if (hits.Count > PoisonBreakerCount)
        {
            hits.Clear();
            return new(null, false, $"breaker open: poisoned again after {PoisonBreakerCount} recoveries; the error page reloads it");
        }

        _poisonRecoveredAt[key] = now;
        var circuit = _circuits.Values.FirstOrDefault(e => e.Kind == kind && (kind == SupervisedCircuitKind.PoolView ? e.SlotId == slotId : e.WindowId == windowId));
        var type = kind == SupervisedCircuitKind.PoolView ? SupervisorActionType.ReloadViewSmart : SupervisorActionType.ReloadWindow;
        return new(new SupervisorAction(type, circuit?.Id ?? "", kind, windowId, slotId, "module map poisoned"), true, $"recovery {hits.Count}/{PoisonBreakerCount}");
    }

    /// <summary>Grants one error page at a time the right to auto-reload a window.</summary>
    public bool TryClaimPoisonAutoReload(int windowId, DateTime now)
    {
        if (_autoReloadClaims.TryGetValue(windowId, out var at) && now - at < AutoReloadClaimSpan) return false;
        _autoReloadClaims[windowId] = now;
        return true;
    }

    public string DescribeState(DateTime now) => $"{_circuits.Count} circuit(s), {DisconnectedCount} down: " + string.Join("; ", _circuits.Values.Select(e =>
        $"{e.Id} {e.Kind} w{e.WindowId}/s{e.SlotId} " + (e.DownSince is { } d ? $"down {(now - d).TotalSeconds:n0}s strikes {e.Strikes}" : "up") + (e.ReclaimOnly ? " reclaim-only" : "")));

    private static SupervisorAction Act(SupervisorActionType type, Entry e, string reason) => new(type, e.Id, e.Kind, e.WindowId, e.SlotId, reason);
}
