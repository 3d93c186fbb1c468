using System.Collections.Concurrent;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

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

    private readonly ConcurrentDictionary<Guid, List<Func<object, UpdatedBrainsListEventArgs, Task>>> _brainsList = new();

    public void SubscribeToUpdatedBrainsList(Guid userId, Func<object, UpdatedBrainsListEventArgs, Task> handler)
    {
        var list = _brainsList.GetOrAdd(userId, _ => new());
        lock (list) list.Add(handler);
    }

    public void UnsubscribeFromUpdatedBrainsList(Guid userId, Func<object, UpdatedBrainsListEventArgs, Task> handler)
    {
        if (_brainsList.TryGetValue(userId, out var list))
            lock (list) list.Remove(handler);
    }

    public async Task RaiseUpdatedBrainsListAsync(object sender, UpdatedBrainsListEventArgs args)
    {
        if (!_brainsList.TryGetValue(args.UserId, out var list)) return;
        Func<object, UpdatedBrainsListEventArgs, Task>[] handlers;
        lock (list) handlers = list.ToArray();
        foreach (var handler in handlers) await handler(sender, args);
    }
}
