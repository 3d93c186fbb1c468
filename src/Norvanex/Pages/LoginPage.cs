/*
 * Shows the shared login page inside a NorvanexContainer and connects the two. It hands the
 * container a fragment that draws a channel sign-in notice, then the shared login page, whose
 * brain-navigation callback goes to the container. The container instance is captured by reference
 * when rendered. After the first render it is told that the page has settled and may open windows.
 */
using VulcanShared;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;
using VulcanShared.Pages.UserPreferences;
using VulcanShared.Pages.Root;
using VulcanShared.Model;
using VulcanShared.Services;
using TheBrain.Client;
using TheBrain.Client.Updates;
using TheBrain.Client.Model;
using TheBrain.Cloud.Core;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Norvanex.Pages
{
    [Route("/login")]
    [Route("/forgot-password")]
    public class LoginPage : ComponentBase
    {
        NorvanexContainer _norvanexContainer;

        RenderFragment Page => pageBuilder =>
                               {
                                   pageBuilder.OpenComponent<Deku.Services.Controls.ChannelSignInNotice>(0);
                                   pageBuilder.CloseComponent();

                                   pageBuilder.OpenComponent<VulcanShared.Pages.LoginPage>(1);
                                   // The fragment lambda runs when the container renders it, so
                                   // this reads the captured container field at that moment, not
                                   // when the property is defined.
                                   pageBuilder.AddComponentParameter(2, "OnNavigateToBrain",
                                       EventCallback.Factory.Create<NavigateToBrainEventArgs>(this, _norvanexContainer.HandleNavigateToBrainAsync));
                                   pageBuilder.CloseComponent();
                               };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<NorvanexContainer>(0);
            builder.AddAttribute(1, "PageFragment", Page);
            // Keeps the rendered container instance so both the fragment and OnAfterRender can
            // reach it.
            builder.AddComponentReferenceCapture(2, value => _norvanexContainer = (NorvanexContainer)value);
            builder.CloseComponent();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // Sends the two notifications on the first render only, and the null-conditional calls
            // skip them if no container reference has been captured.
            if (firstRender)
            {
                // Signal fallback only; the sign-in flow will move this to the post-sign-in settled point.
                _norvanexContainer?.NotifyInitialPageSettled();
                // Startup intents respect gating; manual login flows use OpenOrCreateBrainWindow directly.
                _norvanexContainer?.NotifyPageCanOpenWindows();
            }
        }
    }
}
