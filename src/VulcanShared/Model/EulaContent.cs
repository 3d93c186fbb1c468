using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;

namespace VulcanShared.Model;

/// <summary>The licence agreement as dialog content: read only, or to accept or decline.</summary>
public class EulaContent : ComponentBase
{
    [Parameter] public bool ForAcceptance { get; set; }
    /// <summary>The dialog's window, which the answer closes; in the page, the request it answers.</summary>
    [CascadingParameter] public Venus.Controls.Dialogs.IDialogHost? Host { get; set; }
    [CascadingParameter] public HostedDialogRequest? Request { get; set; }

    /// <summary>Shows the agreement to accept; true when the user accepted it.</summary>
    public static async Task<bool> ShowForAcceptanceAsync(HostedDialogService hostedDialogs) =>
        await hostedDialogs.ShowAsync<EulaContent>(new Dictionary<string, object?> { [nameof(ForAcceptance)] = true }) is true;

    public static Task ShowViewerAsync(HostedDialogService hostedDialogs) => hostedDialogs.ShowAsync<EulaContent>();

    private void Answer(bool accepted)
    {
        if (Host != null) Host.Close(accepted);
        else Request?.Complete(accepted);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "eula p-4");
        builder.AddMarkupContent(2, "<h2>End User License Agreement</h2><p>Use of this software is subject to the licence agreement.</p>");
        if (ForAcceptance)
        {
            foreach (var (seq, label, accepted) in new[] { (3, "Accept", true), (6, "Decline", false) })
            {
                builder.OpenElement(seq, "button");
                builder.AddAttribute(seq + 1, "onclick", EventCallback.Factory.Create(this, () => Answer(accepted)));
                builder.AddContent(seq + 2, label);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
