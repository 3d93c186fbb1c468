namespace VulcanShared.Services;

/// <summary>A message between the server app, the host and the circuits (windows, tabs, views).</summary>
public class CircuitMessage
{
    public CircuitMessage(string messageType, string? payload, int circuitId, CircuitMessageSource source)
    {
        MessageType = messageType;
        Payload = payload;
        WindowId = circuitId;
        Source = source;
    }

    /// <summary>A message for all windows.</summary>
    public CircuitMessage(string messageType, string? payload, CircuitMessageSource source) : this(messageType, payload, 0, source) { }

    public string MessageType { get; }

    public string? Payload { get; set; }

    /// <summary>The window the message is for or from; 0 for all.</summary>
    public int WindowId { get; }

    public CircuitMessageSource Source { get; }

    /// <summary>The tab the message is for; null for every tab.</summary>
    public Guid? TargetTabId { get; set; }

    /// <summary>The tab the message comes from; null when it is not a tab's.</summary>
    public Guid? SourceTabId { get; set; }
}
