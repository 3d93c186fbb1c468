using TheBrain.Sys;
using Venus.Controls.Dialogs;
using VulcanShared.Services;

namespace Deku.Services;

/// <summary>Shows dialog contents as hosted dialogs (in windows of their own when the dialog window service takes them) and waits for their result.</summary>
public class HostedDialogService
{
    private readonly IDialogWindowService? _dialogWindows;
    private readonly List<HostedDialogRequest> _open = new();
    private readonly List<HostedDialogRequest> _inPage = new();

    private readonly ICrossCircuitOverlayService? _overlays;

    public HostedDialogService(IServiceProvider services)
    {
        _dialogWindows = (IDialogWindowService?)services.GetService(typeof(IDialogWindowService));
        _overlays = (ICrossCircuitOverlayService?)services.GetService(typeof(ICrossCircuitOverlayService));
    }

    /// <summary>The dialogs shown and not yet closed.</summary>
    public IReadOnlyList<HostedDialogRequest> OpenDialogs { get { lock (_open) return _open.ToList(); } }

    /// <summary>The open dialogs that no window of their own took: the page shows them (HostedDialogs).</summary>
    public IReadOnlyList<HostedDialogRequest> InPageDialogs { get { lock (_open) return _inPage.ToList(); } }

    public event Action? InPageDialogsChanged;

    public bool HasOpenModalWindow => OpenDialogs.Count > 0;

    public void BringModalWindowForward() => OpenDialogs.LastOrDefault()?.BringToFront?.Invoke();

    public async Task<object?> ShowAsync<T>(IDictionary<string, object?>? parameters = null, HostedDialogSpec? spec = null)
    {
        var request = new HostedDialogRequest(typeof(T), spec ?? new HostedDialogSpec(), parameters);
        lock (_open) _open.Add(request);
        var overlayId = "dialog-" + Guid.NewGuid();
        _overlays?.NotifyOverlayShowing(overlayId, false); // the window's toolbar is blocked while the dialog is open
        try
        {
            if (_dialogWindows is not { IsEnabled: true } || await _dialogWindows.ShowAsync(request) == null)
            {
                lock (_open) _inPage.Add(request);
                InPageDialogsChanged?.Invoke();
            }
            return await request.Completion;
        }
        finally
        {
            bool inPage;
            lock (_open) inPage = _open.Remove(request) && _inPage.Remove(request);
            if (inPage) InPageDialogsChanged?.Invoke();
            _overlays?.NotifyOverlayHiding(overlayId);
        }
    }
}
