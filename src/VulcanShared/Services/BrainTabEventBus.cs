namespace VulcanShared.Services;

/// <summary>Asks every window to refresh the names and icons of its brain tabs.</summary>
public class BrainTabEventBus
{
    public event EventHandler UpdateBrainTabsRequested;

    public void RequestUpdateBrainTabs() => UpdateBrainTabsRequested?.Invoke(this, EventArgs.Empty);
}
