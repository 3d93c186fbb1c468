using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Venus.Controls;

/// <summary>Reads page facts through JS: whether the page prefers a dark colour scheme, which the session takes.</summary>
public class VenusProbe : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private VenusSession Session { get; set; } = null!;

    /// <summary>
    /// The result is stored in Session.IsDark, which raises IsDarkChanged when it differs, and then
    /// returned.
    /// </summary>
    public async Task<bool> GetIsDarkAsync() =>
        (Session.IsDark = await JS.InvokeAsync<bool>("eval", "window.matchMedia('(prefers-color-scheme: dark)').matches")).Value;
}
