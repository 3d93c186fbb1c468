namespace TheBrain.Client.Sync;

/// <summary>Runs brain syncs. No sync server can be reached here, so no sync runs; maintenance mode is kept for the callers that hold syncs.</summary>
public class ClientSyncOrchestrator : IClientSyncOrchestrator
{
    public bool IsInMaintenanceMode { get; private set; }

    public Task<bool> EnterMaintenanceModeAsync()
    {
        IsInMaintenanceMode = true;
        return Task.FromResult(true);
    }

    public void ExitMaintenanceMode() => IsInMaintenanceMode = false;
}
