using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Norvanex.Services;

namespace VulcanShared.Controls;

/// <summary>Shown when the app could not start by itself: says why, and tries again, relaunching once nothing blocks the start.</summary>
public class NotStartedControl : ComponentBase
{
    [Inject] private ElectronStartup Startup { get; set; } = null!;

    private bool _retrying;

    private string Reason =>
        Startup.AnotherInstanceIsRunning ? "Norvanex is already running with this data folder. Quit it, then try again."
        : Startup.AppIsExpired ? "This version of Norvanex has expired. Install the latest version to go on using it."
        : Startup.IsVersionBlocked ? Startup.BlockedRule?.Message ?? "This version of Norvanex can no longer be used. Install the latest version to go on using it."
        : $"The {Startup.ChannelDecision.Channel} release channel is closed to this version of Norvanex.";

    private async Task RetryAsync()
    {
        _retrying = true;
        if (Startup.IsVersionBlocked) await Startup.RecheckVersionBlockAsync();
        if (Startup.IsChannelBlocked) await Startup.RecheckChannelBlockAsync();
        await Startup.StartAsync(); // relaunches the app once nothing blocks its start
        _retrying = false;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "not-started p-8");
        builder.AddMarkupContent(2, "<h1>Norvanex could not start</h1>");
        builder.OpenElement(3, "p");
        builder.AddAttribute(4, "class", "reason");
        builder.AddContent(5, Reason);
        builder.CloseElement();
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "retry");
        builder.AddAttribute(8, "disabled", _retrying);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, RetryAsync));
        builder.AddContent(10, "Try Again");
        builder.CloseElement();
        builder.CloseElement();
    }
}
