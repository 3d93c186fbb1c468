namespace Deku.Services;

/// <summary>The checks run once at start-up (update, licence agreement); ChecksCompleted is raised when they are done.</summary>
public class StartupChecksService
{
    public event EventHandler ChecksCompleted;

    public bool HasCompleted { get; private set; }

    /// <summary>How the checks reach the user: set by the loading page of the first window.</summary>
    public Func<Task<bool>>? ShowEulaDialogAsync { get; set; }
    public Action? ShowEulaUpdatedNotification { get; set; }
    public Func<string, string, string[], bool, Task<int>>? ShowAlertAsync { get; set; }
    public Action? BeginInteractiveUpdate { get; set; }
    public Func<string, Task>? OpenUrlAsync { get; set; }

    /// <summary>An update failed or was turned down: the start goes on with this version.</summary>
    public bool UpdateFailedOrRejected { get; private set; }

    public void OnUpdateFailedOrRejected() => UpdateFailedOrRejected = true;

    public Task PerformStartupChecksAsync()
    {
        HasCompleted = true;
        ChecksCompleted?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
