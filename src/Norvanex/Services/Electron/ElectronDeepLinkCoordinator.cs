using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Deku.Services;
using Deku.Services.Platform;
using System.Linq;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Electron-specific deep link coordinator that uses ElectronWindowManager.
/// Handles platform-specific behavior that differs between Electron multi-window
/// (deliver to focused window) and Tauri per-instance (deliver to specific instance).
/// </summary>
public class ElectronDeepLinkCoordinator : DeepLinkCoordinatorBase
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronDeepLinkCoordinator");
    private readonly ElectronWindowManager _windowManager;
    private readonly ICircuitMessageBus _circuitMessageBus;

    // Tab container tracking: lets a deep link reach a remote tab whose Blazor
    // view container has not marched-in yet.
    // TabId -> live view-container count plus a single held route that a late
    // arriving container replays. Guarded by _tabLock; these can be reached from
    // both the deep-link dispatch path and container march-in on arbitrary threads.
    private readonly object _tabLock = new();
    private readonly Dictionary<Guid, int> _tabContainerCounts = new();
    private readonly Dictionary<Guid, string> _pendingTabRoutes = new();

    public ElectronDeepLinkCoordinator(
        IDeepLinkService deepLinkService,
        ElectronWindowManager windowManager,
        ICircuitMessageBus circuitMessageBus)
        : base(deepLinkService)
    {
        _windowManager = windowManager;
        _circuitMessageBus = circuitMessageBus;
    }

    #region Public Handler

    /// <summary>
    /// Handles a deep link URL - delivers it to the window (and tab) that holds the
    /// linked Brain, otherwise to the focused window, or stores it as pending when
    /// no window is ready yet.
    /// </summary>
    public override async Task HandleDeepLinkAsync(string url)
    {
        if (string.IsNullOrEmpty(url)) return;

        logger.Info(LogMessage.Create($"ElectronDeepLinkCoordinator handling: {url}"), 52);

        try
        {
            var uri = new Uri(url);
            var brainId = ParseBrainIdFromUri(uri);

            // Find the best target using ElectronWindowManager
            object? targetWindowId;
            Guid? targetTabId = null;
            bool targetTabIsActive = false;

            if (brainId == Guid.Empty)
            {
                var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
                targetWindowId = focusedWindow?.Id;
            }
            else
            {
                // Try to find an existing tab with this Brain
                var foundTarget = FindBestTarget(brainId);
                if (foundTarget != null)
                {
                    targetWindowId = (int)foundTarget.Value.Item1;
                    targetTabId = foundTarget.Value.Item2;
                    targetTabIsActive = foundTarget.Value.Item3;
                }
                else
                {
                    // No window has this Brain - fall back to focused window
                    var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
                    targetWindowId = focusedWindow?.Id;
                }
            }

            if (!(targetWindowId is int windowId) || windowId <= 0)
            {
                logger.Info(LogMessage.Create("No window available, storing as global pending deep link"), 85);
                StoreAsGlobalPending(url);

                // If window manager has started but MainWindow hasn't been registered yet,
                // create one to receive this deep link
                if (ElectronWindowManager.HasStarted && !ElectronWindowManager.HasRegisteredMainWindow)
                {
                    _ = ElectronWindowManager.ShowMainWindowAsync()
                        .EnableExceptionLogging("DeepLinkCoordinator.HandleDeepLinkAsync");
                }
                return;
            }

            // A window that is not ready yet holds the deep link for its own
            // march-in.
            if (!IsWindowReady(windowId))
            {
                StorePendingDeepLink(windowId, url);
                return;
            }

            // Focus the window BEFORE routing.
            if (windowId > 0)
            {
                await FocusWindowAsync(windowId);
            }

            var tabManager = _windowManager.GetWindowTabManager(windowId);
            var targetTab = targetTabId is { } tabId
                ? tabManager?.Tabs.FirstOrDefault(t => t.Id == tabId)
                : null;

            // A remote tab whose Blazor view container has not marched-in yet:
            // the deep link route is held for that container instead and gets
            // replayed when it marches in.
            bool tabHeld = false;
            if (targetTab is not null && !IsTabReady(targetTab.Id))
            {
                var routePath = await _deepLinkService.ParseDeepLinkUriAsync(uri);
                tabHeld = HoldRouteIfTabNotReady(targetTab.Id, routePath);
                if (tabHeld && ElectronWindowTabManager.TryParseBrainRoute(routePath, out var routedBrainId, out var routedThoughtId)
                    && routedBrainId == targetTab.BrainId && routedThoughtId != Guid.Empty)
                {
                    // Point the held tab's state at the routed thought
                    targetTab.TabState.ActiveThoughtId = routedThoughtId;
                    targetTab.TabState.FocusedId = Guid.Empty;
                }
            }

            if (!targetTabIsActive && targetTab is not null && brainId != Guid.Empty)
            {
                await tabManager!.ActivateTabAsync(targetTab);
            }

            // A held tab deep link is replayed by the container on march-in.
            // Handing it to the circuit too would route twice.
            if (tabHeld)
            {
                return;
            }

            // Send the deep link to the Electron window, carrying the target tab.
            _circuitMessageBus.Publish(new CircuitMessage("deep-link", url, windowId, CircuitMessageSource.External)
            {
                TargetTabId = targetTabId
            });
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error handling deep link: {ex.Message}"), 143);
            var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync();
            var targetWindowId = focusedWindow?.Id ?? 0;
            if (targetWindowId > 0 && IsWindowReady(targetWindowId))
            {
                _circuitMessageBus.Publish(new CircuitMessage("deep-link", url, targetWindowId, CircuitMessageSource.External));
            }
            else if (targetWindowId > 0)
            {
                StorePendingDeepLink(targetWindowId, url);
            }
            else
            {
                StoreAsGlobalPending(url);
            }
        }
    }


    #endregion

    #region Platform Hooks

    protected override bool IsValidWindowIdentifier(object windowIdentifier)
        => windowIdentifier is int id && id > 0;

    protected override IEnumerable<(object WindowIdentifier, IWindowTabManager TabManager)> GetAllWindowTabManagers()
    {
        var allManagers = _windowManager.GetAllWindowTabManagers();
        foreach (var (id, mgr) in allManagers)
        {
            yield return (id, (IWindowTabManager)mgr);
        }
    }

    protected override async Task<object?> GetFocusedWindowIdAsync(bool fallbackToFirst = true)
    {
        var focusedWindow = await ElectronWindowManager.GetFocusedWindowAsync(fallbackToFirst);
        return focusedWindow?.Id ?? null;
    }

    protected override async Task FocusWindowAsync(object windowIdentifier)
    {
        if (windowIdentifier is not int windowId) return;

        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == windowId);
        if (window is not null)
        {
            try
            {
                if (await window.IsMinimizedAsync())
                {
                    window.Restore();
                }
                window.Focus();
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create($"Failed to focus window {windowId}: {ex.Message}"), 190);
            }
        }
    }

    protected override Task DeliverDeepLinkAsync(object windowIdentifier, string url, Guid? targetTabId)
    {
        if (windowIdentifier is not int windowId) return Task.CompletedTask;

        _circuitMessageBus.Publish(new CircuitMessage("deep-link", url, windowId, CircuitMessageSource.External)
        {
            TargetTabId = targetTabId
        });
        return Task.CompletedTask;
    }

    #endregion

    #region Electron ID Validation

    /// <summary>
    /// Registers a window container and returns any pending deep link URL for that window.
    /// Validates that windowId is a valid positive integer.
    /// </summary>
    public string? RegisterContainerAndGetPendingDeepLink(int windowId)
    {
        if (windowId <= 0) return null;
        return base.RegisterContainerAndGetPendingDeepLink(windowId);
    }

    /// <summary>
    /// Unregisters a window container when it's disposed.
    /// Validates that windowId is a valid positive integer.
    /// </summary>
    public void UnregisterContainer(int windowId)
    {
        if (windowId <= 0) return;
        base.UnregisterContainer(windowId);
    }

    #endregion

    #region Tab Container Tracking

    /// <summary>
    /// Registers a remote tab's Blazor container as alive and claims the deep
    /// link route held for that tab, if any. One held route per tab: the most
    /// recent deep link wins.
    /// </summary>
    public string? RegisterTabContainerAndGetPendingRoute(Guid tabId)
    {
        if (tabId == Guid.Empty) return null;
        lock (_tabLock)
        {
            _tabContainerCounts[tabId] = _tabContainerCounts.GetValueOrDefault(tabId) + 1;
            if (_pendingTabRoutes.Remove(tabId, out var route))
            {
                logger.Info(LogMessage.Create($"Returning deep link route held for tab {tabId}: {route}"), 238);
                return route;
            }
            return null;
        }
    }

    /// <summary>
    /// Unregisters a remote tab's Blazor container when it is disposed.
    /// </summary>
    public void UnregisterTabContainer(Guid tabId)
    {
        if (tabId == Guid.Empty) return;
        lock (_tabLock)
        {
            if (_tabContainerCounts.TryGetValue(tabId, out var count))
            {
                if (count <= 1) _tabContainerCounts.Remove(tabId);
                else _tabContainerCounts[tabId] = count - 1;
            }
        }
    }

    /// <summary>
    /// A tab is ready when its view container is alive.
    /// </summary>
    private bool IsTabReady(Guid tabId)
    {
        lock (_tabLock)
        {
            return _tabContainerCounts.GetValueOrDefault(tabId) > 0;
        }
    }

    /// <summary>
    /// Checks the tab's container counter and holds the route in one critical
    /// section with <see cref="RegisterTabContainerAndGetPendingRoute"/>, so a
    /// container march-in cannot slip between the check and the hold.
    /// Returns false when the tab is ready.
    /// </summary>
    private bool HoldRouteIfTabNotReady(Guid tabId, string route)
    {
        lock (_tabLock)
        {
            if (_tabContainerCounts.GetValueOrDefault(tabId) > 0) return false;
            _pendingTabRoutes[tabId] = route;
            logger.Info(LogMessage.Create($"Tab {tabId} has no view yet, holding deep link route for it: {route}"), 277);
            return true;
        }
    }

    #endregion
}
