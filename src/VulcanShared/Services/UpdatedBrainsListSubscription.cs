using TheBrain.Core;

namespace VulcanShared.Services;

public enum BrainChangeType
{
    Added,
    Updated,
    Removed
}

/// <summary>A change of a user's list of brains.</summary>
public class UpdatedBrainsListEventArgs : EventArgs
{
    public Guid UserId { get; init; }
    public Guid BrainId { get; init; }
    public BrainChangeType ChangeType { get; init; }
    public bool IsDeleting { get; init; }
    public bool IsDeleted { get; init; }
}

/// <summary>Listens to the brains-list changes of one user at a time.</summary>
public class UpdatedBrainsListSubscription : IDisposable
{
    private readonly EventBus _eventBus;
    private readonly Func<object, UpdatedBrainsListEventArgs, Task> _handler;
    private Guid? _userId;

    public UpdatedBrainsListSubscription(EventBus eventBus, Func<object, UpdatedBrainsListEventArgs, Task> handler)
    {
        _eventBus = eventBus;
        _handler = handler;
    }

    public void SubscribeTo(Guid userId)
    {
        Dispose();
        _userId = userId;
        _eventBus.SubscribeToUpdatedBrainsList(userId, _handler);
    }

    public void Dispose()
    {
        if (_userId is { } userId) _eventBus.UnsubscribeFromUpdatedBrainsList(userId, _handler);
        _userId = null;
    }
}
