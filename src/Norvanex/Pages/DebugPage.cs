/*
 * Serves the /debug route by rendering the shared VulcanShared debug page inside a
 * NorvanexContainer, which receives it as its PageFragment content.
 */
using VulcanShared.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Runtime.Versioning;
using VulcanShared;
namespace Norvanex.Pages
{
    [Route("/debug")]
    public class DebugPage : ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<NorvanexContainer>(0);
            // Sequence numbers stay fixed constants so Blazor's diffing can match frames between
            // renders.
            __builder.AddAttribute(1, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // The full name is required because this class is also DebugPage; unqualified, it
            // would resolve to itself and nest recursively.
            __builder2.OpenComponent<VulcanShared.Pages.DebugPage>(2);
            __builder2.CloseComponent();
        }
        ));
            __builder.CloseComponent();
        }
    }
}
