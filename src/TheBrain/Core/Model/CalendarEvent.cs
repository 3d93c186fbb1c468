namespace TheBrain.Core.Model;

/// <summary>An event on a thought, with an optional reminder.</summary>
public class CalendarEvent
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
    /// <summary>The thought the event is on.</summary>
    public Guid SourceId { get; set; }
    public string? Summary { get; set; }
    public string? Location { get; set; }
    public DateTime StartUtc { get; set; }
    /// <summary>Minutes before the start that the reminder is due; null for no reminder.</summary>
    public int? ReminderMinutes { get; set; }
    public bool IsDismissed { get; set; }

    public DateTime LocalStartDateTime => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(StartUtc, DateTimeKind.Utc), TimeZoneInfo.Local);

    /// <summary>When the reminder is due (UTC), or null without one; <paramref name="timeZone"/> is where the event is seen.</summary>
    public DateTime? GetReminderTriggerUtc(TimeZoneInfo timeZone) =>
        ReminderMinutes is { } minutes ? DateTime.SpecifyKind(StartUtc, DateTimeKind.Utc).AddMinutes(-minutes) : null;
}
