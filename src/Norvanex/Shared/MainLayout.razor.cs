/*
 * Lays out pages under a fixed header. The JS module helper widget comes first, then a main-layout
 * div holding a static header and a main element that renders the routed page body.
 */
using Microsoft.AspNetCore.Components;

namespace Norvanex.Shared
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Venus;

    public class MainLayout : LayoutComponentBase
    {
        [Inject] private VenusSession VenusSession { get; set; } = null!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Venus.Controls.JSModuleHelperWidget>(0);
            __builder.CloseComponent();
            __builder.AddMarkupContent(1, "\n\n");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "main-layout");
            // The header is static markup with no bindings, so it stays the same on every page.
            __builder.AddMarkupContent(4, "<header class=\"header\"><h1>WelreLio</h1></header>\n\n    ");
            __builder.OpenElement(5, "main");
            __builder.AddAttribute(6, "class", "content");
            __builder.AddContent(7, Body);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
