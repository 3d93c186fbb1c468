using KezaCore;

namespace TheBrain.Client;

/// <summary>
/// Navigation state of one tab. A circuit's own TabState can proxy the state of the tab it shows
/// (<see cref="SetProxyTabState"/>): reads and writes then go to that tab's state.
/// </summary>
public class TabState
{
    private TabState? _proxy;
    private Func<bool>? _isActiveTab;
    private Guid _tabId, _activeThoughtId, _focusedId;
    private string? _thoughtName;
    private bool _skipAutoIndexing;
    private List<BrainSetting>? _overrides;
    private List<Guid>? _initialExpanded;

    public TabState() { }

    public TabState(Guid tabId, Guid activeThoughtId, List<BrainSetting>? tabBrainSettingsOverrides)
    {
        _tabId = tabId;
        _activeThoughtId = activeThoughtId;
        _overrides = tabBrainSettingsOverrides;
    }

    public Guid TabId => _proxy?.TabId ?? _tabId;
    public bool IsActiveTab => _proxy?.IsActiveTab ?? _isActiveTab?.Invoke() ?? false;
    public Guid ActiveThoughtId { get => _proxy?.ActiveThoughtId ?? _activeThoughtId; set { if (_proxy != null) _proxy.ActiveThoughtId = value; else _activeThoughtId = value; } }
    public Guid FocusedId { get => _proxy?.FocusedId ?? _focusedId; set { if (_proxy != null) _proxy.FocusedId = value; else _focusedId = value; } }
    public string? ThoughtName { get => _proxy != null ? _proxy.ThoughtName : _thoughtName; set { if (_proxy != null) _proxy.ThoughtName = value; else _thoughtName = value; } }
    public bool SkipBrainAutoIndexingOnLoad { get => _proxy?.SkipBrainAutoIndexingOnLoad ?? _skipAutoIndexing; set { if (_proxy != null) _proxy.SkipBrainAutoIndexingOnLoad = value; else _skipAutoIndexing = value; } }
    public List<BrainSetting>? TabBrainSettingsOverrides => _proxy != null ? _proxy.TabBrainSettingsOverrides : _overrides;
    public List<Guid>? InitialExpandedThoughts { get => _proxy != null ? _proxy.InitialExpandedThoughts : _initialExpanded; set { if (_proxy != null) _proxy.InitialExpandedThoughts = value; else _initialExpanded = value; } }

    public void SetIsActiveTabFunc(Func<bool> isActiveTab) => _isActiveTab = isActiveTab;

    public void SetProxyTabState(TabState? tabState) => _proxy = ReferenceEquals(tabState, this) ? null : tabState;

    /// <summary>Takes the navigation state that moves with a tab (to a new window or a reopened tab).</summary>
    public void CopyTransferableStateFrom(TabState? source)
    {
        if (source == null) return;
        ActiveThoughtId = source.ActiveThoughtId;
        FocusedId = source.FocusedId;
        ThoughtName = source.ThoughtName;
        InitialExpandedThoughts = source.InitialExpandedThoughts;
    }
}
