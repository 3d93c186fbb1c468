/*
 * Routes "/brains" and renders exactly one screen, chosen from startup state and then account
 * state. It shows a splash while startup runs, a not-started view when startup needs help, a
 * failure view carrying the startup exception, and otherwise the brains list or the welcome page.
 * Initialize subscribes to startup completion and to account changes for this client, each only
 * triggering a rerender. Dispose removes both handlers. The brains list receives a fragment that
 * draws an icon-only sync button for each brain.
 */
using Deku.Services.Controls;
using Norvanex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared;
using VulcanShared.Controls;
using VulcanShared.Model;
using TheBrain.Client;
using TheBrain.Core;
using Venus;

namespace Norvanex.Pages;

[Route("/brains")]
public class RootPage : VenusComponentBase, IDisposable
{
    [Inject] EventBus EventBus { get; set; } = null!;
    [Inject] IDeviceSettings DeviceSettings { get; set; } = default!;
    [Inject] VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] ElectronStartup Startup { get; set; } = null!;

    private bool ShowNotStartedControl => Startup.NeedsHelpToStart;

    private RenderFragment<ExtendedBrainInfo> SyncButtonRenderFragment => (brainInfo) => __builder =>
    {
        // A null brain renders nothing, so that row's status slot stays empty.
        if (brainInfo == null) return;

        // Maps the hosting mode to an icon class, e.g. Cloud gives "fa-cloud". Any other status
        // yields an empty class.
        var faIconClass = brainInfo.BrainStatus == BrainStatus.Hosting ? "fa-computer-classic" :
                          brainInfo.BrainStatus == BrainStatus.SingleUser ? "fa-signal-stream" :
                          brainInfo.BrainStatus == BrainStatus.Cloud ? "fa-cloud" : "";

        __builder.OpenComponent<SyncButton>(21);
        __builder.AddComponentParameter(22, "FAIcon", faIconClass);
        __builder.AddComponentParameter(23, "BrainInfo", brainInfo);
        __builder.AddComponentParameter(24, "DisableUploadDownloadAlerts", true);
        __builder.AddComponentParameter(25, "PromptForUploadAndDownlod", true);
        __builder.AddComponentParameter(26, "DisplayMode", SyncButton.SyncButtonDisplayMode.FAIconOnly);
        __builder.CloseComponent();
    };

    protected override void Initialize()
    {
        // Both subscriptions are undone in Dispose with the same handler and ClientId. Without
        // that, the events would keep this page alive and keep rerendering it.
        Startup.OnStartupFinished += StartupFinishedHandler;
        EventBus.SubscribeToAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
    }

    private void StartupFinishedHandler(object? sender, EventArgs e)
    {
        // The event handler returns void, so the task from InvokeAsync is not awaited. The
        // rerender is still dispatched through the component's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    private async Task AccountChangedHandlerAsync(object? sender, AccountChangedEventArgs e)
    {
        await InvokeAsync(StateHasChanged);
        return;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // && binds tighter than ||. The splash shows while startup is unfinished and no help is
        // needed, or whenever localization for the not-started view is initializing, even if help
        // is needed.
        if (!Startup.IsStartupFinished && !ShowNotStartedControl ||
            Startup.IsInitializingLocalizationForNotStartedControl)
        {
            __builder.OpenComponent<LogoSplashScreen>(0);
            __builder.AddComponentParameter(1, "IsVisible", true);
            __builder.CloseComponent();
            return;
        }

        // Help is needed and startup has not succeeded. The injected scrollbar CSS and the
        // full-height div let the not-started view scroll on its own.
        if (!Startup.IsStartedSuccessfully && ShowNotStartedControl)
        {
            __builder.OpenElement(2, "style");
            __builder.AddContent(3, VulcanShared.Pages.PageContainer.GetScrollbarCss(null));
            __builder.AddMarkupContent(4, ";\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(5, "\n    ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "h-screen overflow-y-auto");
            __builder.OpenComponent<NotStartedControl>(8);
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        // Reached only when neither earlier branch returned.
        if (Startup.StartupFailed)
        {
            __builder.OpenElement(9, "style");
            __builder.AddContent(10, VulcanShared.Pages.PageContainer.GetScrollbarCss(null));
            __builder.AddMarkupContent(11, ";\n    ");
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\n    ");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "h-screen overflow-y-auto");
            __builder.OpenComponent<ShowExceptionWidget>(15);
            __builder.AddComponentParameter(16, "Title", "Startup Failed");
            __builder.AddComponentParameter(17, "Exception", Startup.StartupException);
            __builder.CloseComponent();
            __builder.CloseElement();
            return;
        }

        // The property pattern treats a null Account as not authenticated. Offline access shows
        // the brains list even without an account.
        if (ClientInfo.Account is { IsAuthenticated: true } || DeviceSettings.AllowOfflineAccess)
        {
            __builder.OpenComponent<BrainsListPage>(18);
            __builder.AddComponentParameter(19, "BrainStatusCustomRenderFragment", SyncButtonRenderFragment);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<WelcomePage>(20);
            __builder.CloseComponent();
        }
    }

    public void Dispose()
    {
        Startup.OnStartupFinished -= StartupFinishedHandler;
        EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
    }
}
