namespace VulcanShared.Model;

/// <summary>Where the icons of brains are served.</summary>
public class BrainIconManager
{
    public string GetBrainThumbnailPath(Guid brainId, Guid userId) => $"/brain-icon/{userId}/{brainId}";
}
