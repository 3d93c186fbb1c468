namespace TheBrain.Core.Model;

/// <summary>An event on a thought, with an optional reminder.</summary>
public class CalendarEvent
{
    public Guid Id { get; set; }
}
