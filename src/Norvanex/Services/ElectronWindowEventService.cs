using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>Relays Electron's system events (power suspend and resume) to the backend as .NET events.</summary>
public class ElectronWindowEventService : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronWindowEventService");
    private bool _listening;

    public event EventHandler<string>? OnSystemSuspend;
    public event EventHandler<string>? OnSystemResume;

    public void StartListening()
    {
        if (_listening) return;
        _listening = true;
        Electron.PowerMonitor.OnSuspend += RaiseSuspend;
        Electron.PowerMonitor.OnResume += RaiseResume;
        logger.Info(LogMessage.Create("Listening for Electron system events"));
    }

    private void RaiseSuspend() => OnSystemSuspend?.Invoke(this, "suspend");

    private void RaiseResume() => OnSystemResume?.Invoke(this, "resume");

    public void Dispose()
    {
        if (!_listening) return;
        _listening = false;
        Electron.PowerMonitor.OnSuspend -= RaiseSuspend;
        Electron.PowerMonitor.OnResume -= RaiseResume;
    }
}
