using System.Text.Json;
using Venus;

namespace VulcanShared.Helpers;

/// <summary>
/// A brain theme's colours as the app's CSS variables (name to value), as a brain page's content area theme
/// or a window's "apply-brain-theme" message carries them in JSON, with whether the theme is dark.
/// </summary>
public class BrainThemeColors
{
    public bool IsDark { get; init; }
    public Dictionary<string, string> Vars { get; init; } = new();

    public static BrainThemeColors From(string theme) =>
        TryParse(theme, out var colors) ? colors! : new BrainThemeColors();

    public static bool TryParse(string? json, out BrainThemeColors? colors)
    {
        colors = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            colors = JsonSerializer.Deserialize<BrainThemeColors>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
        }
        return colors != null;
    }

    /// <summary>Sets the CSS variables on the page; following dark also switches the page's dark mode to the theme's.</summary>
    public async Task ApplyAsync(VenusJS venusJS, bool followDark = true)
    {
        await venusJS.VenusUtilsInvokeVoidAsync("setAppCssVars", Vars, followDark ? IsDark : null);
    }
}
