using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>Shown when the app could not start by itself: says so and points to the log.</summary>
public class NotStartedControl : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "not-started p-8");
        builder.AddMarkupContent(2, "<h1>Norvanex could not start</h1><p>Something it needs at start-up is missing or could not be read. The log in the application data folder says what.</p>");
        builder.CloseElement();
    }
}
