using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Controls.Dialogs;

/// <summary>The dialogs the circuit's HostedDialogService has open, each rendered as its content component.</summary>
public class HostedDialogs : ComponentBase
{
    [Inject] private HostedDialogService HostedDialogService { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var dialog in HostedDialogService.OpenDialogs)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "hosted-dialog");
            builder.OpenComponent<DynamicComponent>(2);
            builder.AddComponentParameter(3, nameof(DynamicComponent.Type), dialog.ContentType);
            builder.AddComponentParameter(4, nameof(DynamicComponent.Parameters), dialog.Parameters.ToDictionary(p => p.Key, p => p.Value));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
