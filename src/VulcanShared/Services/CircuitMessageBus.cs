using TheBrain.Sys.Logging;

namespace VulcanShared.Services;

/// <summary>In-process bus: Publish hands the message to each subscriber in turn; one that throws is logged and skipped.</summary>
public class CircuitMessageBus : ICircuitMessageBus
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.CircuitMessageBus");

    public event EventHandler<CircuitMessage>? OnMessage;

    public int SubscriberCount => OnMessage?.GetInvocationList().Length ?? 0;

    /// <summary>Message types that are published too often to log.</summary>
    public HashSet<string> SuppressedLogMessageTypes { get; } = new();

    public void Publish(string messageType, string? payload, int circuitId, CircuitMessageSource source)
        => Publish(new CircuitMessage(messageType, payload, circuitId, source));

    public void Publish(CircuitMessage message)
    {
        if (!SuppressedLogMessageTypes.Contains(message.MessageType))
        {
            logger.Debug(LogMessage.Create($"Circuit message '{message.MessageType}' for window {message.WindowId} from {message.Source}"));
        }

        foreach (EventHandler<CircuitMessage> handler in OnMessage?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try
            {
                handler(this, message);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Circuit message '{message.MessageType}' handler failed: {ex}"));
            }
        }
    }
}
