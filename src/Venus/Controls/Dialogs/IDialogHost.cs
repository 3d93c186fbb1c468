using Microsoft.AspNetCore.Components;

namespace Venus.Controls.Dialogs;

/// <summary>What hosts a dialog's content (a window or an in-page dialog): its title, closing and size.</summary>
public interface IDialogHost
{
    bool IsWindowed { get; }
    int ShowCount { get; }
    void Close(object result = null);
    void RequestClose();
    void SetTitle(string title);
    void SetTitleBar(RenderFragment titleBar);
    void SetDialogSettings(BaseDialog.DialogSettings settings);
    void SetReopenParameter(string name, object value);
    void SetMinContentHeight(int height);
    void SetAlwaysOnTop(bool onTop);
    void SetShortcutHandler(Func<string, bool, bool, Task<bool>> onShortcutAsync);
    void SetClosingHandler(Func<bool, Task<bool>> onClosingAsync);
    void HighlightOwnerWindow(bool on, string color);
    void ShowOwnerWindow();
}
