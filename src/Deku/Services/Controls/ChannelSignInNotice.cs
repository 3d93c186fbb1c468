using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Deku.Services.Controls;

/// <summary>Above the sign-in form: tells the user that this release channel needs a signed-in account.</summary>
public class ChannelSignInNotice : ComponentBase
{
    [Inject] private ChannelSignInGate Gate { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Gate.IsSignInOnly) return;
        builder.AddMarkupContent(0, "<div class=\"channel-sign-in-notice p-2\">This release channel requires you to sign in before you can use the app.</div>");
    }
}
