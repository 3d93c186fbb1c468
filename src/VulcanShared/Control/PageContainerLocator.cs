namespace VulcanShared.Control;

/// <summary>The page container of the current tab.</summary>
public class PageContainerLocator
{
    public Guid CurrentTabId { get; private set; }

    public void SetCurrentByTabId(Guid tabId) => CurrentTabId = tabId;

    public void TabKnown(TheBrain.Client.TabState tabState) => SetCurrentByTabId(tabState.TabId);
}
