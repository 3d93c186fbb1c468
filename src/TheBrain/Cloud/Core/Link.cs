using TheBrain.Core.Model;

namespace TheBrain.Cloud.Core;

/// <summary>A link between two thoughts, or a link type (a named link style).</summary>
public class Link
{
    public Guid Id { get; set; }
    public Guid? TypeId { get; set; }
    public string Name { get; set; } = "";
    public string CleanedUpName => Name.Trim();
    public Color? Color { get; set; }
    public Color? CachedColor => Color;
}
