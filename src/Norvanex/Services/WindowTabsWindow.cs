namespace Norvanex.Services;

/// <summary>The brain windows (windows of tabs) as the window list names them.</summary>
public static class WindowTabsWindow
{
    /// <summary>Brings the window to the front, restoring it when minimized.</summary>
    public static Task FocusWindowAsync(int windowId) => ElectronWindowManager.RestoreAndFocusWindowAsync(windowId);
}
