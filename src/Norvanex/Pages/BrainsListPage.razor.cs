/*
 * Shows the shared brains list inside NorvanexContainer, always hiding featured public brains and
 * passing through an optional status renderer. Both child components are captured as references
 * while rendering. After the first render, the list is handed to the container as its page
 * context, and the container is told that the page has settled and may open windows.
 */
#pragma warning disable CS8618 // Non-nullable field is uninitialized

using Microsoft.AspNetCore.Components;
using TheBrain.Client;

namespace Norvanex.Pages
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Venus;

    public class BrainsListPage : VenusComponentBase
    {
        /// <summary>
        /// Supplied by whoever renders this page and forwarded unchanged to the shared list for
        /// each brain's status area.
        /// </summary>
        [Parameter]
        public RenderFragment<ExtendedBrainInfo>? BrainStatusCustomRenderFragment { get; set; }

        private NorvanexContainer _norvanexContainer;

        private VulcanShared.Pages.BrainsListPage _brainsListPage;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<NorvanexContainer>(0);
            __builder.AddAttribute(1, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<VulcanShared.Pages.BrainsListPage>(2);
                __builder2.AddComponentParameter(3, "HideFeaturedPublicBrains", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder2.AddComponentParameter(4, "BrainStatusCustomRenderFragment", (object)BrainStatusCustomRenderFragment);
                // Navigation to a brain requested by the list is handled by the container's
                // HandleNavigateToBrainAsync, through an EventCallback whose receiver is this
                // page.
                __builder2.AddComponentParameter(5, "OnNavigateToBrain", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<VulcanShared.NavigateToBrainEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<VulcanShared.NavigateToBrainEventArgs>(this, _norvanexContainer.HandleNavigateToBrainAsync)));
                __builder2.AddComponentReferenceCapture(6, (Action<object>)(__value => _brainsListPage = (VulcanShared.Pages.BrainsListPage)__value));
                __builder2.CloseComponent();
            }));
            __builder.AddComponentReferenceCapture(7, (Action<object>)(__value => _norvanexContainer = (NorvanexContainer)__value));
            __builder.CloseComponent();
        }

        /// <summary>
        /// Runs the container hand-off once, on the first render, after both reference fields have
        /// been filled by the captures in BuildRenderTree.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
            {
                _norvanexContainer.SetPageContext(_brainsListPage);
                _norvanexContainer.NotifyInitialPageSettled();
                _norvanexContainer.NotifyPageCanOpenWindows();
            }
        }
    }
}
