/*
 * Makes the shared account-creation page reachable at two addresses. It wraps that page in
 * NorvanexContainer as the container's PageFragment and adds nothing of its own.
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
    using VulcanShared.Pages;

    /// <summary>
    /// Both routes map to this one component, so /create-account and /signup render identical
    /// content. Removing either attribute leaves the other address working.
    /// </summary>
    [Route("/create-account")]
    [Route("/signup")]
    public class CreateAccountPage : ComponentBase
    {
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<NorvanexContainer>(0);
            __builder.AddAttribute(1, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<VulcanShared.Pages.Account.CreateAccountPage>(2);
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
