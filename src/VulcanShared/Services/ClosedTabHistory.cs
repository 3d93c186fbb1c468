using Deku.Services;
using TheBrain.Client;

namespace VulcanShared.Services;

/// <summary>A closed tab, as it can be reopened.</summary>
public class ClosedTabRecord
{
    public Guid UserId { get; init; }
    public Guid BrainId { get; init; }
    public string? CustomRoute { get; init; }
    public TabState TabState { get; init; } = new();
    public List<Guid>? ExpandedThoughts { get; init; }
}

/// <summary>The most recently closed tabs (newest first), to reopen them.</summary>
public class ClosedTabHistory
{
    private const int MaxEntries = 25;
    private readonly LinkedList<ClosedTabRecord> _records = new();

    public bool HasEntries { get { lock (_records) return _records.Count > 0; } }

    public Task PushAsync(IBrainTab tab, string? customRoute, List<Guid>? expandedThoughts)
    {
        var state = new TabState(tab.Id, tab.TabState.ActiveThoughtId, tab.TabState.TabBrainSettingsOverrides);
        state.CopyTransferableStateFrom(tab.TabState);
        var record = new ClosedTabRecord { UserId = tab.UserId, BrainId = tab.BrainId, CustomRoute = customRoute, TabState = state, ExpandedThoughts = expandedThoughts };
        lock (_records)
        {
            _records.AddFirst(record);
            if (_records.Count > MaxEntries) _records.RemoveLast();
        }
        return Task.CompletedTask;
    }

    public bool TryPop(out ClosedTabRecord record)
    {
        lock (_records)
        {
            record = _records.First?.Value;
            if (record == null) return false;
            _records.RemoveFirst();
            return true;
        }
    }

    public void Clear()
    {
        lock (_records) _records.Clear();
    }
}
