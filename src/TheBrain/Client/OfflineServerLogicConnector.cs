using TheBrain.Core.Model;
using TheBrain.Core.Model.Api;
using TheBrain.Core.Response;

namespace TheBrain.Client;

/// <summary>Stand-in for the product's cloud server: answers every call as a server that can't be reached.</summary>
public class OfflineServerLogicConnector : IServerLogicConnector
{
    public Task<ItemResponse<string>> GetFrontEndBaseUrlAsync() => Task.FromResult(new ItemResponse<string> { Success = false });

    public Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId) => Task.FromResult(new BlobReadResponse());

    public Task<ItemResponse<UpdateInfo>> GetUpdateInfoAsync(DistributionChannel channel, string platform)
        => Task.FromResult(new ItemResponse<UpdateInfo> { Success = false });
}
