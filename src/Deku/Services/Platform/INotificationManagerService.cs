using TheBrain.Core.Model;

namespace Deku.Services.Platform;

/// <summary>The OS's notifications: event reminders.</summary>
public interface INotificationManagerService
{
    Task InitializeAsync();
    Task<bool> RequestNotificationPermissionAsync();
    Task<bool> AreNotificationsEnabledAsync();
    Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName);
    Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName);
    Task CancelReminderAsync(Guid eventId);
    Task CancelAllRemindersAsync();
}
