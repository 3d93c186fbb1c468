namespace VulcanShared.Services;

/// <summary>Full-screen and always-on-top state of each window, by window id.</summary>
public interface IWindowStateService
{
    bool IsFullscreen(int windowId);
    void SetFullscreen(int windowId, bool isFullscreen);
    bool IsAlwaysOnTop(int windowId);
    void SetAlwaysOnTop(int windowId, bool isAlwaysOnTop);
    void RemoveWindow(int windowId);
    event EventHandler<int>? FullscreenChanged;
    event EventHandler<int>? AlwaysOnTopChanged;
}
