/*
 * Keeps a map from circuit id to Circuit and shuts a circuit down on request by calling the
 * framework's non-public circuit registry through reflection. Initialize must run first: it finds
 * the CircuitRegistry service, its TerminateAsync method, the Circuit's private _circuitHost field
 * and the host's CircuitId property, and sets IsAvailable only when all four are found. Terminate
 * takes the entry out of the map, then follows circuit, host, internal id and registry. One lock
 * guards the map; the reflected members are written only by Initialize.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;
using TheBrain.Sys;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Tracks Blazor circuits by id and terminates them on request through the
/// framework's internal circuit registry, reached by reflection.
/// </summary>
public class BlazorCircuitControl
{
    private static readonly TheBrain.Sys.Logging.ILogger logger = TheBrain.Sys.Logging.LogManager.GetLogger("Norvanex.BlazorCircuitControl");

    private readonly IServiceProvider serviceProvider;

    /// <summary>
    /// False until Initialize has found every reflected member; Terminate returns false while it is
    /// false.
    /// </summary>
    public bool IsAvailable { get; private set; }

    private object? circuitRegistry;
    private System.Reflection.MethodInfo? terminateAsyncMethod;
    private System.Reflection.FieldInfo? circuitHostField;
    private System.Reflection.PropertyInfo? circuitIdProperty;

    /// <summary>
    /// Keyed by the public Circuit.Id; a second Register with the same id replaces the earlier
    /// entry.
    /// </summary>
    private readonly Dictionary<string, Circuit> circuitsById = new();
    /// <summary>
    /// Guards only circuitsById; the reflection calls in Terminate run outside the lock.
    /// </summary>
    private readonly object gate = new();

    public BlazorCircuitControl(IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Initializes reflection-based circuit termination. Safe to call more than
    /// once (re-initializes). Logs when circuit termination will be unavailable.
    /// </summary>
    public void Initialize()
    {
        // Calling again reassigns every cached member, so the result always reflects the latest
        // lookup.
        IsAvailable = InitializeReflection();
        if (!IsAvailable)
            logger.Error(LogMessage.Create("Circuit termination unavailable: framework internals not found (CircuitRegistry.TerminateAsync). Orphaned circuits will be retained for the full retention period."));
    }

    public void Register(Circuit circuit)
    {
        lock (gate)
        {
            circuitsById[circuit.Id] = circuit;
        }
    }

    public void Unregister(string circuitId)
    {
        lock (gate)
        {
            // Removing an id that is not present does nothing.
            circuitsById.Remove(circuitId);
        }
    }

    /// <summary>
    /// Terminates a circuit via the framework's <c>CircuitRegistry.TerminateAsync</c>.
    /// Returns false when the circuit is unknown or circuit termination is unavailable.
    /// </summary>
    public bool Terminate(string circuitId, string reason)
    {
        Circuit? circuit;
        lock (gate)
        {
            circuitsById.TryGetValue(circuitId, out circuit);
            // The entry is removed whether or not termination succeeds, so a second Terminate for
            // the same id reports an unknown circuit.
            circuitsById.Remove(circuitId);
        }

        if (circuit == null)
        {
            logger.Warn(LogMessage.Create($"Terminate requested for unknown circuit {circuitId} (reason: {reason})"));
            return false;
        }

        if (!IsAvailable)
        {
            logger.Warn(LogMessage.Create($"Terminate unavailable for circuit {circuitId} (reason: {reason})"));
            return false;
        }

        try
        {
            var circuitHost = circuitHostField!.GetValue(circuit)!;
            // The registry keys circuits by the CircuitId value held on the internal host, not by
            // the public string id, so it is read from the host.
            var internalCircuitId = circuitIdProperty!.GetValue(circuitHost);
            logger.Info(LogMessage.Create($"Terminating circuit id={circuitId} reason=[{reason}]"));
            // The invoke returns without waiting, so true means the call was started, not that the
            // circuit has closed; a later fault in the returned ValueTask is handed to
            // EnableExceptionLogging instead of this catch.
            var task = terminateAsyncMethod!.Invoke(circuitRegistry, new[] { internalCircuitId });
            if (task is ValueTask valueTask)
            {
                valueTask.EnableExceptionLogging("BlazorCircuitControl.Terminate");
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to terminate circuit {circuitId}: {ex}"));
            return false;
        }
    }

    private bool InitializeReflection()
    {
        try
        {
            // CircuitHandler is public and sits in the same assembly as the internal types, so it
            // is used to locate that assembly.
            var serverAssembly = typeof(CircuitHandler).Assembly;

            var circuitRegistryType = serverAssembly.GetType(
                "Microsoft.AspNetCore.Components.Server.Circuits.CircuitRegistry");
            if (circuitRegistryType == null)
                return false;

            // GetService returns null when the type is not registered; the final check turns that
            // into false.
            circuitRegistry = serviceProvider.GetService(circuitRegistryType);

            terminateAsyncMethod = circuitRegistryType.GetMethod("TerminateAsync",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);

            circuitHostField = typeof(Circuit).GetField("_circuitHost",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);

            var circuitHostType = serverAssembly.GetType(
                "Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost");
            // The null-conditional keeps a missing CircuitHost type from throwing; the property
            // just stays null.
            circuitIdProperty = circuitHostType?.GetProperty("CircuitId",
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);

            return circuitRegistry != null
                && terminateAsyncMethod != null
                && circuitHostField != null
                && circuitIdProperty != null;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Circuit termination reflection setup failed: {ex}"));
            return false;
        }
    }
}
