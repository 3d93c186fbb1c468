using Microsoft.JSInterop;
using TheBrain.Sys.Logging;

namespace Venus;

/// <summary>Calls the Venus script modules (keyboard, utils, DOM utils) of the page through JS interop.</summary>
public class VenusJS
{
    private static readonly ILogger logger = LogManager.GetLogger("Venus.VenusJS");
    private readonly IJSRuntime _js;

    public VenusJS(IJSRuntime js) => _js = js;

    /// <summary>
    /// Each name is prefixed with its module's global object: name "x" calls venusKeyboard.x.
    /// </summary>
    public ValueTask KeyboardJSInvokeVoidAsync(string name, params object?[] args) => _js.InvokeVoidAsync("venusKeyboard." + name, args);
    public ValueTask<T> KeyboardJSInvokeAsync<T>(string name, params object?[] args) => _js.InvokeAsync<T>("venusKeyboard." + name, args);
    public Task VenusUtilsInvokeVoidAsync(string name, params object?[] args) => _js.InvokeVoidAsync("venusUtils." + name, args).AsTask();
    public ValueTask DomUtilsInvokeVoidAsync(string name, params object?[] args) => _js.InvokeVoidAsync("venusDomUtils." + name, args);
    public ValueTask<T> DomUtilsInvokeAsync<T>(string name, params object?[] args) => _js.InvokeAsync<T>("venusDomUtils." + name, args);

    /// <summary>Runs the action once the current render has been sent to the page.</summary>
    public void QueueActionOnNextRender(Func<Task> action) => _ = RunOnNextRenderAsync(action);

    private static async Task RunOnNextRenderAsync(Func<Task> action)
    {
        // Yielding first lets the caller and its render finish before the action starts. Failures
        // are logged, not rethrown, since nobody awaits this task.
        await Task.Yield();
        try { await action(); }
        catch (Exception ex) { logger.Error(LogMessage.Create("Queued render action failed", ex)); }
    }
}
