using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using TheBrain.Sys;
using VulcanShared;
using VulcanShared.Model;

namespace Venus.Controls.Menu;

/// <summary>The toolbar's brains list: the user's brains; a click asks to open the brain.</summary>
public class BrainsListMenu : ComponentBase
{
    [Inject] private BrainStore BrainStore { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-64 py-1 popup-window brains-list-menu");
        foreach (var brain in BrainStore.ListBrains(ClientInfo.UserId))
        {
            var route = Utils.GetBrainRoute(brain.Id);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "menu-item");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = route })));
            builder.AddContent(5, brain.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
