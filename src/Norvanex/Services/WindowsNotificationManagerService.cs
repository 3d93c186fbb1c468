/*
 * Shows Windows toast reminders for calendar events and routes clicks on them back into the app.
 * ScheduleReminderAsync shows a reminder at once when its trigger time has passed. Otherwise it
 * queues the event in futureEvents. A timer started by InitializeAsync checks that queue every 10
 * seconds, takes out due events under futureEventsLock and shows them through the same
 * ShowImmediateReminderAsync path. displayedNotificationIds stops a shown event from showing again
 * until it is rescheduled, and brainNames holds the brain name given at scheduling time for the
 * toast body.
 */
using System.Runtime.InteropServices;
using TheBrain.Core.Model;
using TheBrain.Sys.Logging;
using VulcanShared.Control;
using VulcanShared.Model;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Norvanex.Services;

public class WindowsNotificationManagerService : Deku.Services.Platform.INotificationManagerService, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Windows.NotificationManagerService");

    private readonly BrainPageLocator brainPageLocator;
    private readonly ElectronDekuContainerLocator dekuContainerLocator;

    /// <summary>
    /// Guards InitializeAsync so repeated calls create only one timer; it stays false if timer
    /// creation threw.
    /// </summary>
    private bool isInitialized;

    private Timer futureEventsTimer;

    /// <summary>
    /// Used both to show toasts and to read the notification setting, so the two calls refer to the
    /// same notifier.
    /// </summary>
    private const string AppId = "TheBrain";

    /// <summary>
    /// Native calls used only by IsApplicationFocused to learn which process owns the foreground
    /// window.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// Pending reminders whose trigger time has not yet passed; every access goes through
    /// futureEventsLock because the timer callback runs on another thread.
    /// </summary>
    private readonly List<CalendarEvent> futureEvents = new();
    private readonly object futureEventsLock = new();
    /// <summary>
    /// Ids of events already shown as toasts; ScheduleReminderAsync removes an id so a rescheduled
    /// event can notify again.
    /// </summary>
    private HashSet<Guid> displayedNotificationIds = new();
    /// <summary>
    /// Filled by ScheduleReminderAsync and read when the toast body is built; brains never
    /// scheduled show as "Unknown Brain".
    /// </summary>
    private readonly Dictionary<Guid, string> brainNames = new();

    public WindowsNotificationManagerService(
        BrainPageLocator brainPageLocator,
        ElectronDekuContainerLocator dekuContainerLocator)
    {
        this.brainPageLocator = brainPageLocator;
        this.dekuContainerLocator = dekuContainerLocator;
    }

    public Task InitializeAsync()
    {
        if (!isInitialized)
        {
            try
            {
                // The first check runs 10 seconds after initialization and then every 10 seconds;
                // the callback catches its own exceptions because nothing awaits it.
                futureEventsTimer = new Timer(async _ =>
                {
                    try
                    {
                        await CheckFutureEventsAsync();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error checking future events: {ex.Message}"));
                    }
                },
                  null,
                  TimeSpan.FromSeconds(10),
                  TimeSpan.FromSeconds(10));

                isInitialized = true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to initialize notification manager: {ex.Message}"));
            }
        }

        return Task.CompletedTask;
    }

    public Task<bool> RequestNotificationPermissionAsync()
    {
        // No permission prompt is made; the result is always true.
        return Task.FromResult(true);
    }

    public Task<bool> AreNotificationsEnabledAsync()
    {
        try
        {
            // If the notifier cannot be created or its setting cannot be read, notifications are
            // reported as enabled.
            var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
            return Task.FromResult(notifier.Setting == NotificationSetting.Enabled);
        }
        catch
        {
            return Task.FromResult(true);
        }
    }

    public Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName)
    {
        // Events without a reminder offset, or already dismissed, are neither shown nor queued.
        if (calendarEvent.ReminderMinutes == null || calendarEvent.IsDismissed)
        {
            return Task.FromResult(false);
        }

        brainNames[calendarEvent.BrainId] = brainName;

        // A null trigger takes the queue branch, and since a null compares false with now in the
        // timer check, such an event stays queued until cancelled or replaced.
        var reminderTime = calendarEvent.GetReminderTriggerUtc(TimeZoneInfo.Local);

        if (reminderTime != null && reminderTime <= DateTime.UtcNow)
        {
            return ShowImmediateReminderAsync(calendarEvent);
        }
        else
        {
            lock (futureEventsLock)
            {
                // Removing by Id before adding makes rescheduling replace the earlier entry
                // instead of duplicating it.
                futureEvents.RemoveAll(e => e.Id == calendarEvent.Id);
                futureEvents.Add(calendarEvent);
                displayedNotificationIds.Remove(calendarEvent.Id);
            }
        }

        return Task.FromResult(true);
    }

    private Task<bool> ShowImmediateReminderAsync(CalendarEvent calendarEvent)
    {
        // Returns false without recording the id, so a later call for the same event can still
        // show it.
        if (IsApplicationFocused() && brainPageLocator.IsBrainOpen(calendarEvent.BrainId))
        {
            // Sure, application is focused, and you are browsing brain, normally the view would reflect the change. So no need to popup a notification
            return Task.FromResult(false);
        }

        // Skip events whose notification was already displayed.
        if (displayedNotificationIds.Contains(calendarEvent.Id))
        {
            return Task.FromResult(false);
        }

        try
        {
            var brainName = brainNames.TryGetValue(calendarEvent.BrainId, out var name) ? name : "Unknown Brain";

            // ToastText02 has two text elements: the first gets the summary as title, the second
            // the body line.
            var toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
            var textNodes = toastXml.GetElementsByTagName("text");

            textNodes[0].AppendChild(toastXml.CreateTextNode(calendarEvent.Summary ?? "Event Reminder"));
            textNodes[1].AppendChild(toastXml.CreateTextNode(GetReminderBody(calendarEvent, brainName)));

            var toastElement = (XmlElement)toastXml.SelectSingleNode("/toast");
            if (toastElement != null)
            {
                // This launch string comes back as the activation arguments in OnToastActivated
                // and is passed on unchanged to HandleReminderActivationAsync.
                toastElement.SetAttribute("launch", $"eventId={calendarEvent.Id};brainId={calendarEvent.BrainId};sourceId={calendarEvent.SourceId}");
                toastElement.SetAttribute("scenario", "reminder");
            }

            // Tag and Group identify the toast by event id and brain id.
            var toast = new ToastNotification(toastXml)
            {
                Tag = calendarEvent.Id.ToString(),
                Group = calendarEvent.BrainId.ToString()
            };

            toast.Activated += OnToastActivated;

            var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
            notifier.Show(toast);
            // The id is recorded only after Show returns, so a failed show can be retried.
            displayedNotificationIds.Add(calendarEvent.Id);

            logger.Info(LogMessage.Create($"Showed reminder for event {calendarEvent.Id}"));

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Failed to show reminder: {ex}"));
            return Task.FromResult(false);
        }
    }

    public Task CancelReminderAsync(Guid eventId)
    {
        lock (futureEventsLock)
        {
            futureEvents.RemoveAll(e => e.Id == eventId);
        }

        return Task.CompletedTask;
    }

    public Task CancelAllRemindersAsync()
    {
        lock (futureEventsLock)
        {
            futureEvents.Clear();
        }

        return Task.CompletedTask;
    }

    public Task CancelRemindersForRemovedBrainsAsync(IReadOnlySet<Guid> existingBrainIds)
    {
        int removed;
        lock (futureEventsLock)
        {
            // Keeps only events whose brain is in the given set; an empty set clears the whole
            // queue.
            removed = futureEvents.RemoveAll(e => !existingBrainIds.Contains(e.BrainId));
        }

        if (removed > 0)
        {
            logger.Info(LogMessage.Create($"Cancelled {removed} scheduled reminder(s) for removed brain(s)"));
        }

        return Task.CompletedTask;
    }

    public async Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName)
    {
        // Cancel first, then schedule, so the event is judged afresh against its new trigger time
        // and may be shown at once.
        await CancelReminderAsync(calendarEvent.Id);
        await ScheduleReminderAsync(calendarEvent, brainName);
    }

    private void OnToastActivated(ToastNotification sender, object args)
    {
        try
        {
            // A cast failure is caught and logged below rather than thrown to the notification
            // system.
            var toastArgs = (ToastActivatedEventArgs)args;
            var arguments = toastArgs.Arguments;

            if (!string.IsNullOrEmpty(arguments))
            {
                // The activation handler is started without being awaited; when no container is
                // current, the click does nothing further.
                logger.Info(LogMessage.Create($"Toast activated with arguments: {arguments}" ));

                // Handle the activation
                dekuContainerLocator.Current?.HandleReminderActivationAsync(arguments).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error handling toast activation: {ex}"));
        }
    }

    private string GetReminderBody(CalendarEvent calendarEvent, string brainName)
    {
        // Body is the brain name, a bullet, and the local start time in the culture's general
        // short "g" format, with a location line added only when one is set.
        var body = $"{brainName} • {calendarEvent.LocalStartDateTime:g}";

        if (!string.IsNullOrWhiteSpace(calendarEvent.Location))
        {
            body += $"\nLocation: {calendarEvent.Location}";
        }

        return body;
    }

    private bool IsApplicationFocused()
    {
        if (!OperatingSystem.IsWindows()) return false; // registered on every OS; user32 is Windows-only
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }

        // The app counts as focused only when the foreground window belongs to this process.
        GetWindowThreadProcessId(hwnd, out uint activeProcessId);
        uint currentProcessId = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
        return activeProcessId == currentProcessId;
    }

    private async Task CheckFutureEventsAsync()
    {
        try
        {
            List<CalendarEvent> currentEvents = new();

            lock (futureEventsLock)
            {
                // Due events are removed from the queue under the lock, so the timer hands each
                // one to ShowImmediateReminderAsync only once, even if that call declines to show
                // it.
                var now = DateTime.UtcNow;

                // Copy events whose reminders are due
                currentEvents = futureEvents
                    .Where(e => e.GetReminderTriggerUtc(TimeZoneInfo.Local) <= now && !e.IsDismissed)
                    .ToList();

                // Remove sent reminders
                foreach (var calendarEvent in currentEvents)
                {
                    futureEvents.Remove(calendarEvent);
                }
            }

            // Show all reminders
            var tasks = currentEvents.Select(async calendarEvent =>
            {
                try
                {
                    await ShowImmediateReminderAsync(calendarEvent);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Error showing reminder for event {calendarEvent.Id}: {ex}"));
                }
            });

            // Wait for all to complete
            await Task.WhenAll(tasks);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error in CheckFutureEventsAsync: {ex}"));
        }
    }

    public void Dispose()
    {
        // Stops the periodic checks; queued events are not shown after this.
        futureEventsTimer?.Dispose();
    }
}
