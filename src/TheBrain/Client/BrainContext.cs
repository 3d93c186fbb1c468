using System.Text.Json;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Core.FileSystem;
using TheBrain.Core.Response;
using Venus;
using VulcanShared.Services;
using Link = TheBrain.Cloud.Core.Link;

namespace TheBrain.Client;

/// <summary>One open brain of the BrainStore: reads and changes its thoughts, links, notes and collections.</summary>
public class BrainContext
{
    private readonly string _directory;

    internal BrainContext(string directory, BrainRecord brain)
    {
        _directory = directory;
        Brain = brain;
        foreach (var thought in brain.Thoughts) BrainGraph.Add(thought);
    }

    private readonly List<UndoItem> _undoItems = new();

    public BrainRecord Brain { get; private set; }
    public Guid BrainId => Brain.Id;

    /// <summary>The brain's thoughts held in memory.</summary>
    public BrainGraph BrainGraph { get; } = new();

    /// <summary>Raised when a thought is about to become the active thought.</summary>
    public event EventHandler<Deku.Services.ActivatingEventArgs>? ActivatingThought;

    public void ActivateThought(Guid thoughtId) => ActivatingThought?.Invoke(this, new Deku.Services.ActivatingEventArgs(VulcanShared.Entity.EntityType.Thought, thoughtId));

    internal static BrainRecord? Load(string directory)
    {
        var path = Path.Combine(directory, BrainStore.BrainFileName);
        lock (BrainStore.WriteLock)
            return File.Exists(path) ? JsonSerializer.Deserialize<BrainRecord>(File.ReadAllText(path)) : null;
    }

    internal static void Save(string directory, BrainRecord brain)
    {
        lock (BrainStore.WriteLock)
            File.WriteAllText(Path.Combine(directory, BrainStore.BrainFileName), JsonSerializer.Serialize(brain));
    }

    private T Change<T>(Func<BrainRecord, T> change)
    {
        lock (BrainStore.WriteLock)
        {
            Brain = Load(_directory) ?? throw new DirectoryNotFoundException($"Brain {BrainId} is gone.");
            var result = change(Brain);
            Save(_directory, Brain);
            foreach (var thought in Brain.Thoughts) BrainGraph.Add(thought);
            return result;
        }
    }

    public Task<ThoughtResult> GetThoughtAsync(Guid thoughtId, bool includeLinkedThoughts)
    {
        Brain = Load(_directory) ?? Brain;
        var thought = Brain.Thoughts.FirstOrDefault(t => t.Id == thoughtId);
        var linkedIds = !includeLinkedThoughts ? new HashSet<Guid>() : Brain.Links
            .Where(l => l.ThoughtIdA == thoughtId || l.ThoughtIdB == thoughtId)
            .Select(l => l.ThoughtIdA == thoughtId ? l.ThoughtIdB : l.ThoughtIdA).ToHashSet();
        return Task.FromResult(new ThoughtResult(thought, Brain.Thoughts.Where(t => linkedIds.Contains(t.Id)).ToList()));
    }

    /// <summary>Adds a thought, linked to the source thought (when there is one) by the relation.</summary>
    public Task<Guid> CreateThoughtAsync(string name, Guid sourceThoughtId, LinkRelation relation)
    {
        return Task.FromResult(Change(brain =>
        {
            if (sourceThoughtId != Guid.Empty && brain.Thoughts.All(t => t.Id != sourceThoughtId))
                throw new ArgumentException($"There is no thought {sourceThoughtId} in this brain.");
            var thought = new Thought { Id = Guid.NewGuid(), Name = name };
            brain.Thoughts.Add(thought);
            if (sourceThoughtId != Guid.Empty)
            {
                brain.Links.Add(relation == LinkRelation.Parent
                    ? new BrainLink(Guid.NewGuid(), thought.Id, sourceThoughtId, LinkRelation.Child)
                    : new BrainLink(Guid.NewGuid(), sourceThoughtId, thought.Id, relation == LinkRelation.NoValue ? LinkRelation.Child : relation));
            }
            return thought.Id;
        }));
    }

    public Task AddAttachmentAsync(Attachment attachment)
    {
        Change(brain => { brain.Attachments.Add(attachment); return 0; });
        return Task.CompletedTask;
    }

    public Task<Tree<Thought>> GetThoughtTypeTreeAsync() => Task.FromResult(KindTree(ThoughtKind.Type));

