namespace TheBrain.Core;

/// <summary>Who opens a brain: the user whose copy of the brain is used.</summary>
public class AccessContext
{
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
}
