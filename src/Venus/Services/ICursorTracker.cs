namespace Venus.Services;

/// <summary>Follows the mouse on the screen while someone asks for it (a tab being dragged out of its window).</summary>
public interface ICursorTracker
{
    event EventHandler<MouseMoveEventArgs>? OnCursorMove;
    void RequestTracking();
    void ReleaseTracking();

    /// <summary>A screen position of the cursor, and whether it lies outside the window the drag started in.</summary>
    public class MouseMoveEventArgs(double x, double y, bool isOutOfWindow) : EventArgs
    {
        public double X { get; } = x;
        public double Y { get; } = y;
        public bool IsOutOfWindow { get; } = isOutOfWindow;
    }
}
