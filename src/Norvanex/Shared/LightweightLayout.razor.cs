/*
 * Provides a slim layout: a style block with scrollbar and icon-size rules, two Venus helper
 * components, and a wrapper around the page body. After the first render it starts global drop
 * prevention and then initialises the Venus keyboard module, awaiting each in turn.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Norvanex.Shared
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Venus;

    public class LightweightLayout : LayoutComponentBase
    {
        [Inject] private VenusJS VenusJS { get; set; } = null!;

        [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await JS.InvokeVoidAsync("startGlobalDropPrevention");
                await VenusJS.KeyboardJSInvokeVoidAsync("init");
            }
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "style");
            // The scrollbar CSS is requested with a null session, since this layout has no session
            // injected.
            __builder.AddContent(1, VulcanShared.Pages.PageContainer.GetScrollbarCss((VenusSession)null!));
            __builder.AddMarkupContent(2, "\n\t");
            // Icons default to 14px square, or 20px square from a 640px viewport width up. The
            // --tht-icon-size variables override either size.
            __builder.AddContent(3, "\n.tht-icon {\n    width: var(--tht-icon-size, 14px);\n    height: var(--tht-icon-size, 14px);\n    object-fit: cover;\n}\n@media (min-width: 640px) {\n    .tht-icon {\n        width: var(--tht-icon-size-sm, 20px);\n        height: var(--tht-icon-size-sm, 20px);\n    }\n}\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(4, "\n\n");
            __builder.OpenComponent<Venus.Controls.VenusProbe>(5);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n");
            __builder.OpenComponent<Venus.Controls.JSModuleHelperWidget>(7);
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\n\n");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "id", "content");
            // With display: contents the wrapper has no box of its own, so page content lays out
            // as if it sat directly in the parent while the content id stays findable.
            __builder.AddAttribute(11, "style", "display: contents");
            __builder.AddContent(12, Body);
            __builder.CloseElement();
        }
    }
}
