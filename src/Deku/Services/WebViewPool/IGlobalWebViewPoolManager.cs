namespace Deku.Services.WebViewPool;

/// <summary>The web-view slots of all windows.</summary>
public interface IGlobalWebViewPoolManager
{
    event EventHandler<WebViewSlotEvictionEventArgs> SlotEvicting;
    IReadOnlyList<IGlobalWebViewSlot> GetSlotsForWindow(int poolManagerId);
    IGlobalWebViewSlot GetSlotForTab(Guid tabId);
    IGlobalWebViewSlot GetSlotById(int slotId);
    IGlobalWebViewSlot FindLRUSlotForEviction(IWebViewPoolManager requestingPoolManager);
    Task DestroyAllSlotsForWindowAsync(IWebViewPoolManager windowPoolManager);
}

public class WebViewSlotEvictionEventArgs(Guid tabId, int slotId) : EventArgs
{
    public Guid TabId { get; } = tabId;
    public int SlotId { get; } = slotId;
}
