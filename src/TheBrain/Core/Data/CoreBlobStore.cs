using TheBrain.Core.FileSystem;
using TheBrain.Core.Model;
using TheBrain.Core.Response;

namespace TheBrain.Core.Data;

/// <summary>Reads attachments from the brain folders on this machine.</summary>
public class CoreBlobStore : ICoreBlobStore
{
    private readonly IBrainFilePathResolverFactory _resolverFactory;

    public CoreBlobStore(IBrainFilePathResolverFactory resolverFactory)
    {
        _resolverFactory = resolverFactory;
    }

    public Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment)
    {
        var response = new BlobReadResponse();
        if (attachment.DoesLocalFileExist(_resolverFactory.CreateWithAccessContext(accessContext), out var localFile, out _))
        {
            response.FilePath = localFile;
            response.Stream = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        return Task.FromResult(response);
    }
}
