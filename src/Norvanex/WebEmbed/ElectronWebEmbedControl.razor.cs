using Norvanex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

// ReSharper disable StringLiteralTypo
#pragma warning disable CS0169 // Remove unused private members

namespace Norvanex.WebEmbed
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Threading;
    using global::System.Threading.Tasks;
    using global::Venus;
    using global::Venus.Model;

    /// <summary>
    /// Hosts a native browser view placed over an empty div whose bounds JavaScript keeps
    /// reporting. While an overlay is up, the view is hidden and a captured image of it is painted
    /// as the div's background.
    /// </summary>
    public class ElectronWebEmbedControl : VenusComponentBase, IAsyncDisposable
    {
        private static readonly ILogger logger = LogManager.GetLogger("Norvanex.WebEmbed.ElectronWebEmbedControl");

        /// <summary>
        /// Builds the HTML structure for the web embed container
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", Classes);
            __builder.AddAttribute(2, "id", _elementId);
            __builder.AddAttribute(3, "style", Style + " " + MirageStyle);
            __builder.CloseElement();
        }

        [Parameter]
        public bool IgnoreOverlay { get; set; } = false;

        private string MirageStyle
        {
            get
            {
                if (!_isShowingMirage || string.IsNullOrEmpty(_mirageBase64))
                {
                    return string.Empty;
                }
                // Stretches the capture to the div's box even if the image size differs from it.
                return $"background-image: url('data:image/png;base64,{_mirageBase64}'); background-size: 100% 100%;";
            }
        }

        [Inject] private TabState TabState { get; set; } = null!;

        /// <summary>
        /// True when not in a tab, or when the tab is the active one.
        /// </summary>
        private bool IsInShownTab => TabState.TabId == Guid.Empty || TabState.IsActiveTab;

        [Inject] private ElectronCircuitContext CircuitContext { get; set; } = null!;

        [Inject] private BackgroundOverlayEventManager BackgroundOverlayEventManager { get; set; } = null!;
        [Inject] private ElectronBrowserViewManager BrowserViewManager { get; set; } = null!;

        [Inject] private IJSRuntime JS { get; set; } = null!;

        [Parameter]
        public string Classes { get; set; } = "";

        [Parameter]
        public string Style { get; set; } = "";

        [Parameter]
        public string Source { get; set; } = "";

        // Navigation state
        public bool CanGoBack { get; private set; } = false;
        public bool CanGoForward { get; private set; } = false;

        private string _elementId = $"webembed-{Guid.NewGuid()}";
        private Guid _browserViewId;
        private IJSObjectReference? _positionTracker;
        private bool _isInitialized = false;

        // Mirage state for overlay visibility management
        private bool _isShowingMirage = false;
        private string? _mirageBase64 = null;
        /// <summary>
        /// Counts overlays currently showing. Only the 0 to 1 step captures and hides the view, and
        /// only the return to 0 shows it; e.g. two overlays open, one closes, depth is 1, the view
        /// stays hidden.
        /// </summary>
        private int _mirageDepth = 0;
        /// <summary>
        /// Serializes show and hide, which both await midway, so a hide cannot run between a
        /// capture and the Hide call.
        /// </summary>
        private SemaphoreSlim _mirageSemaphore = new(1, 1);

        // Event handlers
        public EventHandler<WebNavigatedEventArgs>? OnNavigatedEvent;
        public Func<object, WebNavigatingEventArgs, Task>? OnNavigatingEvent;
        public EventHandler<WebEmbedFindEventArgs>? OnFindEvent;

        protected override void Initialize()
        {
            // Initialize navigation state
            CanGoBack = false;
            CanGoForward = false;

            // Subscribe to overlay events to manage WebView visibility
            if (!IgnoreOverlay)
            {
                BackgroundOverlayEventManager.OnOverlayShowing += HandleOverlayShowing;
                BackgroundOverlayEventManager.OnOverlayHiding += HandleOverlayHiding;
            }
        }

        private void HandleOverlayShowing(object? sender, EventArgs e)
        {
            // Overlay events before the view exists are dropped; OnAfterRenderAsync reads
            // OverlayDepth instead.
            if (_isInitialized)
            {
                _ = ShowMirageAsync();
            }
        }

        private void HandleOverlayHiding(object? sender, EventArgs e)
        {
            if (_isInitialized)
            {
                _ = HideMirageAsync();
            }
        }

        /// <summary>
        /// Show mirage overlay - capture screenshot and hide the actual WebView
        /// </summary>
        private async Task ShowMirageAsync()
        {
            await _mirageSemaphore.WaitAsync();
            try
            {
                if (_mirageDepth == 0)
                {
                    // Capture the current WebView state as image
                    _mirageBase64 = await BrowserViewManager.CapturePageAsync(_browserViewId);
                    _isShowingMirage = true;
                    // Re-render first so the background image is in place before the view is
                    // hidden.
                    await InvokeAsync(StateHasChanged);

                    // Hide the actual WebView after a short delay to allow the mirage to render
                    await Task.Delay(10);
                    BrowserViewManager.Hide(_browserViewId);
                }
                _mirageDepth++;
            }
            finally
            {
                _mirageSemaphore.Release();
            }
        }

        /// <summary>
        /// Hide mirage overlay - show the actual WebView and clear mirage
        /// </summary>
        private async Task HideMirageAsync()
        {
            await _mirageSemaphore.WaitAsync();
            try
            {
                // Clamped at zero: a hide with no matching show must not push the count negative,
                // or the next show would skip the capture and hiding.
                _mirageDepth = Math.Max(0, _mirageDepth - 1);
                if (_mirageDepth <= 0)
                {
                    _isShowingMirage = false;
                    _mirageBase64 = null;

                    // Show the actual WebView again — only if this component lives in the active tab
                    if (IsInShownTab)
                    {
                        BrowserViewManager.Show(_browserViewId);
                    }
                    await InvokeAsync(StateHasChanged);

                }
            }
            finally
            {
                _mirageSemaphore.Release();
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs once, on first render, and only with a Source; a later Source change does not
            // create or navigate a view.
            if (firstRender && !string.IsNullOrEmpty(Source))
            {
                // Create the native browser view.
                // The tab id is null when not in a tab.
                var tabId = TabState.TabId == Guid.Empty
                    ? (Guid?)null
                    : TabState.TabId;
                try
                {
                    _browserViewId = await BrowserViewManager.CreateBrowserViewAsync(Source, CircuitContext.WindowId, tabId);
                }
                catch (Exception ex)
                {
                    logger.Error(LogMessage.Create($"Failed to create WebEmbed BrowserView for {Source}: {ex.Message}"));
                    // _isInitialized stays false, so overlay events and position updates do
                    // nothing for this instance.
                    return;
                }

                // Set up navigation callback to raise events
                BrowserViewManager.SetNavigationCallback(_browserViewId, url =>
                {
                    // InvokeAsync runs the handler on the component's dispatcher, where state
                    // changes and StateHasChanged are allowed.
                    _ = InvokeAsync(async () =>
                    {
                        // The url argument is not used; the URL and back/forward flags are read
                        // fresh from the view.
                        var currentUrl = await BrowserViewManager.GetCurrentUrlAsync(_browserViewId) ?? "";

                        // Update navigation state from BrowserView's actual state
                        var (canBack, canForward) = await BrowserViewManager.GetNavigationStateAsync(_browserViewId);
                        CanGoBack = canBack;
                        CanGoForward = canForward;

                        // Raise OnNavigating event first
                        if (OnNavigatingEvent != null)
                        {
                            var navigatingArgs = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, currentUrl);
                            await OnNavigatingEvent.Invoke(this, navigatingArgs);
                        }

                        // Then raise OnNavigated event for UI updates
                        OnNavigatedEvent?.Invoke(this, new WebNavigatedEventArgs(WebNavigationEvent.NewPage, currentUrl, WebNavigationResult.Success));
                        StateHasChanged();
                    });
                });

                // Set up find-in-page callback
                BrowserViewManager.SetFindCallback(_browserViewId, data =>
                {
                    _ = InvokeAsync(() =>
                    {
                        // Any type other than the two named ones counts as a result change;
                        // missing counts become 0.
                        var eventType = data.Type switch
                        {
                            "find-requested" => WebEmbedFindEventType.FindRequested,
                            "find-dismissed" => WebEmbedFindEventType.FindDismissed,
                            _ => WebEmbedFindEventType.FindResultChanged
                        };
                        OnFindEvent?.Invoke(this, new WebEmbedFindEventArgs(eventType, data.Matches ?? 0, data.ActiveMatchOrdinal ?? 0));
                    });
                });

                // Set before the hide checks so overlay events from here on act on the view.
                _isInitialized = true;

                // Hide BrowserView if not in the active tab (prevents WebView bleeding into other tabs)
                if (!IsInShownTab)
                {
                    BrowserViewManager.Hide(_browserViewId);
                }
                // If overlay is already active (e.g. dialog opens before WebView is created),
                // increment mirage depth so the next hide doesn't prematurely show the WebView.
                else if (!IgnoreOverlay && BackgroundOverlayEventManager.OverlayDepth > 0)
                {
                    // No capture is taken here, so the div shows no image while this inherited
                    // depth keeps the view hidden.
                    _mirageDepth = BackgroundOverlayEventManager.OverlayDepth;
                    BrowserViewManager.Hide(_browserViewId);
                }

                // Load the position tracking script from VulcanShared
                _positionTracker = await JS.InvokeAsync<IJSObjectReference>("import", $"/_content/VulcanShared/js/dist/web-embed.js");

                // Set up DotNet object reference for position updates
                var dotNetRef = DotNetObjectReference.Create(this);
                await _positionTracker.InvokeVoidAsync("webEmbedHelper.setDotNetHelper", dotNetRef);

                // Start tracking the element position
                await _positionTracker.InvokeVoidAsync("webEmbedHelper.startTracking", _elementId);
            }
        }

        /// <summary>
        /// Called from JavaScript to update WebView position and size
        /// </summary>
        [JSInvokable]
        [System.Reflection.Obfuscation(Exclude = true)]
        public void PositionWebEmbed(double x, double y, double w, double h)
        {
            // Only update bounds when shown — background tabs keep their
            // last-known bounds but get suppressed from rendering via Hide(), so no flash.
            if (_isInitialized && IsInShownTab)
            {
                // Casting truncates toward zero, e.g. 10.7 becomes 10.
                BrowserViewManager.SetBounds(_browserViewId, (int)x, (int)y, (int)w, (int)h);
            }
        }

        /// <summary>
        /// Zoom level changes are not applied — site preferred zoom levels are respected.
        /// </summary>
        [JSInvokable]
        [System.Reflection.Obfuscation(Exclude = true)]
        public void UpdateZoomLevel(double zoomLevel)
        {
            // Intentionally empty — let each site use its preferred zoom level.
        }

        // Navigation methods
        public void GoBack()
        {
            _ = BrowserViewManager.GoBackAsync(_browserViewId);
        }

        public void GoForward()
        {
            _ = BrowserViewManager.GoForwardAsync(_browserViewId);
        }

        public void Reload()
        {
            BrowserViewManager.Reload(_browserViewId);
        }

        public async Task<(bool canGoBack, bool canGoForward)> GetNavigationStateAsync()
        {
            return await BrowserViewManager.GetNavigationStateAsync(_browserViewId);
        }

        public void Navigate(string url)
        {
            _ = BrowserViewManager.NavigateAsync(_browserViewId, url);
        }

        public void FindInPage(string text, bool forward, bool newSession)
        {
            _ = BrowserViewManager.FindInPageAsync(_browserViewId, text, forward, newSession);
        }

        public void StopFindInPage(bool keepSelection = false)
        {
            BrowserViewManager.StopFindInPage(_browserViewId, keepSelection);
        }

        public void SetHidden(bool hidden)
        {
            // While an overlay holds the view hidden, a request to show it is ignored;
            // HideMirageAsync shows it when the last overlay closes.
            if (!hidden && !IgnoreOverlay && _mirageDepth > 0)
            {
                return;
            }
            if (hidden)
            {
                BrowserViewManager.Hide(_browserViewId);
                return;
            }
            if (IsInShownTab)
            {
                BrowserViewManager.Show(_browserViewId);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (!IgnoreOverlay)
            {
                BackgroundOverlayEventManager.OnOverlayShowing -= HandleOverlayShowing;
                BackgroundOverlayEventManager.OnOverlayHiding -= HandleOverlayHiding;
            }

            if (_positionTracker != null)
            {
                try
                {
                    // Tracking stops before the module is disposed; failures are swallowed so the
                    // view is still released below.
                    await _positionTracker.InvokeVoidAsync("webEmbedHelper.stopTracking", _elementId);
                    await _positionTracker.DisposeAsync();
                }
                catch { /* Ignore disposal errors */ }
            }

            BrowserViewManager.Release(_browserViewId);
        }
    }
}
