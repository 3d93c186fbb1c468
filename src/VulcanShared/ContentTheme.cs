using System.Globalization;

namespace VulcanShared;

/// <summary>The colours a note's content area is drawn in.</summary>
public sealed class ContentTheme
{
    public string BackgroundColor { get; set; } = "#FFFFFF";
    public string TextColor { get; set; } = "#202020";
    public string LinkColor { get; set; } = "#1A5FB4";

    public ContentTheme Clone() => (ContentTheme)MemberwiseClone();

    /// <summary>Paper is white: a light text colour (of a dark theme) becomes black, and links a dark blue.</summary>
    public void ModifyColorsForPrint()
    {
        BackgroundColor = "#FFFFFF";
        if (Luminance(TextColor) > 0.5) TextColor = "#000000";
        if (Luminance(LinkColor) > 0.5) LinkColor = "#1A5FB4";
    }

    private static double Luminance(string hex)
    {
        var rgb = int.TryParse(hex.TrimStart('#'), NumberStyles.HexNumber, null, out var value) ? value : 0;
        return (0.299 * (rgb >> 16 & 255) + 0.587 * (rgb >> 8 & 255) + 0.114 * (rgb & 255)) / 255;
    }
}
