namespace Deku.Services;

/// <summary>App-level state of the desktop host: start-up progress, settings and tab switches.</summary>
public class DekuStateManager
{
    public DekuStateManager(DesktopSettings appStateSettings)
    {
        AppStateSettings = appStateSettings;
    }

    public DesktopSettings AppStateSettings { get; }

    public bool IsAppFullyInitializedAndReady { get; private set; }

    public event EventHandler AppInitializationCompleted;

    public event EventHandler<Guid> TabSwitched;

    public Func<bool> IsBrainBoxDialogShowingFunc { get; set; }

    /// <summary>Marks start-up as done: tabs may now persist the layout.</summary>
    public void CompleteAppInitialization()
    {
        if (IsAppFullyInitializedAndReady) return;
        IsAppFullyInitializedAndReady = true;
        AppInitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public void RaiseTabSwitched(object sender, Guid tabId) => TabSwitched?.Invoke(sender, tabId);
}
