using Venus.Model;

namespace VulcanShared;

/// <summary>A notification of the app's notification list.</summary>
public class VenusNotification
{
    public VenusNotification(NotificationType type, Guid DefaultNotificationId) => (Type, Id) = (type, DefaultNotificationId);

    public NotificationType Type { get; }
    public Guid Id { get; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
}
