using TheBrain.Client;

namespace Deku.Services;

/// <summary>The tabs of one window.</summary>
public interface IWindowTabManager
{
    IReadOnlyList<IBrainTab> Tabs { get; }
    Guid ActiveTabId { get; }
    event EventHandler OnTabsChanged;
    IBrainTab GetActiveTab();
    IBrainTab FindTabWithBrain(Guid brainId);
    Task ActivateTabAsync(IBrainTab brainTab);
    Task<IBrainTab> CreateBrainsTabAsync(bool activateTab);
    Task<IBrainTab> CreateTabAsync(ExtendedBrainInfo brain, Guid activeThoughtId, bool activateTab, bool skipAutoIndexOnLoad = false, List<KezaCore.BrainSetting> tabBrainSettingsOverrides = null);
    Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval = true, bool notifyCloudServer = false, bool discardBrain = true);
    Task NavigateAndUpdateTabsAsync(string route, bool forceUseCurrentTab = false, bool activateTab = true, bool skipAutoIndexOnLoad = false,
        bool skipBrainsListRebuild = false, bool pushState = false, bool notifyLocationChanged = false);
    void ReorderTab(int fromIndex, int toIndex);
}
