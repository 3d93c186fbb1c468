using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;

namespace Venus.Controls;

/// <summary>A row of colour swatches for a brain (its tab colour); a click stores the colour with the brain and raises OnColorChanged.</summary>
public class BrainColorPickerControl : ComponentBase
{
    public static readonly string[] Colors = { "#e74c3c", "#e67e22", "#f1c40f", "#2ecc71", "#3498db", "#9b59b6", "#7f8c8d" };

    [Inject] private BrainStore BrainStore { get; set; } = null!;

    [Parameter] public Guid BrainId { get; set; }
    [Parameter] public Guid UserId { get; set; }
    [Parameter] public EventCallback OnColorChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brain-color-picker flex gap-1 px-2 py-1");
        foreach (var color in Colors.Prepend(""))
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "brain-color-swatch w-4 h-4 rounded-full");
            builder.AddAttribute(4, "style", color.Length == 0 ? "border:1px solid #888" : $"background:{color}");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, async () =>
            {
                BrainStore.SetBrainColor(UserId, BrainId, color.Length == 0 ? null : color);
                await OnColorChanged.InvokeAsync();
            }));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
