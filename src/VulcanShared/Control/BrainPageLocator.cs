using System.Collections.Concurrent;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Control;

/// <summary>The brain page shown in each tab, by tab id.</summary>
public class BrainPageLocator
{
    private readonly ConcurrentDictionary<Guid, BrainPage> _pages = new();

    private readonly List<Action<BrainPage>> _pending = new();

    public void Register(Guid tabId, BrainPage page)
    {
        _pages[tabId] = page;
        Action<BrainPage>[] pending;
        lock (_pending) { pending = _pending.ToArray(); _pending.Clear(); }
        foreach (var action in pending) action(page);
        TabPageChanged?.Invoke(tabId);
    }

    /// <summary>Raised with the tab id when a tab's page registers or leaves.</summary>
    public event Action<Guid>? TabPageChanged;

    /// <summary>Runs the action on the current tab's brain page, or on the next brain page that registers.</summary>
    public void PerformActionAfterInitialization(Action<BrainPage> action)
    {
        if (GetByTabId(CurrentTabId) is { } page) { action(page); return; }
        lock (_pending) _pending.Add(action);
    }

    public void TabKnown(TheBrain.Client.TabState tabState) => SetCurrentByTabId(tabState.TabId);

    public void Unregister(Guid tabId, BrainPage page)
    {
        if (_pages.TryRemove(new KeyValuePair<Guid, BrainPage>(tabId, page))) TabPageChanged?.Invoke(tabId);
    }

    public Guid CurrentTabId { get; private set; }

    public void SetCurrentByTabId(Guid tabId) => CurrentTabId = tabId;

    public BrainPage GetByTabId(Guid tabId) => _pages.TryGetValue(tabId, out var page) ? page : null;

    /// <summary>Whether a tab shows the brain.</summary>
    public bool IsBrainOpen(Guid brainId) => _pages.Values.Any(page => page.BrainId == brainId);

    /// <summary>Whether the current tab shows the brain.</summary>
    public bool IsBrainActiveTab(Guid brainId) => GetByTabId(CurrentTabId)?.BrainId == brainId;

    public Task SaveTabNotesAsync(Guid tabId) => GetByTabId(tabId)?.SaveNotesAsync() ?? Task.CompletedTask;

    public Task SaveAllNotesAsync() => Task.WhenAll(_pages.Values.Select(page => page.SaveNotesAsync()));
}
