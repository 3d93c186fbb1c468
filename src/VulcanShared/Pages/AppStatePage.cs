using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Pages;

/// <summary>Shows the running app's state (windows, tabs, active brain and thought) as JSON.</summary>
public class AppStatePage : ComponentBase
{
    [Inject] private IAppStateManager AppStateManager { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "pre");
        builder.AddAttribute(1, "class", "app-state");
        builder.AddContent(2, JsonSerializer.Serialize(AppStateManager.GetAppState(), new JsonSerializerOptions { WriteIndented = true }));
        builder.CloseElement();
    }
}
