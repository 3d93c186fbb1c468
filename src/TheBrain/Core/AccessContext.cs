namespace TheBrain.Core;

/// <summary>Who opens a brain: the user whose copy of the brain is used.</summary>
public class AccessContext
{
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
    public AccessType AccessType { get; set; } = AccessType.Owner;

    /// <summary>Whether this access reaches the thought (any thought of a brain one can open).</summary>
    public bool AllowsThought(Guid thoughtId) => AccessType != AccessType.None;
}

public enum AccessType
{
    None,
    Read,
    Write,
    Owner
}
