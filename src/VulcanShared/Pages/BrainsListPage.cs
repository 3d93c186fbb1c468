using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using TheBrain.Sys;
using VulcanShared.Controls;
using VulcanShared.Model;

namespace VulcanShared.Pages;

/// <summary>The list of the user's brains; a click on one asks to open it. Each row shows the brain's status fragment.</summary>
public class BrainsListPage : ComponentBase, IPageContext
{
    [Inject] private BrainStore BrainStore { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private BrainsListPageLocator Locator { get; set; } = null!;
    [Inject] public VulcanShared.Controls.Dialogs.GeneralBrainDialogs GeneralBrainDialogs { get; set; } = null!;

    [Parameter] public bool HideFeaturedPublicBrains { get; set; }
    [Parameter] public RenderFragment<ExtendedBrainInfo>? BrainStatusCustomRenderFragment { get; set; }
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }

    protected override void OnInitialized() => Locator.Register(this);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brains-list-page p-4");
        builder.AddMarkupContent(2, "<h1>Brains</h1>");
        foreach (var brain in BrainStore.ListBrains(ClientInfo.UserId))
        {
            var info = new ExtendedBrainInfo { Id = brain.Id, Name = brain.Name, BrainStatus = BrainStatus.Local };
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "brain-row flex items-center gap-2");
            builder.SetKey(brain.Id);
            builder.OpenElement(5, "a");
            builder.AddAttribute(6, "class", "brain-name");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, () =>
                OnNavigateToBrain.InvokeAsync(new NavigateToBrainEventArgs { Route = Utils.GetBrainRoute(info.Id) })));
            builder.AddContent(8, brain.Name);
            builder.CloseElement();
            builder.AddContent(9, BrainStatusCustomRenderFragment?.Invoke(info));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
