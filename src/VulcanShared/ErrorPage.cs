using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared;

/// <summary>Says that something went wrong while showing a page.</summary>
public class ErrorPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        builder.AddMarkupContent(0, "<div class=\"error-page p-4\"><h1>Error</h1><p>An error occurred while processing your request.</p></div>");
}
