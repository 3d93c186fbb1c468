namespace VulcanShared.Services;

/// <summary>A window's theme colours, as the title bar reads them.</summary>
public sealed class Theme
{
    public (byte Red, byte Green, byte Blue) BackgroundColor { get; init; }
    public (byte Red, byte Green, byte Blue) TextColor { get; init; }
}
