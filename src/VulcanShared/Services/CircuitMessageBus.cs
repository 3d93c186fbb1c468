using TheBrain.Sys.Logging;

namespace VulcanShared.Services;

public enum CircuitMessageSource
{
    WindowPage, Deku, ContainerPage, Host, ServerApp, Container, External, Global, ContentView, E2E, Circuit, MainWindow, Server, WebPage, Window
}

/// <summary>A message between circuits (windows, tabs) and the server; WindowId 0 is every window.</summary>
public class CircuitMessage
{
    public CircuitMessage(string messageType, string? payload, int windowId, CircuitMessageSource source)
    {
        MessageType = messageType;
        Payload = payload;
        WindowId = windowId;
        Source = source;
    }

    public string MessageType { get; }
    public string? Payload { get; set; }
    public int WindowId { get; }
    public CircuitMessageSource Source { get; }
    public Guid? TargetTabId { get; set; }
    public Guid? SourceTabId { get; set; }
}

public interface ICircuitMessageBus
{
    event EventHandler<CircuitMessage>? OnMessage;
    int SubscriberCount { get; }
    void Publish(CircuitMessage message);
    void Publish(string messageType, string? payload, int windowId, CircuitMessageSource source);
}

/// <summary>In-process publish/subscribe between circuits: each message goes to every subscriber.</summary>
public class CircuitMessageBus : ICircuitMessageBus
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.CircuitMessageBus");

    public event EventHandler<CircuitMessage>? OnMessage;
    public int SubscriberCount => OnMessage?.GetInvocationList().Length ?? 0;
    public HashSet<string> SuppressedLogMessageTypes { get; } = new();

    public void Publish(string messageType, string? payload, int windowId, CircuitMessageSource source)
        => Publish(new CircuitMessage(messageType, payload, windowId, source));

    public void Publish(CircuitMessage message)
    {
        foreach (EventHandler<CircuitMessage> handler in OnMessage?.GetInvocationList() ?? [])
        {
            try
            {
                handler(this, message);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Circuit message '{message.MessageType}' handler failed: {ex.Message}"));
            }
        }
    }
}
