/*
 * Schedules calendar reminders and shows them as Electron desktop notifications. A reminder whose
 * trigger time has passed is shown at once; a later one waits in a locked list that a ten-second
 * timer, started by InitializeAsync, polls, moving out due events and showing them. A set of shown
 * event ids keeps an event from being notified twice until it is rescheduled or forced through
 * ShowReminderNowAsync. Clicking a notification hands a brainId/eventId/sourceId string to the
 * current container and focuses the first valid window, and Dispose stops the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deku.Services.Platform;
using Norvanex.Pages;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Core.Model;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Control;

namespace Norvanex.Services
{
    /// <summary>
    /// Electron desktop notification manager service implementation
    /// </summary>
    public class ElectronNotificationManagerService : INotificationManagerService, IDisposable
    {
        readonly BrainPageLocator brainPageLocator;
        readonly ElectronDekuContainerLocator dekuContainerLocator;
        static readonly ILogger logger = LogManager.GetLogger("Norvanex.NotificationManagerService");
        bool isInitialized = false;
        /// <summary>
        /// Created only by InitializeAsync, so reminders queued before that call wait in the list
        /// until the timer starts.
        /// </summary>
        System.Threading.Timer? futureEventsTimer;
        /// <summary>
        /// Pending reminders whose trigger time had not passed when scheduled, kept at one entry
        /// per event id and guarded by futureEventsLock.
        /// </summary>
        readonly List<CalendarEvent> futureEvents = new List<CalendarEvent>();
        readonly object futureEventsLock = new object();
        /// <summary>
        /// Ids of events already notified, guarded by displayedLock, used to suppress repeat
        /// notifications for the same event.
        /// </summary>
        readonly HashSet<Guid> displayedNotificationIds = new HashSet<Guid>();
        readonly object displayedLock = new object();
        /// <summary>
        /// Last name given for each brain id, read when building a notification body.
        /// </summary>
        readonly Dictionary<Guid, string> brainNames = new Dictionary<Guid, string>();

        public ElectronNotificationManagerService(
            BrainPageLocator brainPageLocator,
            ElectronDekuContainerLocator dekuContainerLocator)
        {
            this.brainPageLocator = brainPageLocator;
            this.dekuContainerLocator = dekuContainerLocator;
        }

        /// <summary>
        /// Only the first successful call creates the timer, first firing after ten seconds and
        /// then every ten seconds; if creation throws, isInitialized stays false so a later call
        /// tries again.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (!isInitialized)
            {
                try
                {
                    // The returned task is discarded, so the callback goes through the wrapper
                    // that catches and logs every exception from the check.
                    futureEventsTimer = new System.Threading.Timer(state => { _ = CheckFutureEventsSafelyAsync(); },
                        null,
                        TimeSpan.FromSeconds(10),
                        TimeSpan.FromSeconds(10));

                    isInitialized = true;
                    
                    logger.Info(LogMessage.Create("Electron notification manager initialized"));
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create("Failed to initialize notification manager: " + ex.Message));
                }
            }

            await Task.CompletedTask;
        }

        async Task CheckFutureEventsSafelyAsync()
        {
            try
            {
                await CheckFutureEventsAsync();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Error checking future events: " + ex.Message));
            }
        }

        /// <summary>
        /// Returns only whether the platform supports notifications; no permission prompt is made,
        /// and AreNotificationsEnabledAsync gives the same answer.
        /// </summary>
        public async Task<bool> RequestNotificationPermissionAsync()
        {
            var isSupported = await Electron.Notification.IsSupportedAsync();
            return isSupported;
        }

        public async Task<bool> AreNotificationsEnabledAsync()
        {
            var isSupported = await Electron.Notification.IsSupportedAsync();
            return isSupported;
        }

        /// <summary>
        /// Returns false with no reminder offset or a dismissed event; otherwise, for example, a
        /// trigger ten minutes in the past shows the notification now and returns whether it was
        /// shown, while a trigger thirty minutes ahead queues the event and returns true.
        /// </summary>
        public async Task<bool> ScheduleReminderAsync(CalendarEvent calendarEvent, string brainName)
        {
            if (calendarEvent.ReminderMinutes == null || calendarEvent.IsDismissed)
            {
                return false;
            }

            // Recorded before either path so both the immediate and the timer-driven notification
            // use this name.
            brainNames[calendarEvent.BrainId] = brainName;

            var reminderTime = calendarEvent.GetReminderTriggerUtc(TimeZoneInfo.Local);
            if (reminderTime.HasValue && reminderTime.Value <= DateTime.UtcNow)
            {
                var shown = await ShowImmediateReminderAsync(calendarEvent);
                return shown;
            }

            lock (futureEventsLock)
            {
                futureEvents.RemoveAll(e => e.Id == calendarEvent.Id);
                futureEvents.Add(calendarEvent);
            }

            lock (displayedLock)
            {
                // Clearing the mark lets a rescheduled event notify again even if an earlier
                // reminder for it was already shown.
                displayedNotificationIds.Remove(calendarEvent.Id);
            }

            return true;
        }

        /// <summary>
        /// Returns false when the event's brain is the active tab, when the event was already
        /// notified, or when notifications are unsupported; returns true only once Show has been
        /// called.
        /// </summary>
        async Task<bool> ShowImmediateReminderAsync(CalendarEvent calendarEvent)
        {
            if (brainPageLocator.IsBrainActiveTab(calendarEvent.BrainId))
            {
                return false;
            }

            lock (displayedLock)
            {
                if (displayedNotificationIds.Contains(calendarEvent.Id))
                {
                    return false;
                }
            }

            try
            {
                var isSupported = await Electron.Notification.IsSupportedAsync();
                if (!isSupported)
                {
                    return false;
                }

                var brainName = brainNames.TryGetValue(calendarEvent.BrainId, out var name) ? name : "Unknown Brain";

                // Captured by the click handler below, so the payload reflects the event as it was
                // when the notification was built.
                var reminderData = $"brainId={calendarEvent.BrainId};eventId={calendarEvent.Id};sourceId={calendarEvent.SourceId}";

                var notificationOptions = new NotificationOptions(
                    calendarEvent.Summary ?? "Event Reminder",
                    GetReminderBody(calendarEvent, brainName))
                {
                    OnClick = () =>
                    {
                        HandleNotificationClick(reminderData);
                    }
                };

                Electron.Notification.Show(notificationOptions);

                // Marked only after Show, so an exception before this point leaves the event
                // eligible to be shown later.
                lock (displayedLock)
                {
                    displayedNotificationIds.Add(calendarEvent.Id);
                }

                logger.Info(LogMessage.Create($"Reminders: showed OS notification for event {calendarEvent.Id} ({calendarEvent.Summary})"));

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Failed to show reminder: {ex}"));
                return false;
            }
        }

        /// <summary>
        /// The container's activation task is not awaited; its errors are logged by
        /// EnableExceptionLogging, and the window is focused even when there is no current
        /// container.
        /// </summary>
        void HandleNotificationClick(string reminderData)
        {
            try
            {
                var currentContainer = dekuContainerLocator.Current;
                currentContainer?.HandleReminderActivationAsync(reminderData).EnableExceptionLogging(nameof(ElectronNotificationManagerService) + "." + nameof(HandleNotificationClick));
                FocusMainWindow();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error handling notification click: {ex}"));
            }
        }

        /// <summary>
        /// Removes only the pending entry; an event already notified stays in the displayed set.
        /// </summary>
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

        /// <summary>
        /// Keeps only reminders whose brain id is in the given set, so an empty set removes every
        /// pending reminder.
        /// </summary>
        public Task CancelRemindersForRemovedBrainsAsync(IReadOnlySet<Guid> existingBrainIds)
        {
            int removedCount;
            lock (futureEventsLock)
            {
                removedCount = futureEvents.RemoveAll(e => !existingBrainIds.Contains(e.BrainId));
            }

            if (removedCount > 0)
            {
                logger.Info(LogMessage.Create($"Cancelled {removedCount} scheduled reminder(s) for removed brain(s)"));
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Its scheduling result is discarded, so callers cannot tell a queued reminder from a
        /// skipped one.
        /// </summary>
        public async Task UpdateReminderAsync(CalendarEvent calendarEvent, string brainName)
        {
            await CancelReminderAsync(calendarEvent.Id);
            await ScheduleReminderAsync(calendarEvent, brainName);
        }

        /// <summary>
        /// Clears the displayed mark first so the event can notify again, though it is still
        /// skipped when its brain is the active tab or notifications are unsupported.
        /// </summary>
        public async Task ShowReminderNowAsync(CalendarEvent calendarEvent, string brainName)
        {
            brainNames[calendarEvent.BrainId] = brainName;

            lock (displayedLock)
            {
                displayedNotificationIds.Remove(calendarEvent.Id);
            }

            await ShowImmediateReminderAsync(calendarEvent);
        }

        /// <summary>
        /// Produces the brain name, a bullet, and the start in the current culture's short date and
        /// short time form, plus a Location line only when the location has visible text.
        /// </summary>
        string GetReminderBody(CalendarEvent calendarEvent, string brainName)
        {
            var body = $"{brainName} • {calendarEvent.LocalStartDateTime:g}";
            if (!string.IsNullOrWhiteSpace(calendarEvent.Location))
            {
                body += $"\nLocation: {calendarEvent.Location}";
            }
            return body;
        }

        bool IsWindowFocused()
        {
            return false;
        }

        void FocusMainWindow()
        {
            try
            {
                // The first valid browser window is treated as the main window; with none open
                // nothing is focused.
                var mainWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
                mainWindow?.Focus();
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Failed to focus main window: " + ex.Message));
            }
        }

        /// <summary>
        /// Due events are chosen and removed under the lock, then shown outside it because showing
        /// awaits; a removed event that is skipped, such as for an active tab, is not retried
        /// unless scheduled again.
        /// </summary>
        async Task CheckFutureEventsAsync()
        {
            try
            {
                var eventsToShow = new List<CalendarEvent>();

                lock (futureEventsLock)
                {
                    var now = DateTime.UtcNow;
                    eventsToShow = futureEvents
                        .Where(e =>
                        {
                            var r = e.GetReminderTriggerUtc(TimeZoneInfo.Local);
                            // Due events that are dismissed are neither shown nor removed, so they
                            // remain in the pending list.
                            return r.HasValue && r.Value <= now && !e.IsDismissed;
                        })
                        .ToList();

                    foreach (var e in eventsToShow)
                    {
                        futureEvents.Remove(e);
                    }
                }

                foreach (var calendarEvent in eventsToShow)
                {
                    // Each event has its own catch so one failure does not stop the remaining due
                    // reminders from showing.
                    try
                    {
                        await ShowImmediateReminderAsync(calendarEvent);
                    }
                    catch (Exception ex)
                    {
                        logger.Error(LogMessage.Create($"Error showing reminder for event {calendarEvent.Id}: {ex}"));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error in CheckFutureEventsAsync: {ex}"));
            }
        }

        public void Dispose()
        {
            // Stops further polling; reminders still in the pending list are left there and never
            // shown.
            futureEventsTimer?.Dispose();
        }
    }
}
