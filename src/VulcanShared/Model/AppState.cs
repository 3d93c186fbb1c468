namespace VulcanShared.Model;

/// <summary>A snapshot of the app's state for the App Control and E2E APIs.</summary>
public class AppState
{
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    public bool IsAppFullyInitialized { get; set; }
    public bool IsPerformingStartupChecks { get; set; }
    public bool IsSyncInProgress { get; set; }
    public Guid? LastSyncedBrainId { get; set; }
    public DateTime? LastSyncTime { get; set; }
    public Guid? LastCreatedBrainId { get; set; }
    public bool IsBrainBoxDialogOpen { get; set; }
    public int WindowCount { get; set; }
    public int ActiveWindowId { get; set; }
    public int SlotCount { get; set; }
    public int AvailableSlotsCount { get; set; }
    public int MaxSlotsPerWindow { get; set; }
    public Guid? ActiveTabId { get; set; }
    public int TabCount { get; set; }
    public Guid? CurrentBrainId { get; set; }
    public string? CurrentBrainName { get; set; }
    public bool IsOnBrainsListPage { get; set; }
    public bool IsOnBrainBoxPage { get; set; }
    public Guid? ActiveThoughtId { get; set; }
    public string? ActiveThoughtName { get; set; }
    public Guid UserId { get; set; }
    public string? Username { get; set; }
    public string? EmailAddress { get; set; }
    public bool IsLoggedIn { get; set; }
    public List<AppStateTab> Tabs { get; } = new();
}

public class AppStateTab
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
    public string BrainName { get; set; } = string.Empty;
    public bool IsBrainsListTab { get; set; }
    public bool IsBrainBoxTab { get; set; }
    public bool IsActive { get; set; }
    public Guid? ActiveThoughtId { get; set; }
    public string? ActiveThoughtName { get; set; }
}
