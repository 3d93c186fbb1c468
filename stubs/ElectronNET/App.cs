// Stand-in for ElectronNET.API.App: the Electron app's lifetime, kept in memory.
using System.Diagnostics;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Hosting;

namespace ElectronNET.API;

public class App
{
    private readonly Dictionary<string, List<Action>> _handlers = new();
    private readonly List<string> _recentDocuments = new();

    public event Action? WindowAllClosed;
    public event Func<QuitEventArgs, Task>? WillQuit;

    public string? Name { get; set; }
    public IReadOnlyList<string> RecentDocuments => _recentDocuments;
    public LoginSettings? LoginItemSettings { get; private set; }
    public bool QuitRequested { get; private set; }
    public bool RelaunchRequested { get; private set; }
    public int? ExitCode { get; private set; }

    /// <summary>The web host's lifetime, which Quit/Exit stop (set by UseElectron).</summary>
    internal IHostApplicationLifetime? Lifetime { get; set; }

    public void On(string eventName, Action action)
    {
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list)) _handlers[eventName] = list = new();
            list.Add(action);
        }
    }

    /// <summary>Raises an app event (e.g. "activate") as the Electron host would.</summary>
    public void Emit(string eventName)
    {
        List<Action> list;
        lock (_handlers) list = _handlers.TryGetValue(eventName, out var l) ? l.ToList() : new();
        list.ForEach(a => a());
    }

    public void Quit() => _ = QuitAsync();

    public void Exit(int exitCode = 0)
    {
        ExitCode = exitCode;
        QuitRequested = true;
        Lifetime?.StopApplication();
    }

    public void Relaunch() => RelaunchRequested = true;

    /// <summary>Once the app has quit after <see cref="Relaunch"/>, starts the program again with the same command line, as Electron does.</summary>
    internal void RelaunchIfRequested()
    {
        if (!RelaunchRequested) return;
        var args = Environment.GetCommandLineArgs();
        var info = new ProcessStartInfo(Environment.ProcessPath!);
        foreach (var arg in Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? args : args.Skip(1)) info.ArgumentList.Add(arg);
        Process.Start(info);
    }

    public void AddRecentDocument(string path)
    {
        lock (_recentDocuments) { _recentDocuments.Remove(path); _recentDocuments.Insert(0, path); }
    }

    public void ClearRecentDocuments()
    {
        lock (_recentDocuments) _recentDocuments.Clear();
    }

    public void SetLoginItemSettings(LoginSettings loginSettings) => LoginItemSettings = loginSettings;

    internal void RaiseWindowAllClosed() => WindowAllClosed?.Invoke();

    private async Task QuitAsync()
    {
        if (QuitRequested) return;
        QuitRequested = true;
        if (WillQuit != null)
        {
            foreach (Func<QuitEventArgs, Task> handler in WillQuit.GetInvocationList())
            {
                try { await handler(new QuitEventArgs()); }
                catch (Exception ex) { Console.Error.WriteLine($"will-quit handler failed: {ex.Message}"); }
            }
        }
        Lifetime?.StopApplication();
    }
}

public class QuitEventArgs
{
}
