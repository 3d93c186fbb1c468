using TheBrain.Client;
using Venus.Controls.Dialogs;
using VulcanShared.Services;

namespace TheBrain.Sys;

/// <summary>
/// A request to show a dialog component (its type and parameters) hosted in a window of its own.
/// It completes, with the dialog's result, when the dialog closes.
/// </summary>
public class HostedDialogRequest
{
    private readonly TaskCompletionSource<object?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Dictionary<string, object?> _parameters;

    public HostedDialogRequest(Type contentType, HostedDialogSpec spec, IDictionary<string, object?>? parameters = null)
    {
        ContentType = contentType;
        Spec = spec;
        _parameters = parameters == null ? new() : new(parameters);
    }

    public Type ContentType { get; }
    public HostedDialogSpec Spec { get; }
    public IReadOnlyDictionary<string, object?> Parameters => _parameters;
    public bool IsSingleInstance => Spec.Instances != DialogInstances.Many;
    public WindowPageAnchor? WindowAnchor { get; init; }
    public WindowPageAnchor? WindowGrowsFrom { get; init; }
    public WindowScreenBounds? WindowBounds { get; init; }
    public WindowDisplayState WindowDisplayState { get; init; }
    public bool WindowTakesFocus { get; init; } = true;
    public int? ShowCount { get; set; }

    /// <summary>Brings the dialog's window forward (set by the host that shows it).</summary>
    public Action? BringToFront { get; set; }

    /// <summary>Highlights the dialog's window in a colour, or stops (set by the host that shows it).</summary>
    public Action<bool, string>? HighlightWindow { get; set; }

    /// <summary>Raised when the parameters change while the dialog is open.</summary>
    public event Action? ParametersUpdated;

    public Task<object?> Completion => _completion.Task;
    public bool IsCompleted => _completion.Task.IsCompleted;

    public bool IsSameDialogAs(HostedDialogRequest other) => other.ContentType == ContentType;

    public void UpdateParameters(IReadOnlyDictionary<string, object?> parameters)
    {
        foreach (var (key, value) in parameters) _parameters[key] = value;
        ParametersUpdated?.Invoke();
    }

    /// <summary>A parameter the dialog is shown again with after its page recovers.</summary>
    public void SetReopenParameter(string name, object? value) => _parameters[name] = value;

    public void Complete() => _completion.TrySetResult(null);

    public void Complete(object? result) => _completion.TrySetResult(result);
}
