using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Deku.Services.WebSync;

/// <summary>Content of the sync status dialog: the server can't be reached, so brains are local only.</summary>
public class SyncStatusContent : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        builder.AddMarkupContent(0, "<div class=\"sync-status p-4\">Sync is off: the sync server can't be reached. Your brains are kept on this computer.</div>");
}
