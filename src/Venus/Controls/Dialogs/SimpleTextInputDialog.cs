using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Dialogs;

/// <summary>A modal with one text field; OK submits the trimmed text through OnSubmitAsync and closes.</summary>
public class SimpleTextInputDialog : ComponentBase
{
    private bool _isVisible;
    private string _text = "";

    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public Func<string, Task>? OnSubmitAsync { get; set; }

    public void Show() { _text = ""; _isVisible = true; StateHasChanged(); }

    public void Hide() { _isVisible = false; StateHasChanged(); }

    private async Task SubmitAsync()
    {
        var text = _text.Trim();
        Hide();
        if (text.Length > 0 && OnSubmitAsync != null) await OnSubmitAsync(text);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal simple-text-input-dialog");
        builder.OpenElement(2, "h3");
        builder.AddContent(3, Title);
        builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "placeholder", Placeholder);
        builder.AddAttribute(6, "value", _text);
        builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _text = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "ok");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, SubmitAsync));
        builder.AddContent(11, "OK");
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "cancel");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, Hide));
        builder.AddContent(15, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }
}
