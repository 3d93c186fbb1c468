namespace TheBrain.Core;

/// <summary>A thought of a brain.</summary>
public class Thought
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
