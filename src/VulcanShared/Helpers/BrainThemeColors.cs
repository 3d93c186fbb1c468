using System.Text.Json;
using Venus;

namespace VulcanShared.Helpers;

/// <summary>A brain's theme colours as a page sends them (a JSON object of CSS variable to colour), applied to the window's page.</summary>
public class BrainThemeColors
{
    public Dictionary<string, string> Variables { get; init; } = new();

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

    public async Task ApplyAsync(VenusJS venusJS)
    {
        foreach (var (name, value) in Variables)
            await venusJS.DomUtilsInvokeVoidAsync("setCssVariable", name.StartsWith("--") ? name : "--" + name, value);
    }
}
