using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace VulcanShared.Model;

/// <summary>Finds the brains a user can open.</summary>
public class BrainProvider
{
    private readonly BrainStore _brainStore;
    private readonly CoreConfiguration _configuration;

    public BrainProvider(BrainStore brainStore, CoreConfiguration configuration)
    {
        _brainStore = brainStore;
        _configuration = configuration;
    }

    /// <summary>Fetches the user's remote brains from the cloud server: with no server to reach there are none to add.</summary>
    public Task PopulateCacheWithRemoteBrainsAsync(Guid userId) => Task.CompletedTask;

    /// <summary>
    /// The brain as the brain store keeps it, or null if the user has no such brain (any more); with no user
    /// (a tab saved by an older run), whichever user's brain it is.
    /// </summary>
    public Task<ExtendedBrainInfo> TryGetBrainAsync(Guid userId, Guid brainId, AccessContext? accessContext = null)
    {
        var owners = userId != Guid.Empty ? new[] { userId }
            : Directory.Exists(_configuration.BrainDataDirectory)
                ? Directory.GetDirectories(_configuration.BrainDataDirectory).Select(d => Guid.TryParse(Path.GetFileName(d), out var id) ? id : Guid.Empty)
                    .Where(id => id != Guid.Empty).ToArray()
                : Array.Empty<Guid>();
        foreach (var owner in owners)
        {
            if (_brainStore.TryOpen(brainId, owner) is { } context)
                return Task.FromResult(new ExtendedBrainInfo
                {
                    Id = context.BrainId,
                    Name = context.Brain.Name,
                    AccessContext = new AccessContext { UserId = owner, BrainId = context.BrainId },
                });
        }
        return Task.FromResult<ExtendedBrainInfo>(null);
    }

    private Task<Attachment?> FindAttachmentAsync(Guid userId, Guid brainId, Func<Attachment, bool> match)
        => Task.FromResult(_brainStore.TryOpen(brainId, userId)?.Brain.Attachments.FirstOrDefault(match));

    /// <summary>The thought's image attachment of that name (its first image without one).</summary>
    public Task<Attachment?> GetAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid sourceId, string? path)
        => FindAttachmentAsync(userId, brainId, a => a.SourceId == sourceId
            && (path == null ? MimeTypes.MimeTypeMap.GetMimeType(a.Name).StartsWith("image/") : a.Name == path));

    public Task<Attachment?> GetAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid attachmentId)
        => FindAttachmentAsync(userId, brainId, a => a.Id == attachmentId);

    /// <summary>An image of an HTML note, by file name.</summary>
    public Task<Attachment?> GetAttachmentForHtmlNoteImageRequestAsync(Guid userId, Guid brainId, string filename)
        => FindAttachmentAsync(userId, brainId, a => a.Name == filename);

    /// <summary>The thought's icon: its attachment named icon.*.</summary>
    public Task<Attachment?> GetIconAttachmentForImageRequestAsync(Guid userId, Guid brainId, Guid sourceId)
        => FindAttachmentAsync(userId, brainId, a => a.SourceId == sourceId && Path.GetFileNameWithoutExtension(a.Name) == "icon");

    /// <summary>An image of the thought's markdown note, by file name.</summary>
    public Task<Attachment?> GetNamedMarkdownImageForImageRequestAsync(AccessContext accessContext, Guid sourceId, string filename)
        => FindAttachmentAsync(accessContext.UserId, accessContext.BrainId, a => a.SourceId == sourceId && a.Name == filename);
}
