using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;

namespace Venus.Demo;

/// <summary>The Venus component demo: shows the logo and a popover that opens on a click.</summary>
public class VenusDemoComponent : ComponentBase
{
    private Popover? _popover;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "venus-demo p-4");
        builder.OpenComponent<WelreLioLogo>(2);
        builder.CloseComponent();
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "show-popover");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => _popover?.Show(40, 80)));
        builder.AddContent(6, "Show popover");
        builder.CloseElement();
        builder.OpenComponent<Popover>(7);
        builder.AddComponentParameter(8, nameof(Popover.ChildContent), (RenderFragment)(b => b.AddContent(0, "A Venus popover")));
        builder.AddComponentReferenceCapture(9, p => _popover = (Popover)p);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
