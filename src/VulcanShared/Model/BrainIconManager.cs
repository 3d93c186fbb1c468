using TheBrain.Client;

namespace VulcanShared.Model;

/// <summary>Where the icons of brains are served: the asset server's brain thumbnails.</summary>
public class BrainIconManager(VulcanConfiguration configuration)
{
    public string GetBrainThumbnailPath(Guid brainId, Guid userId) => $"{configuration.ResourcePrefix.TrimEnd('/')}/brain-thumb/{brainId}/{userId}";
}
