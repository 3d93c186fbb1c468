using TheBrain.Client;
using TheBrain.Core.Model;
using Venus;
using VulcanShared.Services;

namespace TheBrain.Core;

/// <summary>An item of brain data with an id.</summary>
public abstract class EntityBase
{
    public Guid Id { get; set; }
}

/// <summary>A thought of a brain: a plain thought, a thought type or a tag.</summary>
public class Thought : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public Guid? TypeId { get; set; }
    public List<Guid> TagIds { get; set; } = new();
    public ThoughtKind Kind { get; set; }
    public Color? BackgroundColor { get; set; }
    public Color? ForegroundColor { get; set; }

    public string CleanedUpName => Name.Trim();
    public Color? CachedBackgroundColor => BackgroundColor;
    public Color? CachedForegroundColor => ForegroundColor;

    /// <summary>The thought's icon: an Icon attachment of the thought.</summary>
    public ImageRequest IconImageRequest => new(ImageRequestType.AttachmentIcon, null, Id, null);

    public ImageRequest GetIconRequest(BrainSettings? settings) => IconImageRequest;

    public uint GetEffectiveTextColor(BrainSettings? settings) => Argb(ForegroundColor ?? settings?.Colors.ThoughtText);

    public uint GetEffectiveBackgroundColor(BrainSettings? settings) => Argb(BackgroundColor ?? settings?.Colors.ThoughtBackground);

    private static uint Argb(Color? c) => c == null ? 0 : (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;
}
