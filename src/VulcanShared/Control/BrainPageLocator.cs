using System.Collections.Concurrent;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Control;

/// <summary>The brain page shown in each tab, by tab id.</summary>
public class BrainPageLocator
{
    private readonly ConcurrentDictionary<Guid, BrainPage> _pages = new();

    public void Register(Guid tabId, BrainPage page) => _pages[tabId] = page;

    public void Unregister(Guid tabId, BrainPage page) => _pages.TryRemove(new KeyValuePair<Guid, BrainPage>(tabId, page));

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
