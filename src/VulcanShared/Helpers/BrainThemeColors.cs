using System.Text.Json;
using Venus;

namespace VulcanShared.Helpers;

/// <summary>A brain's theme colours as a page sends them (a JSON object of CSS variable to colour), applied to the window's page.</summary>
public class BrainThemeColors
{
    public Dictionary<string, string> Variables { get; init; } = new();

    /// <summary>Whether the theme is dark, as its "isDark" entry says.</summary>
    public bool IsDark => Variables.TryGetValue("isDark", out var dark) && dark == "true";

    /// <summary>The colours of a page's content area theme (JSON as above); none when it has no theme.</summary>
    public static BrainThemeColors From(string? theme) => TryParse(theme, out var colors) ? colors! : new BrainThemeColors();

    public static bool TryParse(string? json, out BrainThemeColors? colors)
    {
        colors = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var variables = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (variables == null || variables.Count == 0) return false;
            colors = new BrainThemeColors { Variables = variables };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Applies the colours; following dark also switches the page's dark mode to the theme's.</summary>
    public async Task ApplyAsync(VenusJS venusJS, bool followDark)
    {
        await ApplyAsync(venusJS);
        if (followDark) await venusJS.VenusUtilsInvokeVoidAsync("setIsDark", IsDark);
    }

    public async Task ApplyAsync(VenusJS venusJS)
    {
        foreach (var (name, value) in Variables.Where(v => v.Key != "isDark"))
            await venusJS.DomUtilsInvokeVoidAsync("setCssVariable", name.StartsWith("--") ? name : "--" + name, value);
    }
}
