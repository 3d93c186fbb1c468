// Stand-in for ElectronNET.API.GlobalShortcut: keeps the registered system-wide shortcuts.
using System.Collections.Concurrent;

namespace ElectronNET.API;

public class GlobalShortcut
{
    private readonly ConcurrentDictionary<string, Action> _shortcuts = new();

    public IReadOnlyCollection<string> Registered => _shortcuts.Keys.ToList();

    public void Register(string accelerator, Action function) => _shortcuts[accelerator] = function;

    public void Unregister(string accelerator) => _shortcuts.TryRemove(accelerator, out _);

    public Task<bool> IsRegisteredAsync(string accelerator) => Task.FromResult(_shortcuts.ContainsKey(accelerator));

    /// <summary>Acts as a person pressing the shortcut.</summary>
    public bool Press(string accelerator)
    {
        if (!_shortcuts.TryGetValue(accelerator, out var function)) return false;
        function();
        return true;
    }
}
