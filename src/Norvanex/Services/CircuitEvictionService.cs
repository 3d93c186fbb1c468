using System.Collections.Concurrent;
using System.Reflection;
using TheBrain.Sys;
using TheBrain.Sys.Logging;

namespace Norvanex.Services
{
    /// <summary>
    /// Terminates Blazor Server circuits that have been disconnected beyond a
    /// grace period.
    ///
    /// TerminateAsync is internal framework API, so it is reached through
    /// reflection with a one-time fail-safe: if the expected framework shape is
    /// not found, eviction is disabled and the retention period remains the
    /// backstop.
    /// </summary>
    public class CircuitEvictionService : IDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.CircuitEvictionService");

        // How long a disconnected circuit is kept alive while the machine is awake.
        private static readonly TimeSpan DISCONNECT_GRACE = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan RESUME_GRACE = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SWEEP_INTERVAL = TimeSpan.FromMinutes(1);

        // A sweep gap beyond this indicates the app (or whole machine) was
        // suspended without the power-monitor events firing.
        private static readonly TimeSpan SLEEP_GAP_THRESHOLD = TimeSpan.FromMinutes(3);

        /// <summary>
        /// One tracked circuit, keyed by its circuit id.
        /// </summary>
        private sealed class TrackedCircuit
        {
            public required Microsoft.AspNetCore.Components.Server.Circuits.Circuit Circuit;
            public required string Uri;
            public DateTime? DisconnectDeadlineUtc;
        }

        private readonly System.IServiceProvider serviceProvider;
        private readonly ElectronPowerMonitorService powerMonitorService;

        private readonly ConcurrentDictionary<string, TrackedCircuit> circuits = new();
        private Timer sweepTimer;
        private DateTime lastSweepUtc = DateTime.UtcNow;

        private object circuitRegistry;
        private MethodInfo terminateAsyncMethod;
        private FieldInfo circuitHostField;
        private PropertyInfo circuitIdProperty;
        private bool reflectionAvailable;

        public CircuitEvictionService(System.IServiceProvider serviceProvider, ElectronPowerMonitorService powerMonitorService)
        {
            this.serviceProvider = serviceProvider;
            this.powerMonitorService = powerMonitorService;
        }

        /// <summary>
        /// Call once after the host is built. If the framework shape changes in
        /// an update, eviction disables itself and the retention period remains
        /// the backstop.
        /// </summary>
        public void Start()
        {
            reflectionAvailable = InitializeReflection();
            if (!reflectionAvailable)
            {
                logger.Error(LogMessage.Create("Circuit eviction disabled: framework internals not found (CircuitRegistry.TerminateAsync). Orphaned circuits will be retained for the full retention period."));
                return;
            }

            powerMonitorService.OnResuming += OnSystemResumed;
            sweepTimer = new Timer(_ => Sweep(), null, SWEEP_INTERVAL, SWEEP_INTERVAL);
            logger.Info(LogMessage.Create($"Circuit eviction started: disconnect grace {DISCONNECT_GRACE.TotalMinutes:n0} min awake, resume grace {RESUME_GRACE.TotalMinutes:n0} min."));
        }

        public void OnCircuitOpened(Microsoft.AspNetCore.Components.Server.Circuits.Circuit circuit, string uri)
        {
            circuits[circuit.Id] = new TrackedCircuit { Circuit = circuit, Uri = uri };
        }

        public void OnConnectionUp(Microsoft.AspNetCore.Components.Server.Circuits.Circuit circuit)
        {
            if (circuits.TryGetValue(circuit.Id, out var tracked))
            {
                tracked.DisconnectDeadlineUtc = null;
            }
        }

        public void OnConnectionDown(Microsoft.AspNetCore.Components.Server.Circuits.Circuit circuit, string uri)
        {
            if (circuits.TryGetValue(circuit.Id, out var tracked))
            {
                tracked.Uri = uri;
                tracked.DisconnectDeadlineUtc = DateTime.UtcNow + DISCONNECT_GRACE;
            }
        }

