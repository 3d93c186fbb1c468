using TheBrain.Sys.Logging;

namespace Venus;

/// <summary>Per-circuit UI session: dark mode and the alert being shown.</summary>
public class VenusSession
{
    private static readonly ILogger logger = LogManager.GetLogger("Venus.VenusSession");
    private bool? _isDark;

    public event Func<object?, EventArgs, Task>? IsDarkChanged;

    /// <summary>Raised when an alert shows or is answered.</summary>
    public event Action? AlertChanged;

    public bool? IsDark
    {
        get => _isDark;
        // Setting the same value raises nothing. The handlers' task is discarded, so their
        // failures go unobserved.
        set { if (_isDark == value) return; _isDark = value; _ = IsDarkChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>The alert on screen: title, message, button labels and their actions.</summary>
    public (string Title, string Message, string[] Buttons, Func<Task>[]? Actions)? Alert { get; private set; }

    public bool HasAlertDialog => Alert != null;

    public void DisplayAlert(string message, string title, string[]? buttons = null, Func<Task>[]? actions = null,
        bool allowHtml = false, bool ignoreIfAlreadyShowingAlert = false, object? owner = null)
    {
        if (ignoreIfAlreadyShowingAlert && HasAlertDialog) return;
        logger.Info(LogMessage.Create($"Alert: {title}"));
        // Without buttons there is a single "OK" button. A shown alert is replaced unless
        // ignoreIfAlreadyShowingAlert is set.
        Alert = (title, message, buttons ?? new[] { "OK" }, actions);
        AlertChanged?.Invoke();
    }

    /// <summary>Answers the alert with the button at the index and runs its action.</summary>
    public async Task AnswerAlertAsync(int button)
    {
        var alert = Alert;
        // The alert is cleared and AlertChanged raised before the action runs, so the action can
        // show a new alert.
        Alert = null;
        AlertChanged?.Invoke();
        // A button with no action, or at or past the end of the actions, only closes the alert.
        if (alert?.Actions is { } actions && button < actions.Length && actions[button] != null) await actions[button]();
    }
}
