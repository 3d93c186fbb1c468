using Microsoft.JSInterop;

namespace Venus.Services;

/// <summary>Receives the keys the page keyboard script reports: shortcuts and single keys.</summary>
public class KeyboardSubscriber(Func<string, bool, bool, Task> onShortcutAsync, Func<string, Task> onSingleKeyAsync)
{
    [JSInvokable]
    public Task OnShortcutAsync(string keyCombo, bool isEditableElement, bool isRepeat) =>
        onShortcutAsync(keyCombo, isEditableElement, isRepeat);

    [JSInvokable]
    public Task OnSingleKeyAsync(string key) => onSingleKeyAsync(key);
}
