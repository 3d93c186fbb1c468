using TheBrain.Client;
using TheBrain.Core.Model;

namespace VulcanShared.Services;

/// <summary>What end-to-end tests (and App Control) may do in the running app.</summary>
public interface IE2ETestService
{
    Task<(bool Success, string? Error)> LoginAsync(string username, string password);
    Task<Guid> CreateBrainAsync(string name);
    Task<Guid> ImportBrainArchiveAsync(string path);
    Task DeleteBrainAsync(Guid brainId);
    Task<Guid> CreateThoughtAsync(Guid brainId, string name, Guid sourceThoughtId, LinkRelation relation);
    Task<List<BrainSearchResult>> SearchInBrainAsync(Guid brainId, string query);
    Task AppendToNoteAsync(Guid brainId, Guid thoughtId, string markdown);
    Task<string> GetNoteMarkdownAsync(Guid brainId, Guid thoughtId);
    Task<Guid> WriteCollectionAsync(Guid brainId, Guid collectionId, string? name, string json);
    Task WriteCollectionOverrideAsync(Guid brainId, Guid collectionId, string json);
    Task OpenBrainAsync(Guid brainId);
    Task CloseBrainTabAsync(Guid brainId);
    Task ActivateThoughtAsync(Guid brainId, Guid thoughtId);
    Task ExecuteBrainBoxCommandAsync();
}
