namespace Venus;

/// <summary>
/// Counts the overlays (dialogs, popovers) shown over a page; native views such as web embeds hide
/// behind a snapshot while any is open.
/// </summary>
public class BackgroundOverlayEventManager
{
    private int _overlayDepth;

    public int OverlayDepth => Volatile.Read(ref _overlayDepth);

    public event EventHandler? OnOverlayShowing;
    public event EventHandler? OnOverlayHiding;

    public void NotifyOverlayShowing()
    {
        Interlocked.Increment(ref _overlayDepth);
        OnOverlayShowing?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyOverlayHiding()
    {
        if (Interlocked.Decrement(ref _overlayDepth) < 0) Interlocked.Exchange(ref _overlayDepth, 0);
        OnOverlayHiding?.Invoke(this, EventArgs.Empty);
    }
}
