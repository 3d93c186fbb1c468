using TheBrain.Core;

namespace VulcanShared.Services;

/// <summary>The thoughts of an open brain held in memory; raises DataEvicted when it lets some go.</summary>
public class BrainGraph
{
    private readonly Dictionary<Guid, Thought> _thoughts = new();

    public event Func<object?, DataChangedEventArgs, Task>? DataEvicted;

    public void Add(Thought thought) { lock (_thoughts) _thoughts[thought.Id] = thought; }

    public List<Thought> GetThoughts(List<Guid> ids)
    {
        lock (_thoughts) return ids.Where(_thoughts.ContainsKey).Select(id => _thoughts[id]).ToList();
    }

    public async Task EvictAsync()
    {
        List<Guid> ids;
        lock (_thoughts) { ids = _thoughts.Keys.ToList(); _thoughts.Clear(); }
        if (DataEvicted != null) await DataEvicted(this, new DataChangedEventArgs(ids));
    }
}

/// <summary>The ids of the brain data that changed.</summary>
public class DataChangedEventArgs : EventArgs
{
    public DataChangedEventArgs(IReadOnlyList<Guid> ids) => Ids = ids;

    public IReadOnlyList<Guid> Ids { get; }
}
