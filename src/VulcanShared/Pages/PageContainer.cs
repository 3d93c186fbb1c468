using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;

namespace VulcanShared.Pages;

/// <summary>A scrolling page body with the app's scrollbar style around PageFragment.</summary>
public class PageContainer : ComponentBase
{
    [Parameter] public RenderFragment? PageFragment { get; set; }

    /// <summary>Scrollbar style; thumb colours follow the session's dark mode when known.</summary>
    public static string GetScrollbarCss(VenusSession? session)
    {
        var thumb = session?.IsDark == true ? "#555" : "#bbb";
        return $"::-webkit-scrollbar {{ width: 8px; height: 8px; }} ::-webkit-scrollbar-thumb {{ background: {thumb}; border-radius: 4px; }}";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-container h-screen overflow-y-auto");
        builder.AddContent(2, PageFragment);
        builder.CloseElement();
    }
}
