using System.Text.Json;
using TheBrain.Core;
using TheBrain.Core.Model;
using Venus;

namespace TheBrain.Client;

/// <summary>One open brain of the BrainStore: reads and changes its thoughts, links, notes and collections.</summary>
public class BrainContext
{
    private readonly string _directory;

    internal BrainContext(string directory, BrainRecord brain)
    {
        _directory = directory;
        Brain = brain;
    }

    public BrainRecord Brain { get; private set; }
    public Guid BrainId => Brain.Id;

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
