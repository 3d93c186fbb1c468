namespace VulcanShared.Pages;

/// <summary>The brains-list page of the current tab.</summary>
public class BrainsListPageLocator
{
    public Guid CurrentTabId { get; private set; }

    public void SetCurrentByTabId(Guid tabId) => CurrentTabId = tabId;
}
