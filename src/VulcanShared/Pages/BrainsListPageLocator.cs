namespace VulcanShared.Pages;

/// <summary>The brains-list page of the current tab.</summary>
public class BrainsListPageLocator
{
    private readonly List<Action<BrainsListPage>> _pending = new();
    private BrainsListPage? _page;

    public Guid CurrentTabId { get; private set; }

    /// <summary>The brains-list page has initialized: runs the actions that waited for it.</summary>
    public void Register(BrainsListPage page)
    {
        _page = page;
        Action<BrainsListPage>[] pending;
        lock (_pending) { pending = _pending.ToArray(); _pending.Clear(); }
        foreach (var action in pending) action(page);
    }

    public void PerformActionAfterInitialization(Action<BrainsListPage> action)
    {
        if (_page != null) { action(_page); return; }
        lock (_pending) _pending.Add(action);
    }

    public void SetCurrentByTabId(Guid tabId) => CurrentTabId = tabId;
}
