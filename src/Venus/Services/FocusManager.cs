namespace Venus.Services;

/// <summary>Tracks what has the keyboard focus in a page: the search UI and modal dialogs.</summary>
public class FocusManager
{
    public event Func<bool, Task>? OnSearchUIShowingChanged;
    public event Func<Task<bool>>? ModalDialogCloseRequested;

    public bool? IsSearchUIShowing { get; private set; }

    public async Task SetSearchUIShowingAsync(bool showing)
    {
        IsSearchUIShowing = showing;
        if (OnSearchUIShowingChanged != null) await OnSearchUIShowingChanged(showing);
    }

    /// <summary>Asks the open modal dialog to close; false when there is none or it stays.</summary>
    public async Task<bool> TryCloseModalDialogAsync() => ModalDialogCloseRequested != null && await ModalDialogCloseRequested();
}
