// Stand-in for ElectronNET.API.Notification: keeps the notifications shown.
using ElectronNET.API.Entities;

namespace ElectronNET.API;

public class Notification
{
    private readonly List<NotificationOptions> _shown = new();

    public IReadOnlyList<NotificationOptions> Shown
    {
        get { lock (_shown) return _shown.ToList(); }
    }

    public void Show(NotificationOptions notificationOptions)
    {
        lock (_shown) _shown.Add(notificationOptions);
    }

    public Task<bool> IsSupportedAsync() => Task.FromResult(true);
}
