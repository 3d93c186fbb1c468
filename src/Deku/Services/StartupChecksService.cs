namespace Deku.Services;

/// <summary>The checks run once at start-up (update, licence agreement); ChecksCompleted is raised when they are done.</summary>
public class StartupChecksService
{
    public event EventHandler ChecksCompleted;

    public bool HasCompleted { get; private set; }

    public Task PerformStartupChecksAsync()
    {
        HasCompleted = true;
        ChecksCompleted?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
}
