using TheBrain.Client.Model;
using Venus;

namespace VulcanShared.Model;

/// <summary>The client's session: its account and the user's keyboard shortcuts (command id to bindings).</summary>
public class VulcanClientInfo
{
    private readonly object _gate = new();
    private Dictionary<string, List<KeyboardInputBinding>> _inputBindings = new();

    private bool _presentationMode;

    public Guid ClientId { get; } = Guid.NewGuid();

    public UserSettings UserSettings { get; set; } = new();

    /// <summary>The notifications shown now; a notification leaves after its time.</summary>
    public List<VenusNotification> Notifications { get; } = new();

    public event EventHandler<bool>? PresentationModeChanged;

    public bool IsPresentationMode
    {
        get => _presentationMode;
        set { if (_presentationMode == value) return; _presentationMode = value; PresentationModeChanged?.Invoke(this, value); }
    }

    /// <summary>Shows the notification until the user dismisses it; one with the same id replaces it.</summary>
    public void AddNotification(VenusNotification notification)
    {
        lock (Notifications)
        {
            Notifications.RemoveAll(n => n.Id == notification.Id);
            Notifications.Add(notification);
        }
    }

    public async Task ShowNotificationAndAutoDismissAsync(VenusNotification notification, int milliseconds)
    {
        lock (Notifications) Notifications.Add(notification);
        await Task.Delay(milliseconds);
        lock (Notifications) Notifications.Remove(notification);
    }

    public Account? Account { get; set; }

    /// <summary>The signed-in user, or the local user when signed out.</summary>
    public Guid UserId => Account?.UserId ?? Account.LOCAL_USER_ID;

    public bool IsLoggedIn => Account?.UserId is { } userId && userId != Account.LOCAL_USER_ID;

    /// <summary>Set when the native menu shows Undo/Redo, so that the page's context menu leaves them out.</summary>
    public bool NativeMenuOwnsSystemUndoRedo { get; set; }

    public event EventHandler? KeyboardShortcutsChanged;

    /// <summary>The host that links to the user's thoughts name; the local user's brains are on no server.</summary>
    public Task<string?> GetBrainThoughtLinkRemoteHostAsync() => Task.FromResult<string?>(null);

    public Dictionary<string, List<KeyboardInputBinding>> GetLoadedInputBindings()
    {
        lock (_gate)
            return _inputBindings.ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
    }

    /// <summary>Takes the user's shortcuts and tells those that show them.</summary>
    public void LoadInputBindings(Dictionary<string, List<KeyboardInputBinding>> bindings)
    {
        lock (_gate)
            _inputBindings = new(bindings);
        KeyboardShortcutsChanged?.Invoke(this, EventArgs.Empty);
    }
}
