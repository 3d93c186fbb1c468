using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;

namespace VulcanShared.Controls;

/// <summary>
/// A brain's sync state in the brains list: its icon and status. Syncing goes through the product's cloud server,
/// which is not here, so the button shows the state and offers no upload or download.
/// </summary>
public class SyncButton : ComponentBase
{
    public enum SyncButtonDisplayMode { FAIconOnly, IconAndText }

    [Parameter] public string FAIcon { get; set; } = "";
    [Parameter] public ExtendedBrainInfo BrainInfo { get; set; } = null!;
    [Parameter] public bool DisableUploadDownloadAlerts { get; set; }
    [Parameter] public bool PromptForUploadAndDownlod { get; set; }
    [Parameter] public SyncButtonDisplayMode DisplayMode { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (string.IsNullOrEmpty(FAIcon)) return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sync-button");
        builder.AddAttribute(2, "title", BrainInfo?.BrainStatus.ToString());
        builder.OpenElement(3, "i");
        builder.AddAttribute(4, "class", "fa " + FAIcon);
        builder.CloseElement();
        if (DisplayMode == SyncButtonDisplayMode.IconAndText)
            builder.AddContent(5, BrainInfo?.BrainStatus.ToString());
        builder.CloseElement();
    }
}