        public void OnCircuitClosed(Microsoft.AspNetCore.Components.Server.Circuits.Circuit circuit)
        {
            circuits.TryRemove(circuit.Id, out _);
        }

        /// <summary>
        /// The system resumed from power management: push every pending deadline
        /// out by the resume grace, so each circuit gets a window to reconnect
        /// before it is evicted.
        /// </summary>
        private void OnSystemResumed()
        {
            ExtendAllDeadlines(RESUME_GRACE, "system resume");
        }

        private void ExtendAllDeadlines(TimeSpan grace, string reason)
        {
            var deadline = DateTime.UtcNow + grace;
            int extended = 0;
            foreach (var tracked in circuits.Values)
            {
                if (tracked.DisconnectDeadlineUtc.HasValue)
                {
                    tracked.DisconnectDeadlineUtc = deadline;
                    extended++;
                }
            }

            if (extended > 0)
            {
                logger.Info(LogMessage.Create($"Extended disconnect deadline for {extended} circuit(s) by {grace.TotalMinutes:n0} min ({reason})."));
            }
        }

        private void Sweep()
        {
            var now = DateTime.UtcNow;
            var elapsed = now - lastSweepUtc;
            lastSweepUtc = now;

            if (powerMonitorService.IsSuspended)
            {
                return;
            }

            // A large gap between sweeps means the app was asleep without the
            // power events firing, so re-anchor rather than evicting on stale
            // deadlines.
            if (elapsed > SLEEP_GAP_THRESHOLD)
            {
                ExtendAllDeadlines(RESUME_GRACE, $"sweep gap {elapsed.TotalMinutes:n0} min indicates sleep");
                return;
            }

            foreach (var (key, tracked) in circuits)
            {
                if (tracked.DisconnectDeadlineUtc is { } deadline && deadline <= now)
                {
                    circuits.TryRemove(key, out _);
                    Terminate(tracked);
                }
            }
        }

        private void Terminate(TrackedCircuit tracked)
        {
            try
            {
                var circuitHost = circuitHostField.GetValue(tracked.Circuit);
                var circuitId = circuitIdProperty.GetValue(circuitHost);
                logger.Info(LogMessage.Create($"Terminating circuit disconnected past grace: id={tracked.Circuit.Id} uri={tracked.Uri}"));

                var result = terminateAsyncMethod.Invoke(circuitRegistry, new object[] { circuitId });
                if (result is ValueTask task)
                {
                    task.EnableExceptionLogging("CircuitEvictionService.Terminate");
                }
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Failed to terminate circuit {tracked.Circuit.Id}: {e}"));
            }
        }

        private bool InitializeReflection()
        {
            try
            {
                var circuitsAssembly = typeof(Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler).Assembly;

                var registryType = circuitsAssembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitRegistry");
                if (registryType is null)
                {
                    return false;
                }

                circuitRegistry = serviceProvider.GetService(registryType);
                terminateAsyncMethod = registryType.GetMethod("TerminateAsync", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                circuitHostField = typeof(Microsoft.AspNetCore.Components.Server.Circuits.Circuit).GetField("_circuitHost", BindingFlags.NonPublic | BindingFlags.Instance);
                var circuitHostType = circuitsAssembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.CircuitHost");
                circuitIdProperty = circuitHostType?.GetProperty("CircuitId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                return circuitRegistry is not null
                    && terminateAsyncMethod is not null
                    && circuitHostField is not null
                    && circuitIdProperty is not null;
            }
            catch (Exception e)
            {
                logger.Error(LogMessage.Create($"Circuit eviction reflection setup failed: {e}"));
                return false;
            }
        }

        public void Dispose()
        {
            sweepTimer?.Dispose();
            sweepTimer = null;
            powerMonitorService.OnResuming -= OnSystemResumed;
        }
    }
}
