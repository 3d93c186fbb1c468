using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace Venus.CommandManager;

/// <summary>
/// The user's meta brain ("BrainBox" in the brain store, under the id that UserMetaBrainHelper gives it): its home
/// thought is the inbox that files and folders are attached to.
/// </summary>
public class MetaBrainManager
{
    public const string MetaBrainName = "BrainBox";
    private readonly BrainStore _store;

    public MetaBrainManager(BrainStore store) => _store = store;

    /// <summary>The id of the user's meta brain, made when the user has none yet.</summary>
    public async Task<Guid> GetMetaBrainIdAsync(Guid userId)
    {
        var brainId = UserMetaBrainHelper.GetBrainId(userId);
        if (_store.TryOpen(brainId, userId) == null)
            await _store.CreateBrainAsync(userId, MetaBrainName, brainId);
        return brainId;
    }

    public async Task<MetaBrainResult> AttachFileOrFolderToInboxAsync(Guid userId, string path)
    {
        var brainId = await GetMetaBrainIdAsync(userId);
        var brain = _store.TryOpen(brainId, userId)!;
        var name = Path.GetFullPath(path);
        if (brain.Brain.Attachments.Any(a => a.SourceId == brain.Brain.HomeThoughtId && a.Name == name))
            return new MetaBrainResult(new() { "Attachment already exists" });
        await brain.AddAttachmentAsync(new Attachment { Id = Guid.NewGuid(), BrainId = brainId, SourceId = brain.Brain.HomeThoughtId, Name = name, ModificationDateTime = DateTime.UtcNow });
        return new MetaBrainResult(new());
    }
}

public record MetaBrainResult(List<string> Errors)
{
    public bool IsSuccess() => Errors.Count == 0;
}
