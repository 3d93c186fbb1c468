// Stand-in for ElectronNET.API.WindowManager: creates and lists the in-memory Electron windows.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class WindowManager
{
    private readonly List<BrowserWindow> _windows = new();
    private int _lastId;

    public IReadOnlyCollection<BrowserWindow> BrowserWindows
    {
        get { lock (_windows) return _windows.ToList(); }
    }

    /// <summary>Raised when a window is made, as the host tells the app's bridge of each new window.</summary>
    public event Action<BrowserWindow>? WindowCreated;

    public bool IsQuitOnWindowAllClosed { get; set; } = true;

    /// <summary>Makes a window; "http://localhost" is the app's own web host, "" loads nothing.</summary>
    public async Task<BrowserWindow> CreateWindowAsync(BrowserWindowOptions options, string loadUrl = "http://localhost")
    {
        var window = new BrowserWindow(Interlocked.Increment(ref _lastId), options);
        lock (_windows) _windows.Add(window);
        WindowCreated?.Invoke(window);
        if (options.Show) window.Focus();
        if (string.Equals(loadUrl, "http://localhost", StringComparison.OrdinalIgnoreCase))
            loadUrl = $"http://127.0.0.1:{ElectronNetRuntime.AspNetWebPort ?? 80}";
        if (!string.IsNullOrEmpty(loadUrl))
            await window.WebContents.LoadURLAsync(loadUrl);
        return window;
    }

    internal void Remove(BrowserWindow window)
    {
        bool allClosed;
        lock (_windows) allClosed = _windows.Remove(window) && _windows.Count == 0;
        if (!allClosed) return;
        Electron.App.RaiseWindowAllClosed();
        if (IsQuitOnWindowAllClosed) Electron.App.Quit();
    }
}
