using System.Collections.Concurrent;
using TheBrain.Client;
using TheBrain.Core;

namespace VulcanShared.Model;

/// <summary>Finds the brains a user can open.</summary>
public class BrainProvider
{
    private readonly ConcurrentDictionary<(Guid UserId, Guid BrainId), ExtendedBrainInfo> _brains = new();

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
}
