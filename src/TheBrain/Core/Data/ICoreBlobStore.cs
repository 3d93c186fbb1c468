using TheBrain.Core.Model;
using TheBrain.Core.Response;

namespace TheBrain.Core.Data;

public interface ICoreBlobStore
{
    Task<BlobReadResponse> ReadAttachmentAsync(AccessContext accessContext, Attachment attachment);
}
