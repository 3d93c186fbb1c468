using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TheBrain.Sys.Logging;

namespace VulcanShared.Controls;

/// <summary>Catches a render error of its content, logs it and shows the message in place of the content.</summary>
public class DekuErrorBoundary : ErrorBoundaryBase
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Controls.DekuErrorBoundary");

    protected override Task OnErrorAsync(Exception exception)
    {
        logger.Error(LogMessage.Create("Unhandled error in page", exception));
        return Task.CompletedTask;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (CurrentException == null) { builder.AddContent(0, ChildContent); return; }
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "deku-error p-4");
        builder.AddContent(3, CurrentException.Message);
        builder.CloseElement();
    }
}
