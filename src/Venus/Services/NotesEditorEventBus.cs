namespace Venus.Services;

/// <summary>Carries the note editor's command states (undo, redo, formatting) to those that show them.</summary>
public class NotesEditorEventBus
{
    private readonly Dictionary<string, bool> _commandStates = new();

    public event Action<string, bool>? CommandStateChanged;

    public IReadOnlyDictionary<string, bool> CommandStates => _commandStates;

    public void SetCommandState(string commandId, bool enabled)
    {
        if (_commandStates.TryGetValue(commandId, out var old) && old == enabled) return;
        _commandStates[commandId] = enabled;
        CommandStateChanged?.Invoke(commandId, enabled);
    }
}
