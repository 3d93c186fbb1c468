using Microsoft.JSInterop;

namespace VulcanShared.Services;

/// <summary>Calls the VulcanShared script modules (gestures, drag and drop) of the page.</summary>
public class VulcanJS
{
    private readonly IJSRuntime _js;

    public VulcanJS(IJSRuntime js) => _js = js;

    public ValueTask GestureRecognizerJSInvokeVoidAsync(string name, params object?[] args) => _js.InvokeVoidAsync("vulcanGestures." + name, args);
    public ValueTask DragAndDropHelperJSInvokeVoidAsync(string name, params object?[] args) => _js.InvokeVoidAsync("vulcanDragAndDrop." + name, args);
}
