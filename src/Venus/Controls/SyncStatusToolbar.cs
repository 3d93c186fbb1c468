using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;

namespace Venus.Controls;

/// <summary>The offline sync strip of a container: says that brains are kept locally while no account is signed in.</summary>
public class SyncStatusToolbar : ComponentBase
{
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Parameter] public Guid ContainerId { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ClientInfo.IsLoggedIn) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sync-status-toolbar hidden");
        builder.AddAttribute(2, "data-container-id", ContainerId.ToString());
        builder.AddContent(3, "Not signed in: brains are kept on this computer");
        builder.CloseElement();
    }
}
