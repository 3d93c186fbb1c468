using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;

namespace VulcanShared.Controls.Dialogs;

/// <summary>The dialogs the circuit's HostedDialogService shows in the page, each rendered as its content component.</summary>
public class HostedDialogs : ComponentBase, IDisposable
{
    [Inject] private HostedDialogService HostedDialogService { get; set; } = null!;

    protected override void OnInitialized() => HostedDialogService.InPageDialogsChanged += OnInPageDialogsChanged;

    private void OnInPageDialogsChanged() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var dialog in HostedDialogService.InPageDialogs)
        {
            builder.OpenElement(0, "div");
            builder.SetKey(dialog);
            builder.AddAttribute(1, "class", "hosted-dialog");
            builder.OpenComponent<CascadingValue<HostedDialogRequest>>(2);
            builder.AddComponentParameter(3, "Value", dialog);
            builder.AddComponentParameter(4, "IsFixed", true);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<DynamicComponent>(6);
                content.AddComponentParameter(7, nameof(DynamicComponent.Type), dialog.ContentType);
                content.AddComponentParameter(8, nameof(DynamicComponent.Parameters), dialog.Parameters.ToDictionary(p => p.Key, p => p.Value));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    public void Dispose() => HostedDialogService.InPageDialogsChanged -= OnInPageDialogsChanged;
}
