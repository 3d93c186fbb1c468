using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Server.Circuits;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Logs each circuit's life (opened, connection up and down, closed) and hands it, with the page's
/// URI and the circuit's Electron context, to the circuit supervisor.
/// </summary>
public class LoggingCircuitHandler : CircuitHandler
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.LoggingCircuitHandler");
    private readonly CircuitSupervisorService _supervisor;
    private readonly ElectronCircuitContext _context;
    private readonly NavigationManager _navigationManager;
    private Circuit? _circuit;

    public LoggingCircuitHandler(CircuitSupervisorService supervisor, ElectronCircuitContext context, NavigationManager navigationManager)
    {
        _supervisor = supervisor;
        _context = context;
        _navigationManager = navigationManager;
    }

    private string Describe(Circuit circuit) =>
        $"id={circuit.Id} uri={_navigationManager.Uri} type={(_context.IsInitialized ? _context.CircuitType.ToString() : "?")} window={_context.WindowId} slot={_context.SlotId}";

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _circuit = circuit;
        logger.Info(LogMessage.Create($"Circuit opened: {Describe(circuit)}"));
        _context.Initialized += OnContextInitialized;
        _supervisor.OnCircuitOpened(circuit, _navigationManager.Uri, _context);
        return Task.CompletedTask;
    }

    private void OnContextInitialized()
    {
        if (_circuit != null) _supervisor.OnContextInitialized(_circuit, _navigationManager.Uri, _context);
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        logger.Info(LogMessage.Create($"Circuit connection up: {Describe(circuit)}"));
        _supervisor.OnConnectionUp(circuit, _navigationManager.Uri, _context);
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        logger.Info(LogMessage.Create($"Circuit connection down: {Describe(circuit)}"));
        _supervisor.OnConnectionDown(circuit, _navigationManager.Uri, _context);
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        logger.Info(LogMessage.Create($"Circuit closed: {Describe(circuit)}"));
        _context.Initialized -= OnContextInitialized;
        _context.MarkClosed();
        _supervisor.OnCircuitClosed(circuit);
        return Task.CompletedTask;
    }
}
