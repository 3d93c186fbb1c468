using System.Collections.Concurrent;

namespace TheBrain.Client.Model;

/// <summary>Numbers the tabs that show the same brain (1, 2, ...), so each keeps its number.</summary>
public class BrainTabNumbers
{
    private readonly ConcurrentDictionary<(Guid BrainId, Guid TabId), int> _numbers = new();

    public void Reserve(Guid brainId, Guid tabId, int number) => _numbers[(brainId, tabId)] = number;

    public int? GetNumber(Guid brainId, Guid tabId) => _numbers.TryGetValue((brainId, tabId), out var n) ? n : null;
}
