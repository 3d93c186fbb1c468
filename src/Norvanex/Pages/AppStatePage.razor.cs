/*
 * Serves /app-state by placing the shared VulcanShared app-state page inside a PageContainer. That
 * PageContainer is in turn the PageFragment content of NorvanexContainer, giving the page two
 * levels of wrapping.
 */
using Microsoft.AspNetCore.Components;

// ReSharper disable StringLiteralTypo
#pragma warning disable CS0169 // Remove unused private members

namespace Norvanex.Pages
{
    using Norvanex.Shared;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Venus;
    using VulcanShared.Pages;

    [Route("/app-state")]
    public class AppStatePage : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<NorvanexContainer>(0);
            __builder.AddAttribute(1, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<VulcanShared.Pages.PageContainer>(2);
                __builder2.AddAttribute(3, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    // The type is named in full because this class has the same name. An
                    // unqualified AppStatePage here would resolve to this routed page and render
                    // it inside itself.
                    __builder3.OpenComponent<VulcanShared.Pages.AppStatePage>(4);
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
