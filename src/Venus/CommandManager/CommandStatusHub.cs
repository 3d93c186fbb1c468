namespace Venus.CommandManager;

/// <summary>
/// A circuit's command states: components register for the commands they show and are told
/// when one of them changes; a command runs through the executor its command manager sets.
/// </summary>
public class CommandStatusHub
{
    private readonly Dictionary<string, HashSet<ICommandStatusComponent>> _components = new();

    public HashSet<string> CommandsThatAreInBrainsListOnly { get; } = new();

    public HashSet<string> CommandsThatAreInTabPageOnly { get; } = new();

    /// <summary>Runs a command by id; false when it did not run.</summary>
    public Func<string, bool>? Executor { get; set; }

    public void RegisterComponent(string commandId, ICommandStatusComponent component)
    {
        lock (_components)
        {
            if (!_components.TryGetValue(commandId, out var components))
                _components[commandId] = components = new();
            components.Add(component);
        }
    }

    public void UnregisterComponent(ICommandStatusComponent component)
    {
        lock (_components)
            foreach (var components in _components.Values)
                components.Remove(component);
    }

    public void NotifyCommandStatusChanged(string commandId)
    {
        ICommandStatusComponent[] components;
        lock (_components)
            components = _components.TryGetValue(commandId, out var set) ? set.ToArray() : Array.Empty<ICommandStatusComponent>();
        foreach (var component in components)
            component.CommandStatusChanged();
    }

    public bool ExecuteCommand(string commandId) => Executor?.Invoke(commandId) ?? false;
}
