using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys.Logging;

namespace Deku.Services.Controls.Dialogs;

/// <summary>
/// Offline activation: takes an activation key and hands it to the licence server for exchange.
/// The licence server can't be reached here, so every activation is refused and the app stays unactivated.
/// </summary>
public class OfflineActivationDialog : ComponentBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.Controls.Dialogs.OfflineActivationDialog");
    private bool _isVisible;
    private string _key = "";
    private string? _error;

    public Task Show()
    {
        (_isVisible, _key, _error) = (true, "", null);
        StateHasChanged();
        return Task.CompletedTask;
    }

    private void Activate()
    {
        logger.Warn(LogMessage.Create("Offline activation refused: the licence server can't be reached"));
        _error = "Activation failed: the activation server can't be reached. The key was not accepted.";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal offline-activation-dialog");
        builder.AddMarkupContent(2, "<h3>Offline Activation</h3>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "placeholder", "Activation key");
        builder.AddAttribute(5, "value", _key);
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _key = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        if (_error != null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "error");
            builder.AddContent(9, _error);
            builder.CloseElement();
        }
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "activate");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, Activate));
        builder.AddContent(13, "Activate");
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "cancel");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, () => _isVisible = false));
        builder.AddContent(17, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }
}
