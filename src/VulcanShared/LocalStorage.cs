using Microsoft.JSInterop;

namespace VulcanShared;

/// <summary>The page's window.localStorage, through JS interop.</summary>
public class LocalStorage
{
    private readonly IJSRuntime _js;

    public LocalStorage(IJSRuntime js) => _js = js;

    public ValueTask SetAsync(string key, string value) => _js.InvokeVoidAsync("localStorage.setItem", key, value);

    public ValueTask RemoveAsync(string key) => _js.InvokeVoidAsync("localStorage.removeItem", key);
}
