namespace Deku.Services.Data.Search;

/// <summary>The brains' search: BrainStore searches the brain files directly, so no index is ever being built.</summary>
public class Searcher : ISearcher
{
    public Task<bool> IsAnyBrainIndexingAsync() => Task.FromResult(false);
    public Task<List<Guid>> GetBrainsBeingIndexedAsync() => Task.FromResult(new List<Guid>());
    public Task StopAllIndexingAsync() => Task.CompletedTask;
}
