using TheBrain.Client;
using TheBrain.Core.Model;

namespace Venus.CommandManager;

/// <summary>The user's meta brain ("BrainBox" in the brain store): its home thought is the inbox that files and folders are attached to.</summary>
public class MetaBrainManager
{
    public const string MetaBrainName = "BrainBox";
    private readonly BrainStore _store;

    public MetaBrainManager(BrainStore store) => _store = store;

    public async Task<MetaBrainResult> AttachFileOrFolderToInboxAsync(Guid userId, string path)
    {
        var brainId = _store.ListBrains(userId).FirstOrDefault(b => b.Name == MetaBrainName)?.Id
            ?? await _store.CreateBrainAsync(userId, MetaBrainName);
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
