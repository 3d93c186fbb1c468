/*
 * Serves /close with an empty full-screen div that shows the surface background inside
 * NorvanexContainer.
 */
using Microsoft.AspNetCore.Components;

namespace Norvanex.Pages
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;

    [Route("/close")]
    public class ClosePage : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<NorvanexContainer>(0);
            __builder.AddAttribute(1, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                // The div carries no content; its classes alone give it the full-screen size and
                // the surface-2 background.
                __builder2.AddMarkupContent(2, "<div class=\"bg-vapp-surface-2 h-screen w-screen\"></div>");
            }));
            __builder.CloseComponent();
        }
    }
}
