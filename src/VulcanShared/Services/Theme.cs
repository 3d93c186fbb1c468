namespace VulcanShared.Services;

/// <summary>A brain's page theme colours, as the host colours its title bars from them.</summary>
public class Theme
{
    public ThemeColor BackgroundColor { get; set; } = new(255, 255, 255);
    public ThemeColor TextColor { get; set; } = new(0, 0, 0);
}

public readonly record struct ThemeColor(byte Red, byte Green, byte Blue);