    public Task<Tree<Thought>> GetThoughtTagTreeAsync() => Task.FromResult(KindTree(ThoughtKind.Tag));

    public Task<Tree<Link>> GetLinkTypeTreeAsync()
    {
        var root = new TreeNode<Link>(new Link { Name = Brain.Name });
        root.UnsortedChildren.AddRange((Load(_directory) ?? Brain).LinkTypes.Select(l => new TreeNode<Link>(l)));
        return Task.FromResult(new Tree<Link>(root));
    }

    private Tree<Thought> KindTree(ThoughtKind kind)
    {
        var brain = Load(_directory) ?? Brain;
        var root = new TreeNode<Thought>(new Thought { Name = brain.Name });
        root.UnsortedChildren.AddRange(brain.Thoughts.Where(t => t.Kind == kind).Select(t => new TreeNode<Thought>(t)));
        return new Tree<Thought>(root);
    }

    /// <summary>The thought with its tags.</summary>
    public Task<ThoughtGraphResponse> GetThoughtGraphAsync(Guid thoughtId, bool complete)
    {
        var brain = Load(_directory) ?? Brain;
        var thought = brain.Thoughts.FirstOrDefault(t => t.Id == thoughtId) ?? throw new ArgumentException($"There is no thought {thoughtId} in this brain.");
        return Task.FromResult(new ThoughtGraphResponse(new ThoughtGraph(thought, brain.Thoughts.Where(t => thought.TagIds.Contains(t.Id)).ToList())));
    }

