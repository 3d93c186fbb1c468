namespace TheBrain.Client.Sync;

/// <summary>Runs brain syncs; maintenance mode holds them.</summary>
public interface IClientSyncOrchestrator
{
    Task<bool> EnterMaintenanceModeAsync();
    void ExitMaintenanceMode();
}
