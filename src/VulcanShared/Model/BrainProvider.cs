using System.Collections.Concurrent;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;

namespace VulcanShared.Model;

/// <summary>Finds the brains a user can open.</summary>
public class BrainProvider
{
    private readonly ConcurrentDictionary<(Guid UserId, Guid BrainId), ExtendedBrainInfo> _brains = new();
    private readonly BrainStore _brainStore;

    public BrainProvider(BrainStore brainStore)
    {
        _brainStore = brainStore;
    }

    /// <summary>Makes a brain known to this provider (as the brain store lists it).</summary>
    public void AddBrain(Guid userId, ExtendedBrainInfo brain)
    {
        brain.AccessContext ??= new AccessContext();
        brain.AccessContext.UserId = userId;
        brain.AccessContext.BrainId = brain.Id;
        _brains[(userId, brain.Id)] = brain;
    }

    /// <summary>The brain, or null if the user has no such brain (any more); with no user (an older layout), any user's.</summary>
    public Task<ExtendedBrainInfo> TryGetBrainAsync(Guid userId, Guid brainId, AccessContext? accessContext = null) =>
        Task.FromResult(userId == Guid.Empty
            ? _brains.Values.FirstOrDefault(brain => brain.Id == brainId)
            : _brains.TryGetValue((userId, brainId), out var brain) ? brain : null);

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
