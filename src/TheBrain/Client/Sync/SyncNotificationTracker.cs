namespace TheBrain.Client.Sync;

/// <summary>The recent syncs shown to the user; none happen while no sync server can be reached.</summary>
public class SyncNotificationTracker
{
}
