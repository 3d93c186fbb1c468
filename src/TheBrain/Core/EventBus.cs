using TheBrain.Sys.Logging;

namespace TheBrain.Core;

/// <summary>Process-wide events, subscribed per client id.</summary>
public class EventBus
{
    private static readonly ILogger logger = LogManager.GetLogger("TheBrain.Core.EventBus");

    private readonly Dictionary<Guid, List<Func<object, AccountChangedEventArgs, Task>>> _accountChanged = new();

    public void SubscribeToAccountChanged(Guid clientId, Func<object, AccountChangedEventArgs, Task> handler)
    {
        lock (_accountChanged)
        {
            if (!_accountChanged.TryGetValue(clientId, out var handlers))
                _accountChanged[clientId] = handlers = new();
            handlers.Add(handler);
        }
    }

    public void UnsubscribeFromAccountChanged(Guid clientId, Func<object, AccountChangedEventArgs, Task> handler)
    {
        lock (_accountChanged)
            if (_accountChanged.TryGetValue(clientId, out var handlers))
                handlers.Remove(handler);
    }

    /// <summary>Runs the client's account-changed handlers one after another; a failing one is logged.</summary>
    public async Task PublishAccountChangedAsync(Guid clientId, object sender, AccountChangedEventArgs e)
    {
        List<Func<object, AccountChangedEventArgs, Task>> handlers;
        lock (_accountChanged)
            handlers = _accountChanged.TryGetValue(clientId, out var list) ? list.ToList() : new();
        foreach (var handler in handlers)
        {
            try
            {
                await handler(sender, e);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create("Account changed handler failed: " + ex));
            }
        }
    }
}
