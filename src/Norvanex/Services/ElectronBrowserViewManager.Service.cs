using TheBrain.Sys;
using TheBrain.Sys.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Norvanex.Services;

/// <summary>
/// Manages WebEmbed BrowserView instances in Electron
/// Each BrowserView is a native Chromium embedded in the Electron window
/// </summary>
public class ElectronBrowserViewManager : IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.ElectronBrowserViewManager");
    private readonly Dictionary<Guid, BrowserViewInstance> _browserViews = new();
    private readonly ILocalizer _localizer;

    // Polling state for nav and find-in-page events
    private bool _isPolling = false;
    private System.Threading.CancellationTokenSource? _pollCts;
    private volatile bool _isSuspended = false;

    // Cached BrowserView for instant reuse (avoids WebContentsView GPU disposal race)
    private BrowserViewInstance? _cachedView;
    private System.Threading.Timer? _cachedViewTimer;
    private const int CACHE_EXPIRY_MS = 3000;

    public ElectronBrowserViewManager(ILocalizer localizer)
    {
        _localizer = localizer;
    }

    /// <summary>
    /// Start polling loops for navigation and find events.
    /// Uses two concurrent tasks:
    ///   1. Nav polling (500ms delay) - picks up navigation events quickly
    ///   2. Long-poll (waitForFindEvents) - picks up find-in-page events immediately
    /// </summary>
    private void StartPollingIfNeeded()
    {
        if (_isPolling)
            return;

        _isPolling = true;
        _pollCts = new System.Threading.CancellationTokenSource();
        _ = PollNavigationEventsLoopAsync(_pollCts.Token);
        _ = WaitForFindEventsLoopAsync(_pollCts.Token);
    }

    private void StopPolling()
    {
        if (!_isPolling)
            return;

        _isPolling = false;
        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
    }

    /// <summary>
    /// Suspend polling (called when browser window is blocked)
    /// </summary>
    public void Suspend()
    {
        _isSuspended = true;
    }

    /// <summary>
    /// Resume polling (called when browser window is unblocked)
    /// </summary>
    public void Resume()
    {
        _isSuspended = false;
    }

    /// <summary>
    /// Poll for navigation events from the web-embed host hook (500ms delay when no events).
    /// </summary>
    private async Task PollNavigationEventsLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_isSuspended)
            {
                try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { break; }
                continue;
            }

            try
            {
                var result = await HostHookHelper.CallAsync<PollNavigationEventsResult>("webembed-pollNavigationEvents", null, "{}");

                if (result?.Success == true && result.Events != null)
                {
                    foreach (var evt in result.Events)
                    {
                        ProcessNavigationEvent(evt);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Ignore polling errors
            }

            try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Long-poll for find-in-page events via the web-embed host hook (event-driven, no CPU burn).
    /// </summary>
    private async Task WaitForFindEventsLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_isSuspended)
            {
                try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { break; }
                continue;
            }

            var hadError = false;

            try
            {
                var result = await HostHookHelper.CallAsync<PollFindEventsResult>("webembed-waitForFindEvents", TimeSpan.FromSeconds(15), null, "{}");

                if (result?.Success == true && result.Events != null)
                {
                    foreach (var evt in result.Events)
                    {
                        ProcessFindEvent(evt);
                    }
                }
                else if (result == null)
                {
                    hadError = true;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                hadError = true;
            }

            if (hadError)
            {
                try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private void ProcessNavigationEvent(NavigationEventData evt)
    {
        var instance = _browserViews.Values.FirstOrDefault(v => v.ViewIdString == evt.ViewId);
        if (instance != null)
        {
            instance.CurrentUrl = evt.Url;
            instance.OnNavigated?.Invoke(evt.Url);
        }
    }

    private void ProcessFindEvent(FindEventData evt)
    {
        var instance = _browserViews.Values.FirstOrDefault(v => v.ViewIdString == evt.ViewId);
        instance?.OnFindEvent?.Invoke(evt);
    }

    public void Dispose()
    {
        StopPolling();
        DestroyCachedViewNow();
    }

    /// <summary>
    /// Create a new BrowserView for WebEmbed
    /// </summary>
    /// <param name="parentTabId">Optional parent tab ID for child communication via WebCommunication</param>
    public async Task<Guid> CreateBrowserViewAsync(string url, int windowId, Guid? parentTabId = null)
    {
        var id = Guid.NewGuid();
        var normalizedUrl = NormalizeUrl(url);

        // Check if we have a cached BrowserView for instant reuse (avoids WebContentsView GPU disposal race)
        if (_cachedView != null && _cachedView.WindowId == windowId)
        {
            var cached = _cachedView;
            _cachedViewTimer?.Dispose();
            _cachedViewTimer = null;
            _cachedView = null;

            var instance = new BrowserViewInstance
            {
                Id = id,
                ViewIdString = cached.ViewIdString,
                CurrentUrl = normalizedUrl,
                ParentTabId = parentTabId,
                WindowId = windowId
            };
            _browserViews[id] = instance;

            // Navigate the cached view to the new URL
            _ = HostHookHelper.CallAsync<SimpleResult>("webembed-navigate", logger, JsonSerializer.Serialize(new { id = cached.ViewIdString, url = normalizedUrl }));
            StartPollingIfNeeded();
            logger.Info($"Reusing cached WebEmbed BrowserView {cached.ViewIdString} as {id} for URL: {url} in window {windowId}");
            return id;
        }

        // No cached view — destroy any stale cache and create fresh
        DestroyCachedViewNow();

        // Pre-resolve all localized context menu labels so the JS side doesn't use hardcoded English
        var result = await HostHookHelper.CallAsync<CreateBrowserViewResult>("webembed-createBrowserView", logger, JsonSerializer.Serialize(new
            {
                url = normalizedUrl,
                id = id.ToString(),
                windowId = windowId,
                parentTabId = parentTabId?.ToString(),
                menu = new
                {
                    copy = _localizer["WebEmbed.Copy"],
                    cut = _localizer["WebEmbed.Cut"],
                    paste = _localizer["WebEmbed.Paste"],
                    openLinkInBrowser = _localizer["WebEmbed.OpenLinkInBrowser"],
                    copyLinkAddress = _localizer["WebEmbed.CopyLinkAddress"],
                    openImageInBrowser = _localizer["WebEmbed.OpenImageInBrowser"],
                    copyImageAddress = _localizer["WebEmbed.CopyImageAddress"],
                    back = _localizer["WebEmbed.Back"],
                    forward = _localizer["WebEmbed.Forward"],
                    reload = _localizer["WebEmbed.Reload"],
                    openInBrowser = _localizer["WebEmbed.OpenInBrowser"]
                }
            }));

        if (result == null || !result.Success)
        {
            throw new Exception($"Failed to create WebEmbed BrowserView: {result?.Error ?? "Unknown error"}");
        }

        // Use the ID we generated in C# (which we passed to Electron)
        var viewId = id;

        var browserInstance = new BrowserViewInstance
        {
            Id = viewId,
            ViewIdString = viewId.ToString(),
            CurrentUrl = normalizedUrl,
            ParentTabId = parentTabId,
            WindowId = windowId
        };

        _browserViews[viewId] = browserInstance;

        // Start event-driven polling for nav and find events
        StartPollingIfNeeded();

        logger.Info($"Created WebEmbed BrowserView {viewId} for URL: {url} in window {windowId}");
        return viewId;
    }

    /// <summary>
    /// Set bounds (position and size) for a BrowserView
    /// </summary>
    public void SetBounds(Guid id, int x, int y, int width, int height)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            // Always store bounds so Show() can restore correctly
            // even if the view is currently off-screen
            instance.LastBounds = new BoundsInfo { X = x, Y = y, Width = width, Height = height };

            // Skip IPC call if view is hidden (off-screen)
            if (!instance.IsHidden)
            {
                _ = SetBoundsInternalAsync(instance.ViewIdString, x, y, width, height);
            }
        }
    }

    private async Task SetBoundsInternalAsync(string viewId, int x, int y, int width, int height)
    {
        await HostHookHelper.CallAsync<SimpleResult>("webembed-setBounds", logger, JsonSerializer.Serialize(new
            {
                id = viewId,
                x = x,
                y = y,
                width = width,
                height = height
            }));
    }

    /// <summary>
    /// Navigate to a URL
    /// </summary>
    public async Task NavigateAsync(Guid id, string url)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            var normalizedUrl = NormalizeUrl(url);
            instance.CurrentUrl = normalizedUrl;
            await HostHookHelper.CallAsync<SimpleResult>("webembed-navigate", logger, JsonSerializer.Serialize(new
            {
                id = instance.ViewIdString,
                url = normalizedUrl
            }));
        }
    }

    /// <summary>
    /// Normalize URL by adding https:// if no protocol is specified
    /// </summary>
    private static string NormalizeUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "about:blank";

        url = url.Trim();

        // If URL already has a protocol, return as-is
        if (url.Contains("://"))
            return url;

        // If it looks like a special URL (about:, javascript:, data:, etc), return as-is
        if (url.StartsWith("about:") || url.StartsWith("javascript:") || url.StartsWith("data:"))
            return url;

        // Add https:// by default for bare domains and URLs
        return $"https://{url}";
    }

    /// <summary>
    /// Go back in WebEmbed history
    /// </summary>
    public async Task GoBackAsync(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            await HostHookHelper.CallAsync<SimpleResult>("browserView-goBack", logger, instance.ViewIdString);
        }
    }

    /// <summary>
    /// Go forward in WebEmbed history
    /// </summary>
    public async Task GoForwardAsync(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            await HostHookHelper.CallAsync<SimpleResult>("browserView-goForward", logger, instance.ViewIdString);
        }
    }

    /// <summary>
    /// Get navigation state (canGoBack, canGoForward)
    /// </summary>
    public async Task<(bool CanGoBack, bool CanGoForward)> GetNavigationStateAsync(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            var result = await HostHookHelper.CallAsync<NavigationStateResult>("browserView-getNavigationState", logger, instance.ViewIdString);

            if (result?.Success == true)
            {
                return (result.CanGoBack, result.CanGoForward);
            }
        }
        return (false, false);
    }

    /// <summary>
    /// Get current URL from BrowserView
    /// </summary>
    public async Task<string?> GetCurrentUrlAsync(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            var result = await HostHookHelper.CallAsync<UrlResult>("browserView-getUrl", logger, instance.ViewIdString);

            if (result?.Success == true)
            {
                return result.Url;
            }
        }
        return null;
    }

    /// <summary>
    /// Reload the current page
    /// </summary>
    public void Reload(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            _ = HostHookHelper.CallAsync<SimpleResult>("webembed-reload", logger, JsonSerializer.Serialize(new { id = instance.ViewIdString }));
        }
    }

    /// <summary>
    /// Hide a BrowserView off-screen so it doesn't block Blazor UI or show black background
    /// Moving off-screen (vs bounds.Empty) prevents black rendering artifacts in Electron
    /// </summary>
    public void Hide(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            if (instance.IsHidden)
            {
                // Already hidden — skip redundant IPC call (wasteful double-hide during bounds changes)
                return;
            }
            instance.IsHidden = true;
            _ = SetBoundsInternalAsync(instance.ViewIdString, -10000, -10000, 1, 1);
        }
    }

    /// <summary>
    /// Show a previously hidden BrowserView by restoring its last known bounds
    /// </summary>
    public void Show(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            if (!instance.IsHidden)
            {
                // Already visible — skip redundant IPC call
                return;
            }
            instance.IsHidden = false;
            if (instance.LastBounds != null)
            {
                var b = instance.LastBounds;
                _ = SetBoundsInternalAsync(instance.ViewIdString, b.X, b.Y, b.Width, b.Height);
            }
        }
    }

    /// <summary>
    /// Release a BrowserView from C# but keep the WebContentsView alive for reuse.
    /// The view is parked off-screen and cached for instant reuse by the next CreateBrowserViewAsync.
    /// This avoids the GPU disposal race condition entirely.
    /// </summary>
    public void Release(Guid id)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            _browserViews.Remove(id);

            // Clear event handlers
            instance.OnNavigated = null;
            instance.OnFindEvent = null;

            if (_browserViews.Count == 0)
            {
                StopPolling();
            }

            // Destroy any previous cached view before caching this one
            DestroyCachedViewNow();

            // Cache this view for reuse
            _cachedView = instance;
            _ = SetBoundsInternalAsync(instance.ViewIdString, -10000, -10000, 1, 1);

            // Start expiry timer - if not reused within CACHE_EXPIRY_MS, destroy properly
            _cachedViewTimer = new System.Threading.Timer(_ =>
            {
                DestroyCachedViewNow();
            }, null, CACHE_EXPIRY_MS, System.Threading.Timeout.Infinite);

            logger.Debug($"Cached WebEmbed BrowserView {instance.ViewIdString} for reuse (expires in {CACHE_EXPIRY_MS}ms)");
        }
    }

    /// <summary>
    /// Immediately destroy a cached BrowserView (cancel timer first)
    /// </summary>
    private void DestroyCachedViewNow()
    {
        _cachedViewTimer?.Dispose();
        _cachedViewTimer = null;

        if (_cachedView != null)
        {
            var viewId = _cachedView.ViewIdString;
            _cachedView = null;
            _ = HostHookHelper.CallAsync<SimpleResult>("webembed-destroyBrowserView", logger, JsonSerializer.Serialize(new { id = viewId }));
            logger.Info($"Destroyed cached WebEmbed BrowserView {viewId}");
        }
    }

    /// <summary>
    /// Set navigation callback
    /// </summary>
    public void SetNavigationCallback(Guid id, Action<string> callback)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            instance.OnNavigated = callback;
        }
    }

    /// <summary>
    /// Set find-in-page event callback (invoked when search results come in)
    /// </summary>
    public void SetFindCallback(Guid id, Action<FindEventData> callback)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            instance.OnFindEvent = callback;
        }
    }

    // --- Find in Page ---

    /// <summary>
    /// Execute find-in-page on a BrowserView
    /// </summary>
    public async Task FindInPageAsync(Guid id, string text, bool forward, bool newSession)
    {
        if (!_browserViews.TryGetValue(id, out var instance))
            return;

        var result = await HostHookHelper.CallAsync<FindInPageResult>("webembed-findInPage", logger, JsonSerializer.Serialize(new { id = instance.ViewIdString, text, forward, newSession }));

        if (result?.Success == true && result.Matches != null)
        {
            instance.OnFindEvent?.Invoke(new FindEventData
            {
                ViewId = instance.ViewIdString,
                Type = FindEventData.TypeResult,
                Matches = result.Matches,
                ActiveMatchOrdinal = result.ActiveMatchOrdinal
            });
        }
    }

    /// <summary>
    /// Stop find-in-page on a BrowserView and clear highlights
    /// </summary>
    public void StopFindInPage(Guid id, bool keepSelection = false)
    {
        if (_browserViews.TryGetValue(id, out var instance))
        {
            _ = HostHookHelper.CallAsync<SimpleResult>("webembed-stopFindInPage", logger, JsonSerializer.Serialize(new { id = instance.ViewIdString, keepSelection }));
        }
    }

    /// <summary>
    /// Hide all BrowserViews belonging to a parent tab off-screen.
    /// </summary>
    public void HideViewsForParentTab(Guid parentTabId)
    {
        foreach (var instance in _browserViews.Values.Where(v => v.ParentTabId == parentTabId))
        {
            if (!instance.IsHidden)
            {
                instance.IsHidden = true;
                _ = SetBoundsInternalAsync(instance.ViewIdString, -10000, -10000, 1, 1);
            }
        }
    }

    /// <summary>
    /// Show all BrowserViews belonging to a parent tab by restoring last known bounds
    /// </summary>
    public void ShowViewsForParentTab(Guid parentTabId)
    {
        foreach (var instance in _browserViews.Values.Where(v => v.ParentTabId == parentTabId))
        {
            if (instance.IsHidden)
            {
                instance.IsHidden = false;
                if (instance.LastBounds != null)
                {
                    var b = instance.LastBounds;
                    _ = SetBoundsInternalAsync(instance.ViewIdString, b.X, b.Y, b.Width, b.Height);
                }
            }
        }
    }

    /// <summary>
    /// Destroy all BrowserViews belonging to a parent tab (called when parent tab callback completes)
    /// Also destroys JS-side JSViews whose parentTabId matches.
    /// </summary>
    public async Task DestroyViewsForParentTabAsync(Guid parentTabId)
    {
        // FIRST: Destroy cached BrowserView if it belongs to this parent tab
        if (_cachedView?.ParentTabId == parentTabId)
        {
            DestroyCachedViewNow();
        }

        // Destroy orphaned JS-side views via IPC (e.g. JSView instances that were never released)
        var destroyResult = await HostHookHelper.CallAsync<DestroyForParentTabResult>("webembed-destroyAllForParentTab", logger, JsonSerializer.Serialize(new { parentTabId = parentTabId.ToString() }));

        if (destroyResult?.Success == true && destroyResult.DestroyedCount > 0)
        {
            logger.Info($"Destroyed {destroyResult.DestroyedCount} orphaned WebEmbed BrowserView(s) for parent tab {parentTabId}");
        }

        // Then remove C#-side tracking for any remaining instances
        var toDestroy = _browserViews.Values.Where(v => v.ParentTabId == parentTabId).Select(v => v.Id).ToList();

        foreach (var id in toDestroy)
        {
            _browserViews.Remove(id);
        }

        // Stop polling if no more views
        if (_browserViews.Count == 0)
        {
            StopPolling();
        }
    }

    /// <summary>
    /// Capture a snapshot (screenshot) of a BrowserView
    /// </summary>
    /// <param name="id">The ElectronBrowserViewManager ID of the view to capture</param>
    /// <returns>Base64-encoded PNG image data, or null if capture failed</returns>
    public async Task<string?> CapturePageAsync(Guid id)
    {
        if (!_browserViews.TryGetValue(id, out var instance))
        {
            return null;
        }

        var result = await HostHookHelper.CallAsync<CapturePageResult>("browserView-capturePage", TimeSpan.FromSeconds(10), logger, instance.ViewIdString);

        if (result?.Success == true && !string.IsNullOrEmpty(result.ImageFilePath))
        {
            try
            {
                var imageBytes = await System.IO.File.ReadAllBytesAsync(result.ImageFilePath);
                return Convert.ToBase64String(imageBytes);
            }
            catch (Exception ex)
            {
                logger.Error($"CapturePageAsync failed to read temp file '{result.ImageFilePath}': {ex.Message}");
                return null;
            }
            finally
            {
                try { System.IO.File.Delete(result.ImageFilePath); } catch { }
            }
        }

        return null;
    }

    #region Types

    private class CreateBrowserViewResult
    {
        public bool Success { get; set; }
        public string? ViewId { get; set; }
        public string? Error { get; set; }
    }

    private class SimpleResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    private class CapturePageResult
    {
        public bool Success { get; set; }
        public string? ImageFilePath { get; set; }
        public string? Error { get; set; }
    }

    private class NavigationStateResult
    {
        public bool Success { get; set; }
        public bool CanGoBack { get; set; }
        public bool CanGoForward { get; set; }
        public string? Error { get; set; }
    }

    private class UrlResult
    {
        public bool Success { get; set; }
        public string? Url { get; set; }
        public string? Error { get; set; }
    }

    private class DestroyForParentTabResult
    {
        public bool Success { get; set; }
        public int DestroyedCount { get; set; }
        public string? Error { get; set; }
    }

    private class PollNavigationEventsResult
    {
        public bool Success { get; set; }
        public List<NavigationEventData>? Events { get; set; }
    }

    private class NavigationEventData
    {
        [JsonPropertyName("viewId")]
        public string ViewId { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";
    }

    private class FindInPageResult
    {
        public bool Success { get; set; }
        public int? Matches { get; set; }
        public int? ActiveMatchOrdinal { get; set; }
        public string? Error { get; set; }
    }

    private class PollFindEventsResult
    {
        public bool Success { get; set; }
        public List<FindEventData>? Events { get; set; }
    }

    public class FindEventData
    {
        [JsonPropertyName("viewId")]
        public string ViewId { get; set; } = "";

        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonPropertyName("matches")]
        public int? Matches { get; set; }

        [JsonPropertyName("activeMatchOrdinal")]
        public int? ActiveMatchOrdinal { get; set; }

        public const string TypeResult = "result";
        public const string TypeFindRequested = "find-requested";
        public const string TypeFindDismissed = "find-dismissed";
    }

    private class BrowserViewInstance
    {
        public Guid Id { get; set; }
        public string ViewIdString { get; set; } = "";
        public string CurrentUrl { get; set; } = "";
        public Action<string>? OnNavigated { get; set; }
        public Action<FindEventData>? OnFindEvent { get; set; }
        public BoundsInfo? LastBounds { get; set; }
        public bool IsHidden { get; set; }
        public Guid? ParentTabId { get; set; }
        public int WindowId { get; set; }
    }

    private class BoundsInfo
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    #endregion
}
