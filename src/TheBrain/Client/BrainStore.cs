using System.IO.Compression;
using System.Text.Json;
using TheBrain.Core;

namespace TheBrain.Client;

/// <summary>
/// Keeps each user's brains as folders under the brain data directory: {user}/{brain}/brain.json holds the
/// brain's thoughts and links, {thought}/Notes/Notes.md a thought's note, collections/ its collections.
/// </summary>
public class BrainStore : Orion.Shared.Controllers.IOrionBrainStore
{
    internal const string BrainFileName = "brain.json";
    internal static readonly object WriteLock = new();
    private readonly CoreConfiguration _configuration;

    public BrainStore(CoreConfiguration configuration)
    {
        _configuration = configuration;
    }

    private string UserDirectory(Guid userId) => Path.Combine(_configuration.BrainDataDirectory, userId.ToString());

    public Task<Guid> CreateBrainAsync(Guid userId, string name, Guid? brainId = null)
    {
        var home = new Thought { Id = Guid.NewGuid(), Name = name };
        var brain = new BrainRecord { Id = brainId ?? Guid.NewGuid(), Name = name, UserId = userId, HomeThoughtId = home.Id, Thoughts = { home } };
        var directory = Path.Combine(UserDirectory(userId), brain.Id.ToString());
        Directory.CreateDirectory(directory);
        BrainContext.Save(directory, brain);
        return Task.FromResult(brain.Id);
    }

    /// <summary>Unpacks a brain archive (a zip of a brain folder) as a new brain of the user.</summary>
    public Task<Guid> ImportBrainArchiveAsync(Guid userId, string archivePath)
    {
        var brainId = Guid.NewGuid();
        var directory = Path.Combine(UserDirectory(userId), brainId.ToString());
        ZipFile.ExtractToDirectory(archivePath, directory);
        var brain = BrainContext.Load(directory)
            ?? throw new InvalidDataException($"{Path.GetFileName(archivePath)} holds no {BrainFileName}.");
        brain.Id = brainId;
        brain.UserId = userId;
        brain.Attachments.ForEach(a => a.BrainId = brainId);
        BrainContext.Save(directory, brain);
        return Task.FromResult(brainId);
    }

    public Task DeleteBrainAsync(Guid userId, Guid brainId)
    {
        var directory = Path.Combine(UserDirectory(userId), brainId.ToString());
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException($"There is no brain {brainId}.");
        Directory.Delete(directory, true);
        return Task.CompletedTask;
    }

    /// <summary>The user's brains, by name.</summary>
    public List<BrainRecord> ListBrains(Guid userId)
    {
        var directory = UserDirectory(userId);
        if (!Directory.Exists(directory)) return new();
        return Directory.GetDirectories(directory).Select(BrainContext.Load).OfType<BrainRecord>().OrderBy(b => b.Name).ToList();
    }

    IEnumerable<object> Orion.Shared.Controllers.IOrionBrainStore.ListBrains(Guid userId) =>
        ListBrains(userId).Select(b => new { b.Id, b.Name, b.HomeThoughtId });

    /// <summary>Sets the brain's colour (none for null).</summary>
    public void SetBrainColor(Guid userId, Guid brainId, string? color)
    {
        var directory = Path.Combine(UserDirectory(userId), brainId.ToString());
        lock (WriteLock)
        {
            var brain = BrainContext.Load(directory) ?? throw new DirectoryNotFoundException($"There is no brain {brainId}.");
            brain.Color = color;
            BrainContext.Save(directory, brain);
        }
    }

    /// <summary>The brain, if the user has it.</summary>
    public BrainContext? TryOpen(Guid brainId, Guid userId)
    {
        var directory = Path.Combine(UserDirectory(userId), brainId.ToString());
        return BrainContext.Load(directory) is { } brain ? new BrainContext(directory, brain) : null;
    }
}

/// <summary>The brain file: the brain, its thoughts and its links.</summary>
public class BrainRecord
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public Guid HomeThoughtId { get; set; }
    public string? Color { get; set; }
    public List<Thought> Thoughts { get; set; } = new();
    public List<BrainLink> Links { get; set; } = new();
    public List<TheBrain.Core.Model.Attachment> Attachments { get; set; } = new();
    public List<TheBrain.Cloud.Core.Link> LinkTypes { get; set; } = new();
    public List<Guid> PinnedThoughtIds { get; set; } = new();
}

public record BrainLink(Guid Id, Guid ThoughtIdA, Guid ThoughtIdB, TheBrain.Core.Model.LinkRelation Relation);

public record BrainSearchResult(Guid SourceId, string Name, string EntityType);

public record ThoughtResult(Thought? Thought, List<Thought> LinkedThoughts);
