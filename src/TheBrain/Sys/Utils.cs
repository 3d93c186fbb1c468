namespace TheBrain.Sys;

public static class Utils
{
    /// <summary>The app route of a brain (and thought, or event); the brains list when there is no brain.</summary>
    public static string GetBrainRoute(Guid brainId, Guid thoughtId = default, Guid eventId = default)
    {
        if (brainId == Guid.Empty) return "/brains";
        if (eventId != Guid.Empty) return $"/brain/{brainId}/event/{eventId}";
        return thoughtId == Guid.Empty ? $"/brain/{brainId}" : $"/brain/{brainId}/{thoughtId}";
    }
}
