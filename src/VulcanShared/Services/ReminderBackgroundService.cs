using Deku.Services.Platform;
using TheBrain.Sys;

namespace VulcanShared.Services;

/// <summary>Checks due reminders in the background; maintenance mode stops it and starts it again.</summary>
public class ReminderBackgroundService : IDisposable
{
    private readonly INotificationManagerService _notificationManager;

    public ReminderBackgroundService(INotificationManagerService notificationManager)
    {
        _notificationManager = notificationManager;
    }

    public bool IsRunning { get; private set; }

    /// <summary>Initializes the notification manager, which checks the reminders handed to it and shows each once it is due.</summary>
    public void Start()
    {
        IsRunning = true;
        _notificationManager.InitializeAsync().EnableExceptionLogging("ReminderBackgroundService.Start");
    }

    public void Dispose() => IsRunning = false;
}
