using TheBrain.Core;
using TheBrain.Core.FileSystem;
using TheBrain.Core.Model;

namespace TheBrain.Client;

/// <summary>
/// Attachments of light-synced brains are fetched on demand: a local copy older than the attachment is stale,
/// and an attachment is ready once its file is on this machine (no server here can send a missing one).
/// </summary>
public class LightSyncedBrainAttachmentHelper
{
    private readonly Guid _userId;
    private readonly IBrainFilePathResolverFactory _resolverFactory;

    private LightSyncedBrainAttachmentHelper(Guid userId, IBrainFilePathResolverFactory resolverFactory)
    {
        _userId = userId;
        _resolverFactory = resolverFactory;
    }

    public static bool IsLocalFileStale(Attachment attachment, string localFile)
        => attachment.ModificationDateTime > File.GetLastWriteTimeUtc(localFile);

    public Task<bool> BeginTakeActionOnAttachmentAsync(Attachment attachment, IProgress<double>? progress, bool userInitiated)
    {
        var resolver = _resolverFactory.CreateWithAccessContext(new AccessContext { UserId = _userId, BrainId = attachment.BrainId });
        return Task.FromResult(attachment.DoesLocalFileExist(resolver, out _, out _));
    }

    public class Factory
    {
        private readonly IBrainFilePathResolverFactory _resolverFactory;

        public Factory(IBrainFilePathResolverFactory resolverFactory)
        {
            _resolverFactory = resolverFactory;
        }

        public Task<LightSyncedBrainAttachmentHelper> CreateAsync(Guid userId)
            => Task.FromResult(new LightSyncedBrainAttachmentHelper(userId, _resolverFactory));
    }
}
