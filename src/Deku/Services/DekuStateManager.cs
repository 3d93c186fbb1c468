namespace Deku.Services;

/// <summary>App-level state of the desktop host: start-up progress, settings and tab switches.</summary>
public class DekuStateManager
{
    /// <summary>The app is fully initialized once its start-up checks have completed.</summary>
    public DekuStateManager(DesktopSettings appStateSettings, StartupChecksService startupChecks)
    {
        AppStateSettings = appStateSettings;
        _startupChecks = startupChecks;
        startupChecks.ChecksCompleted += (_, _) => CompleteAppInitialization();
    }

    private readonly StartupChecksService _startupChecks;

    public DesktopSettings AppStateSettings { get; }

    /// <summary>The start-up checks are still to run (once, on the first window's first render).</summary>
    public bool ShouldPerformAppStartupChecks => !_startupChecks.HasCompleted && !IsPerformingAppStartupChecks;

    public bool IsAppFullyInitializedAndReady { get; private set; }

    public event EventHandler AppInitializationCompleted;

    public event EventHandler<Guid> TabSwitched;

    public Func<bool> IsBrainBoxDialogShowingFunc { get; set; }

    public bool IsPerformingAppStartupChecks => _startupChecks.IsPerforming;

    private readonly DekuAppState _appState = new();

    /// <summary>What the host last did: syncs and searches.</summary>
    public DekuAppState GetAppState() => _appState;

    public void SetLastSyncedBrain(Guid brainId, DateTime syncTime)
    {
        _appState.LastSyncedBrainId = brainId;
        _appState.LastSyncTime = syncTime;
    }

    public void SetLastSearch(string query, Guid brainId, string brainName, int resultCount) =>
        _appState.LastSearch = (query, brainId, brainName, resultCount);

    /// <summary>Marks start-up as done: tabs may now persist the layout.</summary>
    private void CompleteAppInitialization()
    {
        if (IsAppFullyInitializedAndReady) return;
        IsAppFullyInitializedAndReady = true;
        AppInitializationCompleted?.Invoke(this, EventArgs.Empty);
    }

    public void RaiseTabSwitched(object sender, Guid tabId) => TabSwitched?.Invoke(sender, tabId);
}

/// <summary>The host's record of its last sync and search.</summary>
public class DekuAppState
{
    public bool IsSyncInProgress { get; set; }
    public Guid? LastSyncedBrainId { get; set; }
    public DateTime? LastSyncTime { get; set; }
    public (string Query, Guid BrainId, string BrainName, int ResultCount)? LastSearch { get; set; }
}
