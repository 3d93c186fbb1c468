using Microsoft.JSInterop;
using TheBrain.Sys.Logging;
using Venus.Services;

namespace Venus.Controls.Dialogs;

/// <summary>
/// Makes a dialog modal: the page script keeps focus within its root and reports Escape, and the
/// focus manager's request to close the top modal dialog closes it.
/// </summary>
public class DialogModality(VenusJS venusJS, FocusManager focusManager, string rootId, string focusId)
{
    private static readonly ILogger logger = LogManager.GetLogger("Venus.Controls.Dialogs.DialogModality");
    private Func<Task>? _onEscape;

    public void Block(string[] selectors, string reason, Func<Task>? onEscape, Func<Task> onCloseRequested)
    {
        _onEscape = onEscape;
        focusManager.ModalDialogCloseRequested += async () =>
        {
            await onCloseRequested();
            return true;
        };
        _ = BlockAsync(selectors, reason);
    }

    private async Task BlockAsync(string[] selectors, string reason)
    {
        try
        {
            await venusJS.DomUtilsInvokeVoidAsync("blockOutside", rootId, focusId, selectors, reason,
                DotNetObjectReference.Create(this), _onEscape != null);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Could not make {reason} modal: {ex.Message}"));
        }
    }

    [JSInvokable]
    public Task OnEscapeAsync() => _onEscape?.Invoke() ?? Task.CompletedTask;
}
