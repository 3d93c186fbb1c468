namespace Deku.Services.Platform;

/// <summary>The windows and tabs of the session, kept between runs.</summary>
public interface IPersistentApplicationState
{
    event Action<IPlatformWindow> WindowTabsRestored;
    void Persist();
    Task PersistAsync(bool force = false, int excludeWindowId = 0);
    void RegisterWindowTabManager(int windowId, IWindowTabManager windowTabManager);
    void UnregisterWindowTabManager(int windowId);
    IWindowTabManager GetWindowTabManager(int windowId);
    Task<List<IPlatformWindow>> RestoreWindowsAsync(bool restoreTabs);
    Task RestoreTabsAsync(IPlatformWindow window);
    bool IsWindowPendingTabRestore(IPlatformWindow window);
    void RemoveWindowPendingTabRestore(IPlatformWindow window);
    void NotifyWindowTabsRestored(IPlatformWindow window);
    void SetWindowTabManager(IWindowTabManager windowTabManager);
}
