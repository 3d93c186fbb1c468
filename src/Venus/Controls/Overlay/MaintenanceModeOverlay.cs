using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Overlay;

/// <summary>Full-window overlay during maintenance: message and progress, then "complete" with an exit button.</summary>
public class MaintenanceModeOverlay : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public bool IsCompleted { get; set; }
    [Parameter] public string? Message { get; set; }
    [Parameter] public double ProgressValue { get; set; }
    [Parameter] public EventCallback OnExitClicked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "maintenance-overlay fixed inset-0 flex flex-col items-center justify-center");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "maintenance-message");
        builder.AddContent(4, Message);
        builder.CloseElement();
        if (IsCompleted)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "maintenance-exit");
            builder.AddAttribute(7, "onclick", OnExitClicked);
            builder.AddContent(8, "Exit");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(9, "progress");
            builder.AddAttribute(10, "max", "100");
            builder.AddAttribute(11, "value", ProgressValue.ToString(CultureInfo.InvariantCulture));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
