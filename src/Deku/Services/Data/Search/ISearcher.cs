namespace Deku.Services.Data.Search;

/// <summary>The search index of the brains.</summary>
public interface ISearcher
{
    Task<bool> IsAnyBrainIndexingAsync();
    Task<List<Guid>> GetBrainsBeingIndexedAsync();
    Task StopAllIndexingAsync();
}
