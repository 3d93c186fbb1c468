namespace VulcanShared.Services;

/// <summary>Checks due reminders in the background; maintenance mode stops it and starts it again.</summary>
public class ReminderBackgroundService : IDisposable
{
    public bool IsRunning { get; private set; }

    public void Start() => IsRunning = true;

    public void Dispose() => IsRunning = false;
}
