/*
 * Polls the host for the screen cursor position while any caller has requested tracking, and
 * raises OnCursorMove for real moves. Each move carries whether the point lies outside the window
 * that was focused when tracking began. Request and release calls are reference-counted. The first
 * request picks a source window, reads its bounds and starts a 16 ms timer, and the last release
 * stops the timer. Each tick starts at most one asynchronous position query at a time.
 */
using System.Drawing;
using System.Timers;
using Deku.Services;
using Venus.Services;
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

public class ElectronCursorTracker : ICursorTracker, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronCursorTracker");

    public event EventHandler<ICursorTracker.MouseMoveEventArgs>? OnCursorMove;

    private System.Timers.Timer? _timer;
    /// <summary>
    /// Counts outstanding RequestTracking calls. Only the change from 0 to 1 starts tracking.
    /// </summary>
    private int _trackingRequestDepth;
    private (double X, double Y) _lastCursorPosition;
    private int _sourceWindowId;
    private Rectangle _sourceWindowBounds;
    private bool _isProcessingTick;

    private class CursorPositionResult
    {
        public bool Success { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public void RequestTracking()
    {
        _trackingRequestDepth++;
        if (_trackingRequestDepth == 1)
        {
            StartCursorTracking();
        }
    }

    /// <summary>
    /// Extra releases clamp the count at zero and just stop the timer again. Two requests followed
    /// by one release keep tracking alive.
    /// </summary>
    public void ReleaseTracking()
    {
        _trackingRequestDepth--;
        if (_trackingRequestDepth <= 0)
        {
            _trackingRequestDepth = 0;
            StopCursorTracking();
        }
    }

    /// <summary>
    /// Runs as async void, so the timer starts only after the focus and bounds lookups finish. The
    /// timer may not exist yet right after RequestTracking returns.
    /// </summary>
    private async void StartCursorTracking()
    {
        _sourceWindowBounds = new Rectangle(0, 0, 0, 0);
        _isProcessingTick = false;
        _lastCursorPosition = (0, 0);

        BrowserWindow? focusedWindow = null;
        // A window whose focus query throws is skipped and the search continues.
        foreach (var win in ElectronWindowManager.ValidBrowserWindows)
        {
            try
            {
                bool isFocused = await win.IsFocusedAsync();
                if (isFocused)
                {
                    focusedWindow = win;
                    break;
                }
            }
            catch
            {
            }
        }

        if (focusedWindow == null)
        {
            // With no focused window, the first valid window becomes the source. With no windows
            // at all, the id is 0 and the bounds stay empty.
            focusedWindow = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault();
        }
        
        _sourceWindowId = focusedWindow?.Id ?? 0;
        if (focusedWindow != null)
        {
            try
            {
                _sourceWindowBounds = await ElectronWindowManager.GetWindowBoundsAsync(focusedWindow.Id);
            }
            catch
            {
                _sourceWindowBounds = new Rectangle(0, 0, 0, 0);
            }
        }

        // Tracking may have been released during the awaits above. Checking the count again
        // prevents a timer that nothing would stop, and the null check prevents a second timer.
        if (_timer == null && _trackingRequestDepth > 0)
        {
            // 1000 / 16 gives about 62 polls per second.
            _timer = new System.Timers.Timer(16);
            _timer.Elapsed += OnTimerTick;
            _timer.AutoReset = true;
            _timer.Start();
        }
    }

    private void StopCursorTracking()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Elapsed -= OnTimerTick;
            _timer.Dispose();
            _timer = null;
        }
        _isProcessingTick = false;
    }

    private void OnTimerTick(object? sender, ElapsedEventArgs e)
    {
        // A tick that arrives while the previous query is still pending is dropped, so slow
        // replies do not pile up.
        if (_isProcessingTick)
        {
            return;
        }

        _isProcessingTick = true;
        _ = OnTimerTickAsync();
    }

    private async Task OnTimerTickAsync()
    {
        try
        {
            // The 100 ms timeout keeps one slow reply from blocking later ticks for long. A failed
            // or empty reply just skips this tick.
            var result = await HostHookHelper.CallAsync<CursorPositionResult>("cursor-getPosition", TimeSpan.FromMilliseconds(100), logger);
            if (result?.Success != true)
            {
                return;
            }

            double cursorX = result.X;
            double cursorY = result.Y;

            // Moves under one pixel on both axes are ignored. From (100,100), a reading of
            // (100.5,100.8) is dropped but (101,100) is reported.
            if (Math.Abs(cursorX - _lastCursorPosition.X) < 1 && Math.Abs(cursorY - _lastCursorPosition.Y) < 1)
            {
                return;
            }
            _lastCursorPosition = (cursorX, cursorY);

            bool isOutOfBounds = IsOutOfBounds(cursorX, cursorY);
            OnCursorMove?.Invoke(this, new ICursorTracker.MouseMoveEventArgs(cursorX, cursorY, isOutOfBounds));
        }
        catch (Exception ex)
        {
            logger.Debug(LogMessage.Create($"OnTimerTick error: {ex.Message}"));
        }
        finally
        {
            // Clears the flag on every path, including early returns and errors, so the next tick
            // can query again.
            _isProcessingTick = false;
        }
    }

    private bool IsOutOfBounds(double x, double y)
    {
        // A width of 0 means the source bounds are unknown, so no position counts as out of
        // bounds.
        if (_sourceWindowBounds.Width == 0)
        {
            return false;
        }

        // The edges count as inside. For X=0 and Width=800, x=800 is inside and x=800.5 is
        // outside.
        return x < _sourceWindowBounds.X || x > _sourceWindowBounds.X + _sourceWindowBounds.Width ||
               y < _sourceWindowBounds.Y || y > _sourceWindowBounds.Y + _sourceWindowBounds.Height;
    }

    public void Dispose()
    {
        StopCursorTracking();
    }
}
