using TheBrain.Sys.Logging;

namespace VulcanShared.Services;

/// <summary>In-process bus: Publish hands the message to each subscriber in turn; one that throws is logged and skipped.</summary>
public class CircuitMessageBus : ICircuitMessageBus
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Services.CircuitMessageBus");

    public event EventHandler<CircuitMessage>? OnMessage;

    public int SubscriberCount => OnMessage?.GetInvocationList().Length ?? 0;

    public void Publish(string messageType, string? payload, int circuitId, CircuitMessageSource source)
        => Publish(new CircuitMessage(messageType, payload, circuitId, source));

    public void Publish(CircuitMessage message)
    {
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
