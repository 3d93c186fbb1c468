using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls;

/// <summary>The product's logo: the mark, with the name beside it on wide screens (or always when asked).</summary>
public class WelreLioLogo : ComponentBase
{
    [Parameter] public bool ShowFullLogoOnNarrowScreens { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "welrelio-logo flex items-center gap-2");
        builder.AddMarkupContent(2, "<span class=\"logo-mark\">&#9673;</span>");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", ShowFullLogoOnNarrowScreens ? "logo-name" : "logo-name hidden sm:inline");
        builder.AddContent(5, "Norvanex");
        builder.CloseElement();
        builder.CloseElement();
    }
}
