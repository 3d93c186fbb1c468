using TheBrain.Core.Model;
using TheBrain.Core.Model.Api;
using TheBrain.Core.Response;

namespace TheBrain.Client;

/// <summary>A user's connection to the server side of the app's logic.</summary>
public interface IServerLogicConnector
{
    /// <summary>The address of the web client that links to thoughts open in.</summary>
    Task<ItemResponse<string>> GetFrontEndBaseUrlAsync();

    /// <summary>The brain's thumbnail as the server has it.</summary>
    Task<BlobReadResponse> GetBrainThumbnailAsync(Guid brainId);

    /// <summary>The latest release of a channel for this platform.</summary>
    Task<ItemResponse<UpdateInfo>> GetUpdateInfoAsync(DistributionChannel channel, string platform);
}
