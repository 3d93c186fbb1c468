// Stand-in for Windows.UI.Notifications (the OS notification centre): keeps the toasts shown.
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications;

public enum ToastTemplateType
{
    ToastText01,
    ToastText02,
    ToastText03,
    ToastText04,
}

public enum NotificationSetting
{
    Enabled,
    DisabledForApplication,
    DisabledForUser,
    DisabledByGroupPolicy,
    DisabledByManifest,
}

public static class ToastNotificationManager
{
    private static readonly List<ToastNotification> _shown = new();

    public static IReadOnlyList<ToastNotification> Shown
    {
        get { lock (_shown) return _shown.ToList(); }
    }

    public static ToastNotifier CreateToastNotifier(string applicationId) => new(applicationId);

    public static XmlDocument GetTemplateContent(ToastTemplateType type)
    {
        var lines = type switch { ToastTemplateType.ToastText01 => 1, ToastTemplateType.ToastText02 => 2, _ => 3 };
        var texts = string.Concat(Enumerable.Range(1, lines).Select(i => $"<text id=\"{i}\"></text>"));
        var document = new XmlDocument();
        document.LoadXml($"<toast><visual><binding template=\"{type}\">{texts}</binding></visual></toast>");
        return document;
    }

    internal static void Add(ToastNotification toast)
    {
        lock (_shown) _shown.Add(toast);
    }
}

public class ToastNotifier(string applicationId)
{
    public string ApplicationId { get; } = applicationId;

    public NotificationSetting Setting => NotificationSetting.Enabled;

    public void Show(ToastNotification notification) => ToastNotificationManager.Add(notification);
}

public class ToastNotification(XmlDocument content)
{
    public event Action<ToastNotification, object>? Activated;

    public XmlDocument Content { get; } = content;
    public string? Tag { get; set; }
    public string? Group { get; set; }

    /// <summary>Acts as a person clicking the toast: raises Activated with the toast's launch arguments.</summary>
    public void Activate()
    {
        var toast = Content.SelectSingleNode("/toast") as XmlElement;
        Activated?.Invoke(this, new ToastActivatedEventArgs { Arguments = toast?.GetAttribute("launch") ?? string.Empty });
    }
}

public class ToastActivatedEventArgs
{
    public string Arguments { get; init; } = string.Empty;
}
