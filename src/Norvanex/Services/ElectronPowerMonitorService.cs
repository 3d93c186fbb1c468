/*
 * Turns the window event service's system suspend and resume events into an IsSuspended flag plus
 * OnSuspending and OnResuming notifications. Start subscribes once. The handlers set the flag
 * before raising the event, so subscribers see the new state. Dispose unsubscribes once.
 */
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Monitors system power state (suspend/resume) on Electron desktop platforms
/// for clean websocket reconnection.
/// </summary>
public class ElectronPowerMonitorService : IDisposable
{
    private static readonly ILogger logger =
        LogManager.GetLogger("Norvanex.ElectronPowerMonitorService");

    private readonly ElectronWindowEventService _windowEventService;
    private bool _isStarted;
    private bool _isDisposed;

    public ElectronPowerMonitorService(ElectronWindowEventService windowEventService)
    {
        _windowEventService = windowEventService;
    }

    public bool IsSuspended { get; private set; }

    public event Action? OnSuspending;
    public event Action? OnResuming;

    public void Start()
    {
        // Repeated Start calls return here, so the handlers are never attached twice and each
        // event fires once per system event.
        if (_isStarted)
            return;

        _isStarted = true;
        _windowEventService.OnSystemSuspend += HandleSuspend;
        _windowEventService.OnSystemResume += HandleResume;

        logger.Info(LogMessage.Create("Started listening for power suspend/resume events"));
    }

    private void HandleSuspend(object? sender, string detail)
    {
        logger.Info(LogMessage.Create($"System suspending (electron {detail})"));
        IsSuspended = true;
        OnSuspending?.Invoke();
    }

    private void HandleResume(object? sender, string detail)
    {
        logger.Info(LogMessage.Create($"System resumed (electron {detail})"));
        IsSuspended = false;
        OnResuming?.Invoke();
    }

    public void Dispose()
    {
        if (_isDisposed)
            return;

        // Dispose does not reset _isStarted, so calling Start after Dispose does not subscribe
        // again.
        _isDisposed = true;
        _windowEventService.OnSystemSuspend -= HandleSuspend;
        _windowEventService.OnSystemResume -= HandleResume;
    }
}
