using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls;

/// <summary>Shows an exception under a title: its message and its stack trace.</summary>
public class ShowExceptionWidget : ComponentBase
{
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public Exception? Exception { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "show-exception p-8");
        builder.OpenElement(2, "h1");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.OpenElement(4, "p");
        builder.AddContent(5, Exception?.Message);
        builder.CloseElement();
        builder.OpenElement(6, "pre");
        builder.AddContent(7, Exception?.ToString());
        builder.CloseElement();
        builder.CloseElement();
    }
}
