using TheBrain.Sys.Logging;

namespace VulcanShared.Services;

/// <summary>Syncs the signed-in account's brains in the background. The sync server can't be reached here, so a run syncs nothing.</summary>
public class BackgroundSyncExecutor
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.BackgroundSyncExecutor");

    public DateTime? LastRunUtc { get; private set; }

    public Task PerformSyncInBackgroundAsync()
    {
        LastRunUtc = DateTime.UtcNow;
        logger.Info(LogMessage.Create("Background sync skipped: the sync server can't be reached"));
        return Task.CompletedTask;
    }
}
