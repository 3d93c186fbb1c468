namespace Deku.Services;

/// <summary>Moves a tab dragged out of its window into another window.</summary>
public interface ICrossWindowTabService
{
    Task<(int? WindowId, (int X, int Y, int Width, int Height)? Bounds)> GetWindowAtCoordinatesAsync(double x, double y);
    Task HighlightTabBarAsync(int windowId);
    Task RemoveTabBarHighlightAsync(int windowId);
    IWindowTabManager? GetWindowTabManager(int windowId);
    Task<bool> TryTransferTabViewAsync(IBrainTab tab, int sourceWindowId, int targetWindowId);
    Task<bool> TransferTabAsync(IBrainTab tab, int sourceWindowId, int targetWindowId);
}
