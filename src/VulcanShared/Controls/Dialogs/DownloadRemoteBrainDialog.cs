using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;

namespace VulcanShared.Controls.Dialogs;

/// <summary>Asks whether to download a brain that is only on the server; Download runs the given download.</summary>
public class DownloadRemoteBrainDialog : ComponentBase
{
    private ExtendedBrainInfo? _brain;
    private Func<Task>? _onDownloadAsync;

    public void Show(ExtendedBrainInfo brain, Func<Task> onDownloadAsync)
    {
        (_brain, _onDownloadAsync) = (brain, onDownloadAsync);
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task DownloadAsync()
    {
        var download = _onDownloadAsync;
        _brain = null;
        if (download != null) await download();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_brain == null) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal download-remote-brain-dialog");
        builder.OpenElement(2, "p");
        builder.AddContent(3, $"\"{_brain.Name}\" is not on this computer. Download it?");
        builder.CloseElement();
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "class", "download");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create(this, DownloadAsync));
        builder.AddContent(7, "Download");
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "cancel");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, () => _brain = null));
        builder.AddContent(11, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }
}
