namespace VulcanShared.Services;

/// <summary>Tells the window's toolbar (another circuit) when this circuit shows or hides a modal overlay, and relays clicks on the toolbar's overlay back.</summary>
public interface ICrossCircuitOverlayService
{
    event EventHandler<string>? OnToolbarOverlayClicked;
    void NotifyOverlayShowing(string overlayId, bool isDismissible);
    void NotifyOverlayHiding(string overlayId);
}
