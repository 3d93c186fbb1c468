/*
 * Records what kind of circuit this is, which window it belongs to and which slot it uses, and
 * tells listeners when it is set up or moves to another window. Initialize sets these values once.
 * Reinitialize and UpdateWindowId may change them later.
 */
using VulcanShared.Services;

namespace Norvanex.Services;

public class ElectronCircuitContext : ICircuitContext
{
    public ElectronCircuitType CircuitType { get; private set; }
    public bool IsPoolView => CircuitType == ElectronCircuitType.PoolView;
    public int WindowId { get; private set; }
    /// <summary>
    /// Stays -1 until a slot is given. Reinitialize keeps the current slot when it receives a
    /// negative value.
    /// </summary>
    public int SlotId { get; private set; } = -1;
    public bool IsInitialized { get; private set; }
    public bool IsClosed { get; private set; }
    public event EventHandler<int>? WindowIdChanged;
    public event Action? Initialized;

    public void MarkClosed() => IsClosed = true;

    public void Initialize(ElectronCircuitType circuitType, int windowId, int slotId = -1)
    {
        // Only the first call takes effect, and later calls are ignored without raising
        // Initialized. Use Reinitialize to change the type or window.
        if (IsInitialized) return;
        CircuitType = circuitType;
        WindowId = windowId;
        SlotId = slotId;
        IsInitialized = true;
        Initialized?.Invoke();
    }

    /// <summary>The main circuit of a window's content is its pool view's.</summary>
    public void Initialize(bool isMainCircuit, int windowId, int slotId = -1)
    {
        Initialize(isMainCircuit ? ElectronCircuitType.PoolView : ElectronCircuitType.MainWindow, windowId, slotId);
    }

    /// <summary>
    /// Skips the first-call guard and always raises Initialized again. WindowIdChanged fires only
    /// when the id actually differs, so reinitializing with window 5 while on window 5 raises just
    /// Initialized.
    /// </summary>
    public void Reinitialize(ElectronCircuitType circuitType, int windowId, int slotId = -1)
    {
        CircuitType = circuitType;
        int oldWindowId = WindowId;
        WindowId = windowId;
        if (slotId >= 0) SlotId = slotId;
        IsInitialized = true;
        Initialized?.Invoke();
        if (oldWindowId != windowId)
        {
            WindowIdChanged?.Invoke(this, windowId);
        }
    }

    public void UpdateWindowId(int newWindowId)
    {
        int oldWindowId = WindowId;
        WindowId = newWindowId;
        if (oldWindowId != newWindowId)
        {
            WindowIdChanged?.Invoke(this, newWindowId);
        }
    }

    /// <summary>
    /// Both flags are false before initialization, whatever the default value of CircuitType is.
    /// </summary>
    public bool IsMainWindow => IsInitialized && CircuitType == ElectronCircuitType.MainWindow;
    public bool IsLightweight => IsInitialized && CircuitType == ElectronCircuitType.Lightweight;
}
