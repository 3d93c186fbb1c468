/*
 * Wraps the shared welcome page in the Norvanex container. Navigation requests go to the
 * container's handler, and a successful login stores the user id in the app state settings.
 * References to both components are captured during rendering. After the first render they are
 * linked by handing the welcome page to the container as its page context.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared;
using VulcanShared.Pages;

namespace Norvanex.Pages;

public class WelcomePage : ComponentBase
{
    NorvanexContainer? _norvanexContainer;
    VulcanShared.Pages.WelcomePage? _welcomePage;
    [Inject] Deku.Services.DekuStateManager DekuStateManager { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NorvanexContainer>(0);
        builder.AddAttribute(1, "PageFragment", (RenderFragment)((builder2) => {
            builder2.OpenComponent<VulcanShared.Pages.WelcomePage>(2);
            // The callback is created from the captured container reference when this fragment
            // renders. It relies on that reference having been assigned by then.
            builder2.AddComponentParameter(3, "OnNavigateToBrain", (object?)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<VulcanShared.NavigateToBrainEventArgs>(this, _norvanexContainer!.HandleNavigateToBrainAsync));
            builder2.AddComponentParameter(4, "OnSuccessfulLogin", (Action<Guid>)SuccessfulLoginHandler);
            builder2.AddComponentReferenceCapture(5, (__value) => {
#pragma warning disable CSE0001
                _welcomePage = (VulcanShared.Pages.WelcomePage?)__value;
#pragma warning restore CSE0001
            });
            builder2.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(6, (__value) => {
            _norvanexContainer = (NorvanexContainer?)__value;
        });
        builder.CloseComponent();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // Runs only once, after the first render, when both reference captures have been
            // filled.
            _norvanexContainer!.SetPageContext(_welcomePage!);
        }
    }

    private void SuccessfulLoginHandler(Guid userId)
    {
        // Remembers which user logged in last, in the shared app state settings.
        DekuStateManager.AppStateSettings.LastUserId = userId;
    }
}
