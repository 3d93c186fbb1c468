using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Relays Electron's system events (power suspend and resume) and the native events of every window
/// (focus, blur, minimize, maximize, full screen, close requested, each with the window's id) as .NET events.
/// </summary>
public class ElectronWindowEventService : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronWindowEventService");
    private readonly HashSet<int> _attached = new();
    private bool _listening;

    public event EventHandler<int>? OnWindowFocus;
    public event EventHandler<int>? OnWindowBlur;
    public event EventHandler<int>? OnWindowMaximize;
    public event EventHandler<int>? OnWindowUnmaximize;
    public event EventHandler<int>? OnWindowMinimize;
    public event EventHandler<int>? OnWindowRestore;
    public event EventHandler<int>? OnWindowEnterFullScreen;
    public event EventHandler<int>? OnWindowLeaveFullScreen;
    public event EventHandler<int>? OnWindowCloseRequested;

    public event EventHandler<string>? OnSystemSuspend;
    public event EventHandler<string>? OnSystemResume;

    public void StartListening()
    {
        if (_listening) return;
        _listening = true;
        Electron.PowerMonitor.OnSuspend += RaiseSuspend;
        Electron.PowerMonitor.OnResume += RaiseResume;
        Electron.WindowManager.WindowCreated += Attach;
        foreach (var window in Electron.WindowManager.BrowserWindows)
            Attach(window);
        logger.Info(LogMessage.Create("Listening for Electron system events"));
    }

    private void Attach(BrowserWindow window)
    {
        lock (_attached)
            if (!_listening || !_attached.Add(window.Id)) return;
        var id = window.Id;
        window.OnFocus += () => OnWindowFocus?.Invoke(this, id);
        window.OnBlur += () => OnWindowBlur?.Invoke(this, id);
        window.OnMaximize += () => OnWindowMaximize?.Invoke(this, id);
        window.OnUnmaximize += () => OnWindowUnmaximize?.Invoke(this, id);
        window.OnMinimize += () => OnWindowMinimize?.Invoke(this, id);
        window.OnRestore += () => OnWindowRestore?.Invoke(this, id);
        window.OnEnterFullScreen += () => OnWindowEnterFullScreen?.Invoke(this, id);
        window.OnLeaveFullScreen += () => OnWindowLeaveFullScreen?.Invoke(this, id);
        window.OnClose += () => OnWindowCloseRequested?.Invoke(this, id);
        window.OnClosed += () => { lock (_attached) _attached.Remove(id); };
    }

    private void RaiseSuspend() => OnSystemSuspend?.Invoke(this, "suspend");

    private void RaiseResume() => OnSystemResume?.Invoke(this, "resume");

    public void Dispose()
    {
        if (!_listening) return;
        _listening = false;
        Electron.PowerMonitor.OnSuspend -= RaiseSuspend;
        Electron.PowerMonitor.OnResume -= RaiseResume;
        Electron.WindowManager.WindowCreated -= Attach;
    }
}
