using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Dialogs;

/// <summary>The alert of the circuit's VenusSession: title, message and a button for each answer.</summary>
public class AlertAndStatusDialog : ComponentBase, IDisposable
{
    [Inject] private VenusSession VenusSession { get; set; } = null!;
    [Inject] private VulcanShared.Services.ICrossCircuitOverlayService Overlays { get; set; } = null!;

    protected override void OnInitialized() => VenusSession.AlertChanged += Refresh;

    /// <summary>Shows the alert, and blocks the window's toolbar while it is open.</summary>
    private void Refresh()
    {
        if (VenusSession.HasAlertDialog) Overlays.NotifyOverlayShowing("alert", false);
        else Overlays.NotifyOverlayHiding("alert");
        InvokeAsync(StateHasChanged);
    }

    public void Dispose() => VenusSession.AlertChanged -= Refresh;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (VenusSession.Alert is not { } alert) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert-dialog");
        builder.AddAttribute(2, "role", "alertdialog");
        builder.OpenElement(3, "h2");
        builder.AddContent(4, alert.Title);
        builder.CloseElement();
        builder.OpenElement(5, "p");
        builder.AddContent(6, alert.Message);
        builder.CloseElement();
        for (var i = 0; i < alert.Buttons.Length; i++)
        {
            var index = i;
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => VenusSession.AnswerAlertAsync(index)));
            builder.AddContent(9, alert.Buttons[i]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
