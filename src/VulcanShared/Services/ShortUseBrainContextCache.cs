using System.Collections.Concurrent;
using TheBrain.Client;

namespace VulcanShared.Services;

/// <summary>Brains opened for a short use (an API call, a menu), kept open until the cache is flushed.</summary>
public class ShortUseBrainContextCache
{
    private readonly BrainStore _brainStore;
    private readonly ConcurrentDictionary<(Guid BrainId, Guid UserId), BrainContext> _contexts = new();

    public ShortUseBrainContextCache(BrainStore brainStore)
    {
        _brainStore = brainStore;
    }

    public Task<BrainContext?> TryGetBrainContextAsync(Guid brainId, Guid userId)
    {
        if (_contexts.TryGetValue((brainId, userId), out var context))
            return Task.FromResult<BrainContext?>(context);
        context = _brainStore.TryOpen(brainId, userId);
        if (context != null)
            _contexts[(brainId, userId)] = context;
        return Task.FromResult(context);
    }

    public Task ReleaseBrainContextAsync(BrainContext? context) => Task.CompletedTask;

    public void FlushCache() => _contexts.Clear();
}