    /// <summary>The pinned thoughts whose name holds the filter (all for none).</summary>
    public Task<List<Thought>> GetPinsAsync(string? nameFilter)
    {
        var brain = Load(_directory) ?? Brain;
        return Task.FromResult(brain.PinnedThoughtIds.Select(id => brain.Thoughts.FirstOrDefault(t => t.Id == id)).OfType<Thought>()
            .Where(t => nameFilter == null || t.Name.Contains(nameFilter, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    public Task SetTypeAsync(Guid thoughtId, string typeName, bool autoCapitalize) => SetSelectionTypeAsync(new List<Guid> { thoughtId }, typeName, autoCapitalize);

    public Task SetTagAsync(Guid thoughtId, string tagName, bool autoCapitalize) => SetSelectionTagAsync(new List<Guid> { thoughtId }, tagName, autoCapitalize);

    /// <summary>Gives the thoughts the type of that name (made when the brain has none).</summary>
    public Task SetSelectionTypeAsync(List<Guid> thoughtIds, string typeName, bool autoCapitalize)
    {
        Change(brain =>
        {
            var type = FindOrAdd(brain, typeName, ThoughtKind.Type, autoCapitalize);
            foreach (var thought in brain.Thoughts.Where(t => thoughtIds.Contains(t.Id))) thought.TypeId = type.Id;
            return 0;
        });
        _undoItems.Add(new UndoItem("Set Type"));
        return Task.CompletedTask;
    }

    /// <summary>Adds the tag of that name (made when the brain has none) to the thoughts.</summary>
    public Task SetSelectionTagAsync(List<Guid> thoughtIds, string tagName, bool autoCapitalize)
    {
        Change(brain =>
        {
            var tag = FindOrAdd(brain, tagName, ThoughtKind.Tag, autoCapitalize);
            foreach (var thought in brain.Thoughts.Where(t => thoughtIds.Contains(t.Id) && !t.TagIds.Contains(tag.Id))) thought.TagIds.Add(tag.Id);
            return 0;
        });
        _undoItems.Add(new UndoItem("Add Tag"));
        return Task.CompletedTask;
    }

    private static Thought FindOrAdd(BrainRecord brain, string name, ThoughtKind kind, bool autoCapitalize)
    {
        if (autoCapitalize && name.Length > 0) name = char.ToUpperInvariant(name[0]) + name[1..];
        var found = brain.Thoughts.FirstOrDefault(t => t.Kind == kind && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (found != null) return found;
        var made = new Thought { Id = Guid.NewGuid(), Name = name, Kind = kind };
        brain.Thoughts.Add(made);
        return made;
    }

    /// <summary>The changes made through this context, last one last.</summary>
    public Task<UndoRedoStack> GetUndoRedoStackAsync() => Task.FromResult(new UndoRedoStack(_undoItems.ToList(), new List<UndoItem>()));

    public Task<ItemResponse<List<Attachment>>> GetTopLevelAttachmentsAsync(Guid sourceId, Attachment.EntityType entityType, bool includeIcons)
    {
        var attachments = (Load(_directory) ?? Brain).Attachments.Where(a => a.SourceId == sourceId && (includeIcons || a.Type != AttachmentType.Icon)).ToList();
        return Task.FromResult(new ItemResponse<List<Attachment>> { Success = true, Item = attachments });
    }

    /// <summary>The attachment's file in the brain folder, when it is there.</summary>
    public Task<BlobReadResponse> ReadAttachmentFileAsync(Guid attachmentId)
    {
        var attachment = (Load(_directory) ?? Brain).Attachments.FirstOrDefault(a => a.Id == attachmentId);
        var path = attachment == null ? null : new BrainFilePathResolver(_directory).ResolveAttachmentPath(attachment);
        return Task.FromResult(path != null && File.Exists(path) ? new BlobReadResponse { Stream = File.OpenRead(path), FilePath = path } : new BlobReadResponse());
    }

    /// <summary>The brain's settings (settings.json in its folder), else the defaults.</summary>
    public BrainSettings GetBrainDefaultSettings()
    {
        var path = Path.Combine(_directory, "settings.json");
        lock (BrainStore.WriteLock)
            return File.Exists(path) ? JsonSerializer.Deserialize<BrainSettings>(File.ReadAllText(path)) ?? new() : new();
    }

    private string NotePath(Guid thoughtId) => Path.Combine(_directory, thoughtId.ToString(), "Notes", "Notes.md");

    public Task<string> GetNoteMarkdownAsync(Guid thoughtId)
    {
        var path = NotePath(thoughtId);
        lock (BrainStore.WriteLock)
            return Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : string.Empty);
    }

    public Task AppendToNoteAsync(Guid thoughtId, string markdown)
    {
        if ((Load(_directory) ?? Brain).Thoughts.All(t => t.Id != thoughtId))
            throw new ArgumentException($"There is no thought {thoughtId} in this brain.");
        var path = NotePath(thoughtId);
        lock (BrainStore.WriteLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var existing = File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            File.WriteAllText(path, existing.Length == 0 || existing.EndsWith('\n') ? existing + markdown : existing + "\n" + markdown);
        }
        return Task.CompletedTask;
    }

    /// <summary>Thoughts whose name, then notes whose text, hold the query (any case).</summary>
    public async Task<List<BrainSearchResult>> SearchAsync(string query)
    {
        var brain = Load(_directory) ?? Brain;
        var results = brain.Thoughts.Where(t => t.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Select(t => new BrainSearchResult(t.Id, t.Name, "Thought")).ToList();
        foreach (var thought in brain.Thoughts)
        {
            if ((await GetNoteMarkdownAsync(thought.Id)).Contains(query, StringComparison.OrdinalIgnoreCase))
                results.Add(new BrainSearchResult(thought.Id, thought.Name, "Note"));
        }
        return results;
    }

    /// <summary>Writes a collection's definition (a new one for an empty id); returns its id.</summary>
    public Task<Guid> WriteCollectionAsync(Guid collectionId, string? name, string json)
    {
        if (collectionId == Guid.Empty)
            collectionId = Guid.NewGuid();
        WriteCollectionFile($"{collectionId}.json", JsonSerializer.Serialize(new { id = collectionId, name, definition = JsonDocument.Parse(json).RootElement }));
        return Task.FromResult(collectionId);
    }

    public Task WriteCollectionOverrideAsync(Guid collectionId, string json)
    {
        if (!File.Exists(Path.Combine(_directory, "collections", $"{collectionId}.json")))
            throw new ArgumentException($"There is no collection {collectionId} in this brain.");
        WriteCollectionFile($"{collectionId}.override.json", JsonDocument.Parse(json).RootElement.GetRawText());
        return Task.CompletedTask;
    }

    private void WriteCollectionFile(string name, string content)
    {
        var directory = Path.Combine(_directory, "collections");
        lock (BrainStore.WriteLock)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, name), content);
        }
    }
}

public record ThoughtGraph(Thought Thought, List<Thought> Tags);

public record ThoughtGraphResponse(ThoughtGraph Data);

public record UndoItem(string ActionName);

public record UndoRedoStack(List<UndoItem> UndoItems, List<UndoItem> RedoItems);
