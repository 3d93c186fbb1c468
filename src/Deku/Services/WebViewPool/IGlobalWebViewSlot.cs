namespace Deku.Services.WebViewPool;

/// <summary>One pooled web view, shown for one tab at a time.</summary>
public interface IGlobalWebViewSlot
{
    int GlobalSlotId { get; }
    Guid? CurrentTabId { get; }
}
