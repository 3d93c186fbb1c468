using KezaCore;
using TheBrain.Client;

namespace VulcanShared;

/// <summary>A tab of the saved layout.</summary>
public class PersistentTabState
{
    public Guid UserId { get; set; }
    public Guid BrainId { get; set; }
    public int BrainTabNumber { get; set; }
    public bool IsBrainsListPageTab { get; set; }
    public bool IsInboxTab { get; set; }
    public Guid ActiveThoughtId { get; set; }
    public Guid FocusedId { get; set; }
    public List<BrainSetting> BrainSettingsOverrides { get; set; }

    public void CopyFromTabState(TabState tabState)
    {
        ActiveThoughtId = tabState.ActiveThoughtId;
        FocusedId = tabState.FocusedId;
        BrainSettingsOverrides = tabState.TabBrainSettingsOverrides;
    }

    public void ApplyToTabState(TabState tabState)
    {
        tabState.ActiveThoughtId = ActiveThoughtId;
        tabState.FocusedId = FocusedId;
    }
}
