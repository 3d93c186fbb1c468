using ElectronNET.API;
using ElectronNET.API.Entities;
using System;
using System.Threading.Tasks;
using Venus.Controls.AdvancedTabs;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Shows a drag overlay window through host hooks. Its state flags are plain fields with no
/// locking.
/// </summary>
public class ElectronDragFeedbackService : IDragFeedbackWrapper, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronDragFeedbackService");
    
    private readonly ElectronDekuBridge _dekuBridge;
    private bool _isActive;
    private bool _isDisposed;
    private bool _stopRequested;

    public ElectronDragFeedbackService(ElectronDekuBridge dekuBridge)
    {
        _dekuBridge = dekuBridge;
    }

    public bool IsActive => _isActive;

    public async Task<(double X, double Y)> GetCursorPositionAsync()
    {
        try
        {
            // Call the server hook to get cursor position
            var result = await HostHookHelper.CallAsync<CursorPositionResult>(
                "cursor-getPosition",
                TimeSpan.FromMilliseconds(100),
                logger);
            
            // On timeout, failure or an unsuccessful result, the position falls back to (100,
            // 100).
            if (result?.Success == true)
                return (result.X, result.Y);
        }
        catch
        {
            // Fall through to default
        }
        
        // Default position if server call fails
        return (100, 100);
    }

    public Task<string?> GetImagePathAsync(object draggedObjectInfo)
    {
        if (draggedObjectInfo is TabInfo tabInfo && !string.IsNullOrEmpty(tabInfo.IconSource))
        {
            // Return the full URL for the image
            var iconSource = tabInfo.IconSource;
            
            // If it's a root-relative path, prepend the application base URL
            if (iconSource.StartsWith("/") && !string.IsNullOrEmpty(ElectronWindowManager.BaseUrl))
            {
                iconSource = ElectronWindowManager.BaseUrl + iconSource;
            }
            
            return Task.FromResult<string?>(iconSource);
        }
        // Returns an empty string rather than null. StartDragFeedbackAsync treats an empty string
        // as nothing to show.
        return Task.FromResult<string?>(string.Empty);
    }

    public async Task StartDragFeedbackAsync(string imageSourcePath)
    {
        if (_isDisposed || string.IsNullOrEmpty(imageSourcePath))
            return;

        if (_isActive)
            return;

        // Cleared before the awaits, so a stop arriving while the start is in flight is recorded.
        _stopRequested = false;
        
        // Get the current title bar background color from CSS variable
        // This must be done client-side so CSS variable resolution happens correctly
        var backgroundColor = await _dekuBridge.GetCurrentTitleBarColorAsync();
        
        // Call the server hook to create the overlay window
        var result = await HostHookHelper.CallAsync<DragFeedbackResult>(
            "dragFeedback-start",
            TimeSpan.FromSeconds(2),
            logger,
            imageSourcePath,
            backgroundColor);
        
        if (result?.Success == true)
        {
            _isActive = true;
            // A stop or dispose during the start found _isActive false and did nothing, so the new
            // overlay is closed here.
            if (_stopRequested || _isDisposed)
                await StopDragFeedbackAsync();
        }
        else
        {
            logger.Warn(LogMessage.Create($"Failed to start drag feedback: {result?.Error ?? "Unknown error"}"));
        }
    }

    public void StopDragFeedback()
    {
        // Fire and forget - but we do track the _isActive state immediately
        _ = StopDragFeedbackAsync();
    }

    public async Task StopDragFeedbackAsync()
    {
        _stopRequested = true;

        if (!_isActive)
            return;

        // Cleared before the hook call so a second stop does not send another request.
        _isActive = false;
        
        try
        {
            await HostHookHelper.CallAsync<DragFeedbackResult>(
                "dragFeedback-stop",
                TimeSpan.FromSeconds(1),
                logger);
        }
        catch
        {
            // Ignore errors during stop - window might already be closed
        }
    }

    public void Dispose()
    {
        _isDisposed = true;
        // Does not wait for the overlay to close.
        StopDragFeedback();
    }
    
    /// <summary>
    /// Result object returned from server hook calls.
    /// </summary>
    private class DragFeedbackResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }
    
    /// <summary>
    /// Result object for cursor position queries.
    /// </summary>
    private class CursorPositionResult
    {
        public bool Success { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public string? Error { get; set; }
    }
}
