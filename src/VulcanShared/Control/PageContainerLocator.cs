using System.Collections.Concurrent;

namespace VulcanShared.Control;

/// <summary>The layout of a tab's page container: takes shortcuts forwarded from its windows and starts guided modules.</summary>
public interface IPageContainerLayout
{
    Task HandleForwardedShortcutAsync(string keyCombo, bool isEditableElement, bool isRepeat);
    Task StartGuidedModuleAsync(string moduleId);
}

/// <summary>A tab's page container, as it registers with the locator.</summary>
public interface IPageContainer
{
    IPageContainerLayout? MainLayout { get; }
}

/// <summary>The page containers by tab, and the current tab.</summary>
public class PageContainerLocator
{
    private readonly ConcurrentDictionary<Guid, IPageContainer> _containers = new();

    public Guid CurrentTabId { get; private set; }

    public void SetCurrentByTabId(Guid tabId) => CurrentTabId = tabId;

    public void TabKnown(TheBrain.Client.TabState tabState) => SetCurrentByTabId(tabState.TabId);

    public void Register(Guid tabId, IPageContainer container) => _containers[tabId] = container;

    public void Unregister(Guid tabId, IPageContainer container) => _containers.TryRemove(new KeyValuePair<Guid, IPageContainer>(tabId, container));

    public IPageContainer? GetByTabId(Guid tabId) => _containers.TryGetValue(tabId, out var container) ? container : null;
}
