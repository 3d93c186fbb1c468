/*
 * Routes "/venus" to the demo component. The demo is nested as the page fragment of a page
 * container, which is itself the page fragment of the Norvanex container.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Demo;
using VulcanShared.Pages;

namespace Norvanex.Pages;

[Route("/venus")]
public class VenusDemoPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NorvanexContainer>(0);
        builder.AddAttribute(1, "PageFragment", (RenderFragment)((builder2) => {
            builder2.OpenComponent<PageContainer>(2);
            builder2.AddAttribute(3, "PageFragment", (RenderFragment)((builder3) => {
                builder3.OpenComponent<VenusDemoComponent>(4);
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
