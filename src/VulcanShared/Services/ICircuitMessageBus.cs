namespace VulcanShared.Services;

/// <summary>Delivers circuit messages to every subscriber in the process.</summary>
public interface ICircuitMessageBus
{
    event EventHandler<CircuitMessage>? OnMessage;

    int SubscriberCount { get; }

    void Publish(CircuitMessage message);

    void Publish(string messageType, string? payload, int circuitId, CircuitMessageSource source);
}
