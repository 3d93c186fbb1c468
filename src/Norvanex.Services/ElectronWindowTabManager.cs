using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using KezaCore;
using Microsoft.Extensions.Configuration;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Core.Serialization;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Window tab manager implementation for Electron platform
/// </summary>
public class ElectronWindowTabManager : IWindowTabManager, IDisposable
{
    private static readonly ILogger logger = LogManager.GetLogger(
        typeof(ElectronWindowTabManager).FullName);

    private static readonly Regex BRAIN_THOUGHT_ID_REGEX = new Regex(
        "/brain/(?<brainId>[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12})(?:/(?<thoughtId>[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}))?");

    private static readonly TimeSpan ClosedTabSaveTimeout = TimeSpan.FromSeconds(10);

    private readonly BrainProvider _brainProvider;
    private readonly VulcanClientInfo _clientInfo;
    private readonly BrainIconManager _brainIconManager;
    private readonly ILocalizer _localizer;
    private readonly EventBus _eventBus;
    private readonly DekuStateManager _dekuStateManager;
    private readonly Deku.Services.Platform.IPersistentApplicationState _persistentApplicationState;
    private readonly ElectronBrowserViewManager _browserViewManager;
    private readonly BrainTabEventBus _brainTabEventBus;
    private readonly VulcanShared.Control.BrainPageLocator _brainPageLocator;
    private readonly ICircuitMessageBus _circuitMessageBus;
    private readonly ClosedTabHistory _closedTabHistory;

    private readonly List<IBrainTab> _tabs = [];
    private ElectronBrainTab _currentTab;
    private Guid _activeTabId = Guid.Empty;
    private Guid _lastTabId = Guid.Empty;
    private bool _disposed;

    public ElectronWindowTabManager(
        BrainProvider brainProvider,
        VulcanClientInfo clientInfo,
        BrainIconManager brainIconManager,
        ILocalizer localizer,
        EventBus eventBus,
        DekuStateManager dekuStateManager,
        Deku.Services.Platform.IPersistentApplicationState persistentApplicationState,
        ElectronBrowserViewManager browserViewManager,
        BrainTabEventBus brainTabEventBus,
        VulcanShared.Control.BrainPageLocator brainPageLocator,
        ICircuitMessageBus circuitMessageBus,
        ClosedTabHistory closedTabHistory)
    {
        _brainProvider = brainProvider;
        _clientInfo = clientInfo;
        _brainIconManager = brainIconManager;
        _localizer = localizer;
        _eventBus = eventBus;
        _dekuStateManager = dekuStateManager;
        _persistentApplicationState = persistentApplicationState;
        _browserViewManager = browserViewManager;
        _brainTabEventBus = brainTabEventBus;
        _brainPageLocator = brainPageLocator;
        _circuitMessageBus = circuitMessageBus;
        _closedTabHistory = closedTabHistory;

        _brainTabEventBus.UpdateBrainTabsRequested += OnUpdateBrainTabsRequested;

        _brainsListSubscription = new UpdatedBrainsListSubscription(_eventBus, UpdatedBrainsListHandlerAsync);
        _brainsListSubscription.SubscribeTo(_clientInfo.UserId);

        _eventBus.SubscribeToAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }

    /// <summary>
    /// The window ID this tab manager belongs to.
    /// Used to filter circuit messages so each window only processes its own messages.
    /// </summary>
    public int WindowId { get; set; }

    /// <summary>
    /// Direct reference to the platform's global WebView pool manager.
    /// Set by DekuStateManager during window creation.
    /// </summary>
    public ElectronWebViewPoolManager WebViewPoolManager { get; set; }

    /// <summary>
    /// When true, the next tab(s) created won't trigger OnTabsChanged or state persistence.
    /// Used during transfer acceptance to avoid corrupting state with empty tabs.
    /// Automatically resets after the next tab creation completes.
    /// </summary>
    public bool DoNotPersistApplicationStateOnNextTabCreation { get; set; }

    /// <summary>
    /// Event fired when an active tab is changed to the specificed tab.
    /// </summary>
    public event EventHandler<Guid> OnTabActivated;

    /// <summary>
    /// Manually fires the OnTabActivated event to notify subscribers.
    /// Used by the controller to notify Vulcan when tabs are activated via transfer/accept.
    /// </summary>
    public void FireTabActivated(Guid tabId)
    {
        OnTabActivated?.Invoke(this, tabId);
    }

    /// <summary>
    /// Event fired BEFORE a tab is about to be closed/evicted from the tab manager.
    /// Subscribers should route via circuit message: tab-specific → CloseTab, active tab → CloseCurrentTab.
    /// </summary>
    public event EventHandler<Guid> OnTabEvicting;

    /// <summary>
    /// Event fired when the tab list is modified (add, remove, or reorder).
    /// </summary>
    public event EventHandler OnTabsChanged;

    public IReadOnlyList<IBrainTab> Tabs => _tabs.AsReadOnly();

    private void NotifyTabsChanged()
    {
        OnTabsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnUpdateBrainTabsRequested(object sender, EventArgs e)
    {
        NotifyTabsChanged();
    }
    public void RefreshTabsUI()
    {
        NotifyTabsChanged();
    }

    public Guid ActiveTabId
    {
        get => _activeTabId;
        private set
        {
            if (_activeTabId != value)
            {
                _lastTabId = _activeTabId;
                _activeTabId = value;
            }
        }
    }

    public void SetActiveTab(Guid tabId)
    {
        // Use the property to ensure _lastTabId is updated
        ActiveTabId = tabId;
        NotifyTabsChanged();
    }

    /// <summary>
    /// Whether this window has a WebView pool manager assigned.
    /// </summary>
    public bool IsUsingWebViewPool => WebViewPoolManager != null;

    #region Circuit Location Sync

    /// <summary>
    /// Navigates the current tab in-place and updates the active tab's identity (name/icon/route).
    ///
    /// This is the server-side counterpart to the head's ActivateCircuit/GoHome after a pure
    /// navigation: it replaces the circuit's navigation state (without emitting circuit messages,
    /// to avoid a loop) and syncs the tab identity so the tab name/route/icon reflect the new
    /// location. Without the sync the tab would keep showing the old brain until the user is
    /// later navigated away, because navigation state and tab identity are decoupled.
    /// </summary>
    public async Task NavigateAndUpdateTabsAsync(string route, bool forceUseCurrentTab = false, bool activateTab = true, bool skipAutoIndexOnLoad = false,
        bool skipBrainsListRebuild = false, bool pushState = false, bool notifyLocationChanged = false)
    {
        route = BrainTabHelper.ExtractTargetRoute(route);

        // Extract brain GUID and thought GUID from the route using regex
        var brainId = ""; // extract a guid string if found
        var thoughtId = ""; // extract a guid string if found
        var match = BRAIN_THOUGHT_ID_REGEX.Match(route);
        if (match.Success)
        {
            brainId = match.Groups["brainId"].Value;
            thoughtId = match.Groups["thoughtId"].Value;
        }
        var brainGuid = !string.IsNullOrEmpty(brainId) ? new Guid(brainId) : Guid.Empty;
        var thoughtGuid = !string.IsNullOrEmpty(thoughtId) ? new Guid(thoughtId) : Guid.Empty;

        // For /brainbox, use the default brain for the current account
        if (brainGuid == Guid.Empty && route == "/brainbox")
        {
            brainGuid = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
        }

        // Determine if we should replace the current tab or create a new one.
        // "replace" means: navigate in-place and update tab identity (name/icon/route).
        // The user should always see the tabs list update regardless of where they navigate.
        var shouldReplaceCurrentTab = forceUseCurrentTab || _currentTab == null || _currentTab.IsBrainsListPageTab;

        // Handle special case: empty route or "/brains" -> show brains list
        if (string.IsNullOrEmpty(route) || route == "/" || route == "/brains")
        {
            // If we're already on a brains list page, just activate the tab
            if (_currentTab != null && _currentTab.IsBrainsListPageTab)
            {
                if (activateTab)
                {
                    await ActivateTabAsync(_currentTab);
                }
                return;
            }

            if (shouldReplaceCurrentTab && _currentTab != null)
            {
                // Same in-place transformation as the settle path
                TransformBrainTabToBrainsList();
                return;
            }

            // Open a new tab with brains list
            await CreateBrainsTabAsync(activateTab);
            return;
        }

        // If we have a brain GUID, handle brain navigation
        if (brainGuid != Guid.Empty)
        {
            var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainGuid, null);

            // If we should replace the current tab (e.g., settle happened after navigation),
            // remove the existing tab first, then create a new one
            if (shouldReplaceCurrentTab && _currentTab != null)
            {
                await RemoveTabAsync(_currentTab.Id, activateNewTabOnRemoval: false);
            }

            await CreateTabAsync(brain, brainGuid, thoughtGuid, activateTab, skipAutoIndexOnLoad, customRoute: route);
            return;
        }

        // For special routes like /brainbox or custom routes that don't match brain routes
        logger.Info(LogMessage.Create($"NavigateAndUpdateTabsAsync: Creating special tab with customRoute={route}"));

        // If we should replace the current tab, remove the existing tab first
        if (shouldReplaceCurrentTab && _currentTab != null)
        {
            await RemoveTabAsync(_currentTab.Id, activateNewTabOnRemoval: false);
        }

        await CreateTabAsync(brain: null, brainId: Guid.Empty, activeThoughtId: Guid.Empty, activateTab, skipAutoIndexOnLoad, customRoute: route);
    }

    /// <summary>
    /// Transforms an existing tab in place into a brain tab: swaps the tab's brain identity and
    /// (undebounced) navigates that tab's WebView. Unlike <see cref="NavigateAndUpdateTabsAsync"/>
    /// it never removes/recreates the tab or activates a different one, so it's safe for the
    /// auto-open path (first-login brain pick) where operating-tab membership must stay stable
    /// and the head must not swap components.
    /// </summary>
    public async Task TransformCurrentTabToBrainAsync(Guid tabId, string route, bool skipAutoIndexOnLoad)
    {
        var tab = _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.Id == tabId);

        if (tab == null || tab != _currentTab || !TryParseBrainRoute(route, out var brainId, out var thoughtId))
        {
            // Callers are expected to query CanTransformCurrentTabToBrain first; these
            // preconditions are argument validation (not state checks), so throwing is appropriate.
            throw new InvalidOperationException(
                $"TransformCurrentTabToBrainAsync: tab {tabId} is not the current tab or '{route}' is not a brain route");
        }

        await ApplyBrainIdentityAsync(tab, brainId, thoughtId, skipAutoIndexOnLoad);

        NotifyTabsChanged();

        if (_dekuStateManager.IsAppFullyInitializedAndReady)
        {
            _persistentApplicationState.Persist();
        }

        logger.Info(LogMessage.Create($"TransformCurrentTabToBrainAsync: Transformed tab {tab.Id} in place to brain {brainId}"));
    }

    private async Task ApplyBrainIdentityAsync(ElectronBrainTab tab, Guid brainId, Guid thoughtId, bool skipAutoIndexOnLoad)
    {
        var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainId, null);

        tab.BrainId = brainId;
        tab.UserId = _clientInfo.UserId;
        tab.CustomRoute = null;

        if (brain != null)
        {
            tab.BrainName = brain.Name;
            tab.IsRemoteBrain = brain.BrainStatus == BrainStatus.Remote;
            tab.BrainIconSrc = _brainIconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext.UserId);
        }
        else
        {
            // Brain not accessible at the moment - use a placeholder the operator page can replace
            tab.BrainName = _localizer["Button.NewTab"];
            tab.BrainIconSrc = WelreLioLogoIcon.GetAddress(isGray: false);
            tab.IsRemoteBrain = false;
        }

        tab.TabState.ActiveThoughtId = thoughtId;
        tab.TabState.SkipBrainAutoIndexingOnLoad = skipAutoIndexOnLoad;
        tab.TabState.ThoughtName = "";
    }

    /// <summary>
    /// Non-mutating check of whether <see cref="TransformCurrentTabToBrainAsync"/>
    /// would succeed for the given tab, route and forceUseCurrentTab flag.
    /// </summary>
    public bool CanTransformCurrentTabToBrain(Guid tabId, string route, bool forceUseCurrentTab)
    {
        var tab = _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.Id == tabId);

        if (tab == null || tab != _currentTab)
        {
            return false;
        }

        // Current tab must not be a brain - otherwise NavigateAndUpdateTabsAsync comparisons apply
        if (!tab.IsBrainsListPageTab && !forceUseCurrentTab)
        {
            return false;
        }

        return TryParseBrainRoute(route, out _, out _);
    }

    internal static bool TryParseBrainRoute(string route, out Guid brainId, out Guid thoughtId)
    {
        brainId = Guid.Empty;
        thoughtId = Guid.Empty;

        route = BrainTabHelper.ExtractTargetRoute(route);

        var match = BRAIN_THOUGHT_ID_REGEX.Match(route);

        if (!match.Success)
        {
            return false;
        }

        brainId = new Guid(match.Groups["brainId"].Value);
        var thoughtIdString = match.Groups["thoughtId"].Value;
        thoughtId = !string.IsNullOrEmpty(thoughtIdString) ? new Guid(thoughtIdString) : Guid.Empty;
        return true;
    }

    /// <summary>
    /// Transforms the current brain tab into the brains list in place (settle counterpart of the
    /// create path). The operating tab stays the current tab, stays in tab membership and keeps
    /// its tab id, while its WebView navigates to /brains undebounced (no Activate/GoHome, so the
    /// panel is not swapped into a BrainsList component).
    /// </summary>
    public void TransformBrainTabToBrainsList()
    {
        var tab = _currentTab;

        if (tab == null || tab.IsBrainsListPageTab)
        {
            throw new InvalidOperationException(
                $"TransformBrainTabToBrainsList: active tab is not a brain tab (tab={(tab == null ? "null" : tab.Id.ToString())})");
        }

        ApplyBrainsListIdentity(tab);

        _circuitMessageBus.Publish(new CircuitMessage("navigate-in-place", "/brains", WindowId, CircuitMessageSource.Server)
        {
            TargetTabId = tab.Id
        });

        NotifyTabsChanged();

        if (_dekuStateManager.IsAppFullyInitializedAndReady)
        {
            _persistentApplicationState.Persist();
        }

        logger.Info(LogMessage.Create($"TransformBrainTabToBrainsList: Transformed tab {tab.Id} in place to brains list"));
    }

    private void ApplyBrainsListIdentity(ElectronBrainTab tab)
    {
        tab.BrainId = Guid.Empty;
        tab.CustomRoute = null;
        tab.BrainName = _localizer["Commands.Account.BrainsList"];
        tab.BrainIconSrc = WelreLioLogoIcon.GetAddress(isGray: false);
        tab.IsRemoteBrain = false;
        tab.TabState.ActiveThoughtId = Guid.Empty;
        tab.TabState.ThoughtName = "";
    }

    /// <summary>
    /// Called after a circuit location change (e.g. the user navigated the head in-process to a
    /// different brain). Replaces the location-change window previously filled by the active tab's
    /// operator page: syncs the tab's brain identity to match the location.
    /// No-op when nothing is stale, so group sync publishes don't churn tab identity.
    /// </summary>
    public async Task SyncTabIdentityToLocationAsync(Guid tabId, string path)
    {
        var tab = _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.Id == tabId);

        if (tab == null)
        {
            return;
        }

        if (path == "/brains")
        {
            if (tab.IsBrainsListPageTab)
            {
                return;
            }

            ApplyBrainsListIdentity(tab);
        }
        else if (TryParseBrainRoute(path, out var brainId, out var thoughtId))
        {
            // Location already matches (e.g. the normal load path) - avoid churning tab identity
            // with an extra BrainProvider round-trip.
            if (tab.BrainId == brainId)
            {
                return;
            }

            await ApplyBrainIdentityAsync(tab, brainId, thoughtId, skipAutoIndexOnLoad: false);
        }
        else
        {
            return;
        }

        NotifyTabsChanged();

        if (_dekuStateManager.IsAppFullyInitializedAndReady)
        {
            _persistentApplicationState.Persist();
        }

        logger.Info(LogMessage.Create($"SyncTabIdentityToLocationAsync: Synced tab {tab.Id} identity to circuit location {path}"));
    }

    #endregion

    public bool IsActiveTab(Guid tabId)
    {
        return _currentTab?.Id == tabId || (_currentTab == null && tabId == Guid.Empty);
    }

    public IBrainTab GetActiveTab()
    {
        return _currentTab;
    }

    /// <summary>
    /// Checks if the currently active tab already displays the specified brain.
    /// Used to skip reloading the WebView when the user clicks a brain they've already opened.
    /// </summary>
    public bool IsBrainOpenInActiveTab(Guid brainId)
    {
        return _currentTab?.BrainId == brainId;
    }

    /// <summary>
    /// Checks if the specified tab is a brains list page tab (BrainId = Guid.Empty).
    /// </summary>
    public bool IsBrainsListTab(Guid tabId)
    {
        var tab = _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.Id == tabId);
        return tab?.IsBrainsListPageTab == true;
    }

    /// <summary>
    /// Finds an existing tab in this window that has the specified brain open.
    /// </summary>
    public ElectronBrainTab FindTabWithBrain(Guid brainId)
    {
        return _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.BrainId == brainId);
    }

    IBrainTab IWindowTabManager.FindTabWithBrain(Guid brainId)
    {
        return FindTabWithBrain(brainId);
    }

    /// <summary>
    /// Creates a new brains list page tab asynchronously.
    /// </summary>
    public async Task<IBrainTab> CreateBrainsTabAsync(bool activateTab = false)
    {
        var info = BrainTabHelper.CreateBrainsListTabInfo(_clientInfo.UserId, _localizer);
        var tab = await CreateTabFromInfoAsync(info, activateTab);
        return tab;
    }

    /// <summary>
    /// Creates a new tab from a route item (route-based tab creation).
    /// </summary>
    public async Task<IBrainTab> CreateTabFromRouteAsync(string route, bool activateTab = false, bool startLoading = true)
    {
        route = BrainTabHelper.ExtractTargetRoute(route);

        // Check for pending tab state (from pre-hydration transfer)
        TabState? pendingTabState = null;
        if (WebViewPoolManager != null)
        {
            pendingTabState = WebViewPoolManager.GlobalPoolManager
                .GetAndClearPendingTabStateForWindow(WindowId);
        }

        // Empty or special routes -> create brains list tab
        if (string.IsNullOrEmpty(route) || route == "/brains" || route == "/")
        {
            var brainsTab = await CreateBrainsTabAsync(activateTab);
            return brainsTab;
        }

        // Extract brain GUID from route using regex
        var match = BRAIN_THOUGHT_ID_REGEX.Match(route);
        var brainId = match.Success ? match.Groups["brainId"].Value : "";
        var thoughtId = match.Success ? match.Groups["thoughtId"].Value : "";
        var brainGuid = !string.IsNullOrEmpty(brainId) ? new Guid(brainId) : Guid.Empty;
        var thoughtGuid = !string.IsNullOrEmpty(thoughtId) ? new Guid(thoughtId) : Guid.Empty;

        // Check if this is a /brainbox route - needs special handling with CustomRoute
        string customRoute = null;
        if (brainGuid == Guid.Empty && route == "/brainbox")
        {
            brainGuid = UserMetaBrainHelper.GetBrainId(_clientInfo.UserId);
            customRoute = "/brainbox";
        }

        // If no brain in route, create brains list tab
        if (brainGuid == Guid.Empty)
        {
            var brainsTab = await CreateBrainsTabAsync(activateTab);
            return brainsTab;
        }

        // Try to get brain info
        var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, brainGuid, null);

        // Create tab based on whether we have brain info
        // Pass customRoute so special routes like /brainbox are preserved
        // Let the TabState constructor determine welrelio-specific default setting overrides
        IBrainTab tab;
        if (brain != null)
        {
            var brainTab = await CreateTabAsync(brain, brainGuid, thoughtGuid, activateTab, skipAutoIndexOnLoad: false, customRoute: customRoute);
            tab = brainTab;
        }
        else
        {
            // Create a brain tab with just welrelio ID (brain may be loaded later)
            var info = BrainTabHelper.CreateBrainTabInfoWithBrainIdOnly(
                brainGuid, thoughtGuid, _clientInfo.UserId, _localizer,
                customRoute: customRoute);
            var brainTab = await CreateTabFromInfoAsync(info, activateTab);
            tab = brainTab;
        }

        // Apply pending tab state if we have one (from pre-hydration transfer)
        if (pendingTabState != null)
        {
            tab.TabState.CopyTransferableStateFrom(pendingTabState);
        }

        return tab;
    }

    /// <summary>
    /// Creates a tab with a brain ID and optional thought/note IDs (non-route based, used for tab transfers).
    /// </summary>
    public async Task<IBrainTab> CreateTabAsync(ExtendedBrainInfo brain, Guid activeThoughtId, bool activateTab,
        bool skipAutoIndexOnLoad = false, List<BrainSetting> tabBrainSettingsOverrides = null)
    {
        var info = await BrainTabHelper.CreateBrainTabInfoAsync(
            brain, activeThoughtId, _clientInfo.UserId, _brainIconManager, _brainProvider,
            _clientInfo.ClientId, _localizer, skipAutoIndexOnLoad, tabBrainSettingsOverrides);

        var tab = await CreateTabFromInfoAsync(info, activateTab);
        return tab;
    }

    private async Task<ElectronBrainTab> CreateTabAsync(ExtendedBrainInfo brain, Guid brainId, Guid activeThoughtId, bool activateTab,
        bool skipAutoIndexOnLoad, string customRoute, List<BrainSetting> tabBrainSettingsOverrides = null)
    {
        var info = await BrainTabHelper.CreateBrainTabInfoAsync(
            brain, activeThoughtId, _clientInfo.UserId, _brainIconManager, _brainProvider,
            _clientInfo.ClientId, _localizer, skipAutoIndexOnLoad, tabBrainSettingsOverrides, customRoute);

        // If brain is null, use the provided brainId
        if (brain == null && brainId != Guid.Empty)
        {
            info.BrainId = brainId;
        }

        var tab = await CreateTabFromInfoAsync(info, activateTab);
        return tab;
    }

    private async Task<ElectronBrainTab> CreateTabFromInfoAsync(BrainTabCreateInfo info, bool activateTab)
    {
        // Create tab state
        var tabState = new TabState(info.TabId, info.ActiveThoughtId, info.TabBrainSettingsOverrides);
        tabState.SkipBrainAutoIndexingOnLoad = info.SkipAutoIndexOnLoad;
        tabState.SetIsActiveTabFunc(() => ActiveTabId == info.TabId);
        if (info.ThoughtName != null)
        {
            tabState.ThoughtName = info.ThoughtName;
        }

        // Create tab instance
        var tab = new ElectronBrainTab
        {
            Id = info.TabId,
            UserId = info.UserId,
            BrainId = info.BrainId,
            BrainIconSrc = info.BrainIconSrc,
            BrainName = info.BrainName,
            IsRemoteBrain = info.IsRemoteBrain,
            TabState = tabState,
            CustomRoute = info.CustomRoute
        };

        _tabs.Add(tab);

        if (activateTab)
        {
            await ActivateTabAsync(tab);
        }
        else
        {
            NotifyTabsChanged();
        }

        if (_dekuStateManager.IsAppFullyInitializedAndReady && !DoNotPersistApplicationStateOnNextTabCreation)
        {
            _persistentApplicationState.Persist();
        }
        DoNotPersistApplicationStateOnNextTabCreation = false;

        return tab;
    }

    /// <summary>
    /// Whether there is a recently closed tab to reopen
    /// </summary>
    public bool CanReopenClosedTab => _closedTabHistory.HasEntries;

    /// <summary>
    /// Reopens the most recently closed tab in this window: creates a fresh tab with the saved
    /// brain + latest navigation state (active thought, expanded thoughts, brain setting
    /// overrides, etc.) and brings it to the front.
    /// </summary>
    public async Task<IBrainTab> ReopenClosedTabAsync()
    {
        ClosedTabRecord record;
        ExtendedBrainInfo brain;

        do
        {
            if (!_closedTabHistory.TryPop(out record))
            {
                return null;
            }

            // Resolve the source brain (access may have changed since the tab closed).
            // Entries whose brain can no longer be loaded are skipped.
            brain = await _brainProvider.TryGetBrainAsync(record.UserId, record.BrainId, null);
        }
        while (brain == null && string.IsNullOrEmpty(record.CustomRoute));

        var tab = await CreateTabAsync(
            brain, record.BrainId, record.TabState.ActiveThoughtId, activateTab: false,
            skipAutoIndexOnLoad: false, customRoute: record.CustomRoute,
            tabBrainSettingsOverrides: record.TabState.TabBrainSettingsOverrides);

        // Restore the tab's navigation + UI state (settable-property level, no WebView activation).
        tab.TabState.CopyTransferableStateFrom(record.TabState);
        tab.TabState.InitialExpandedThoughts = record.ExpandedThoughts;

        await ActivateTabAsync(tab);

        logger.Info(LogMessage.Create(
            $"ReopenClosedTabAsync: Reopened tab {tab.Id} for brain {record.BrainId} at thought {record.TabState.ActiveThoughtId}"));

        return tab;
    }

    public async Task CreateTabFromTransferAsync(IBrainTab sourceTab)
    {
        // Validate brain exists at target
        var brain = await _brainProvider.TryGetBrainAsync(sourceTab.UserId, sourceTab.BrainId, null);

        IBrainTab newTab;

        if (brain != null)
        {
            // Create tab with welrelio object
            newTab = await CreateTabAsync(
                brain,
                activeThoughtId: sourceTab.TabState.ActiveThoughtId,
                activateTab: false,
                skipAutoIndexOnLoad: false,
                tabBrainSettingsOverrides: sourceTab.TabState.TabBrainSettingsOverrides);
        }
        else if (sourceTab.BrainId != Guid.Empty)
        {
            // Create tab with brain id only
            var route = BrainTabHelper.GetRouteForTab(sourceTab);
            var brainTab = await CreateTabAsync(
                brain: null,
                brainId: sourceTab.BrainId,
                activeThoughtId: sourceTab.TabState.ActiveThoughtId,
                activateTab: false,
                skipAutoIndexOnLoad: false,
                customRoute: route);
            newTab = brainTab;
        }
        else
        {
            // Create brains list tab
            newTab = await CreateBrainsTabAsync(activateTab: false);
        }

        // Copy transferable state
        newTab.TabState.CopyTransferableStateFrom(sourceTab.TabState);

        // Activate the new tab
        await ActivateTabAsync(newTab);

        OnTabsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Transfers a GlobalWebViewSlot from another window into this window.
    /// This moves: the GlobalWebViewSlot, the ElectronBrainTab, and the TabState.
    /// </summary>
    public async Task TransferTabFromAsync(IBrainTab sourceTab, ElectronGlobalWebViewSlot slot)
    {
        var electronTab = sourceTab as ElectronBrainTab
            ?? throw new ArgumentException("Source tab must be ElectronBrainTab", nameof(sourceTab));

        logger.Info(LogMessage.Create($"TransferTabFromAsync: Accepting tab {electronTab.Id} into window {WindowId}"));

        // Update the tab's IsActiveTab function to use this window's ActiveTabId
        electronTab.TabState.SetIsActiveTabFunc(() => ActiveTabId == electronTab.Id);

        // Add the tab to this window's tab list
        _tabs.Add(electronTab);
        _currentTab = electronTab;
        ActiveTabId = electronTab.Id;

        // Update the slot to reference the tab
        slot.CurrentTabId = electronTab.Id;
        slot.LastUsedAt = DateTime.UtcNow;

        // Show the slot in this window with proper hydration
        if (WebViewPoolManager != null)
        {
            await WebViewPoolManager.GlobalPoolManager.ShowSlotAsync(slot);
        }

        OnTabActivated?.Invoke(this, electronTab.Id);
        NotifyTabsChanged();

        _persistentApplicationState.Persist();
    }

    /// <summary>
    /// Removes a tab for transfer without destroying the GlobalWebViewSlot.
    /// The slot stays visible (explodes to full window) and is transferred to another window.
    /// </summary>
    /// <param name="tabId">The ID of the tab being transferred</param>
    public async Task RemoveTabForTransferAsync(Guid tabId)
    {
        var tab = _tabs.FirstOrDefault(t => t.Id == tabId);
        if (tab == null)
        {
            logger.Warn(LogMessage.Create($"RemoveTabForTransferAsync: Tab {tabId} not found"));
            return;
        }

        logger.Info(LogMessage.Create($"RemoveTabForTransferAsync: Removing tab {tabId} from window {WindowId}"));

        // Find the index for activation of another tab
        var removedTabIndex = _tabs.IndexOf(tab);

        var wasActiveTab = _currentTab?.Id == tabId;
        _tabs.Remove(tab);

        if (wasActiveTab)
        {
            _currentTab = null;

            await ActivateNextTabAsync(removedTabIndex);
        }


        NotifyTabsChanged();
    }

    /// <summary>
    /// Resets the remaining tab for a logout operation.
    /// Called on the window that's NOT scrapping (the first tab becomes the login brain).
    /// </summary>
    public void ResetRemainingTabForLogout()
    {
        if (_tabs.Count > 0)
        {
            var tab = _tabs[0] as ElectronBrainTab;
            if (tab != null)
            {
                tab.BrainName = _localizer["Commands.Account.Login"];
                tab.BrainId = Guid.Empty;
                tab.BrainIconSrc = WelreLioLogoIcon.GetAddress(isGray: false);
            }
        }
    }

    /// <summary>
    /// The tab that was active before the current one was activated.
    /// Used by circuit-messages.js to store the return URL when switching to brainbox.
    /// </summary>
    public Guid PreviousActiveTabId { get; private set; } = Guid.Empty;

    public async Task ActivateTabAsync(IBrainTab brainTab)
    {
        var electronTab = brainTab as ElectronBrainTab;
        if (electronTab == null)
        {
            return;
        }

        // Store the tab that was active before this switch (for return URL syncing)
        if (_currentTab != null && _currentTab != electronTab)
        {
            PreviousActiveTabId = _currentTab.Id;
        }

        _currentTab = electronTab;
        ActiveTabId = electronTab.Id;

        // Assign WebView from global manager and show in this window
        if (WebViewPoolManager == null)
        {
            logger.Warn(LogMessage.Create("ActivateTabAsync: WebViewPoolManager is null"));
            return;
        }

        // Get the route for this tab
        var route = GetRouteForTab(electronTab);

        // Assign or get existing GlobalWebViewSlot for this tab from the pool
        var slot = await WebViewPoolManager.GetOrAssignSlotAsync(electronTab, route);

        if (slot != null)
        {
            // Activate the slot (makes it visible in this window)
            await WebViewPoolManager.ActivateSlotAsync(electronTab.Id);
        }
        else
        {
            logger.Error(LogMessage.Create($"ActivateTabAsync: GetOrAssignSlotAsync returned null for tab {electronTab.Id}"));
        }

        OnTabActivated?.Invoke(this, electronTab.Id);
        NotifyTabsChanged();

        // Mirror the circuit message path's fire-and-forget notification so consumers
        // that only hook tab-switched still behave the same.
        _dekuStateManager.RaiseTabSwitched(this, electronTab.Id);
    }

    /// <summary>
    /// Gets the current route that the WebView is showing for the given tab.
    /// This ensures we don't depend on the browser view re-navigating before persisting state.
    /// </summary>
    private static string GetRouteForTab(ElectronBrainTab tab)
    {
        return BrainTabHelper.GetRouteForTab(
            tab.BrainId, tab.TabState.ActiveThoughtId,
            tab.UserId, tab.IsRemoteBrain, tab.IsBrainBox,
            tab.CustomRoute, tab.TabState.FocusedId);
    }

    #region Tab removal

    private async Task ActivateNextTabAsync(int removedTabIndex)
    {
        if (_tabs.Count == 0)
        {
            ActiveTabId = Guid.Empty;
            return;
        }

        ElectronBrainTab tabToActivate = null;
        if (removedTabIndex > 0)
            tabToActivate = _tabs[removedTabIndex - 1] as ElectronBrainTab;
        else if (_tabs.Count > 0)
            tabToActivate = _tabs[Math.Min(removedTabIndex, _tabs.Count - 1)] as ElectronBrainTab;

        if (tabToActivate != null)
            await ActivateTabAsync(tabToActivate);
    }

    public async Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval = true, bool notifyCloudServer = false, bool discardBrain = true)
    {
        await RemoveTabAsync(brainTabId, activateNewTabOnRemoval, recordForReopen: activateNewTabOnRemoval);
    }

    private async Task RemoveTabAsync(Guid brainTabId, bool activateNewTabOnRemoval, bool recordForReopen)
    {
        var tab = _tabs.OfType<ElectronBrainTab>().FirstOrDefault(t => t.Id == brainTabId);
        if (tab == null)
        {
            return;
        }

        // Closing the only brains list tab closes the window
        if (tab.IsBrainsListPageTab && _tabs.Count == 1 && activateNewTabOnRemoval)
        {
            CloseCurrentWindow();
            return;
        }

        // Closing the only (brain) tab turns it into the brains list instead
        if (_tabs.Count == 1 && activateNewTabOnRemoval && tab == _currentTab)
        {
            if (recordForReopen)
            {
                await RecordClosedTabAsync(tab);
            }

            TransformBrainTabToBrainsList();
            return;
        }

        if (recordForReopen && !tab.IsBrainsListPageTab)
        {
            await RecordClosedTabAsync(tab);
        }

        var removedTabIndex = _tabs.IndexOf(tab);
        var wasActiveTab = _currentTab?.Id == brainTabId;
        _tabs.Remove(tab);

        if (wasActiveTab)
        {
            _currentTab = null;

            if (activateNewTabOnRemoval && _tabs.Count > 0)
            {
                await ActivateNextTabAsync(removedTabIndex);
            }
            else
            {
                ActiveTabId = Guid.Empty;

                if (activateNewTabOnRemoval && _tabs.Count == 0)
                {
                    await CreateBrainsTabAsync(activateTab: true);
                }
            }
        }

        NotifyTabsChanged();

        // Cleanup runs in the background so removal isn't held up by it
        _ = CleanupClosedTabAsync(brainTabId);

        if (_dekuStateManager.IsAppFullyInitializedAndReady)
        {
            _persistentApplicationState.Persist();
        }
    }

    /// <summary>
    /// Pushed to the closed-tab history before the tab is actually removed so the slot's tab
    /// state still exposes the navigation state (expanded thoughts, focus).
    /// </summary>
    private async Task RecordClosedTabAsync(ElectronBrainTab tab)
    {
        var expanded = _brainPageLocator.GetByTabId(tab.Id)?.NavState?.GetExpandedThoughtsSnapshot();
        await _closedTabHistory.PushAsync(tab, tab.CustomRoute, expanded);
    }

    /// <summary>
    /// Cleans up WebView slot, browser views, and notes editor after a tab has been removed.
    /// </summary>
    private async Task CleanupClosedTabAsync(Guid brainTabId)
    {
        // Save the tab's brain notes first (when the NotesEditor is loaded), bounded so a hung save
        // can't block sweeping teardown.
        try
        {
            await _brainPageLocator.SaveTabNotesAsync(brainTabId).WaitAsync(ClosedTabSaveTimeout);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Saving closed tab {brainTabId}'s notes didn't finish: {ex.Message}"));
        }

        // Destroy from the global pool - in split mode the global slot's WebView lives on the
        // host window while tabs are created on helper windows, and only the global pool removes
        // the slot's host comp view
        if (WebViewPoolManager != null)
        {
            await WebViewPoolManager.DestroySlotAsync(brainTabId);
        }

        await _browserViewManager.DestroyViewsForParentTabAsync(brainTabId);
    }

    #endregion

    public void ReorderTab(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= _tabs.Count ||
            toIndex < 0 || toIndex >= _tabs.Count)
        {
            return;
        }

        var tab = _tabs[fromIndex];
        _tabs.RemoveAt(fromIndex);
        _tabs.Insert(toIndex, tab);

        NotifyTabsChanged();
    }

    public void CloseCurrentWindow()
    {
        if (WindowId <= 0)
        {
            return;
        }

        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == WindowId);
        window?.Close();
    }

    /// <summary>
    /// Gets the current window dimensions.
    /// </summary>
    public async Task<(int Width, int Height)> GetCurrentWindowBoundsAsync()
    {
        if (WindowId <= 0)
        {
            return (1200, 800);
        }

        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == WindowId);
        if (window == null)
        {
            return (1200, 800);
        }

        try
        {
            var bounds = await ElectronWindowManager.GetWindowBoundsAsync(window.Id);
            return (bounds.Width, bounds.Height);
        }
        catch
        {
            return (1200, 800);
        }
    }

    /// <summary>
    /// Gets the full current window bounds (position + size).
    /// Used to create new windows at the same position as the source.
    /// </summary>
    public async Task<(int X, int Y, int Width, int Height)> GetCurrentWindowFullBoundsAsync()
    {
        if (WindowId <= 0)
        {
            return (100, 100, 1200, 800);
        }

        var window = ElectronWindowManager.ValidBrowserWindows.FirstOrDefault(w => w.Id == WindowId);
        if (window == null)
        {
            return (100, 100, 1200, 800);
        }

        try
        {
            var bounds = await ElectronWindowManager.GetWindowBoundsAsync(window.Id);
            return (bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }
        catch
        {
            return (100, 100, 1200, 800);
        }
    }

    #region Brains List Event Handlers

    /// <summary>
    /// Subscription to brain list changes (deletion, rename, icon update).
    /// </summary>
    private readonly UpdatedBrainsListSubscription _brainsListSubscription;

    /// <summary>
    /// Global brains list handler: syncs tab names/icons on any brain metadata change,
    /// and removes tabs when a brain is deleted (any device, any window).
    /// </summary>
    private async Task UpdatedBrainsListHandlerAsync(object sender, UpdatedBrainsListEventArgs e)
    {
        // On brain changes (delete/update/remove), sync or remove open tabs.
        if (e.IsDeleted || e.IsDeleting
            || e.ChangeType == BrainChangeType.Updated
            || e.ChangeType == BrainChangeType.Removed)
        {
            // Iterate over a copy because RemoveTabAsync may mutate the underlying collection
            // — specifically when the last tab gets removed and we call CreateBrainsTabAsync
            // to put a brains-list tab in its place.
            var tabsToCheck = _tabs.ToList();
            foreach (var tab in tabsToCheck)
            {
                if (e.BrainId != tab.BrainId)
                {
                    continue;
                }

                if (e.IsDeleted || e.IsDeleting)
                {
                    // Welrelio is gone, so the closed tab isn't recorded for reopening.
                    await RemoveTabAsync(tab.Id, activateNewTabOnRemoval: true, recordForReopen: false);
                    continue;
                }

                var brain = await _brainProvider.TryGetBrainAsync(_clientInfo.UserId, e.BrainId, null);
                if (brain != null)
                {
                    tab.BrainName = brain.Name;
                    tab.BrainIconSrc = _brainIconManager.GetBrainThumbnailPath(e.BrainId, e.UserId);
                    NotifyTabsChanged();
                }
                else
                {
                    logger.Warn(LogMessage.Create($"Brain with ID {e.BrainId} not found."));
                }
            }
        }
    }

    #endregion

    #region Account Changed Handling

    /// <summary>
    /// Handles account changes by replacing ALL tabs and resetting navigation state.
    ///
    /// Window-scoped subscription is intentional.
    /// </summary>
    private async Task AccountChangedHandlerAsync(object sender, AccountChangedEventArgs e)
    {
        if (e.OldUserId != e.NewUserId)
        {
            _brainsListSubscription.SubscribeTo(e.NewUserId);
            // Reopen-closed-tab must never resurrect a session owned by a previous account.
            _closedTabHistory.Clear();
        }

        // An account switch on the same client must keep every tab (a rebind of
        // user-less tabs, e.g. the first-login brain pick) - don't touch tab panels.
        if (e.IsAccountSwitch)
        {
            return;
        }

        if (e.OldUserId != Guid.Empty && e.NewUserId != Guid.Empty)
        {
            // Prefer to keep an already-loaded tab live (re-navigating it would interrupt whatever
            // it's doing - downloading, thinking, etc.) and replace only the chrome above it
            // with a brains-list page.
            var keptTab = _currentTab
                ?? _tabs.FirstOrDefault();

            foreach (var tab in _tabs.Where(t => t != keptTab).ToList())
            {
                await RemoveTabAsync(tab.Id, activateNewTabOnRemoval: false);
            }

            if (keptTab == null)
            {
                // No tabs at all (window created while logged out) - create the brains list tab.
                await CreateBrainsTabAsync(activateTab: true);
            }
            else
            {
                // Activate the kept tab first in case we're not currently on it, then convert
                // it in place to a brains-list page without recreating the WebView - operator
                // state (notes editor, findings, network selection, etc.) carries over while
                // the tab chrome (name, breadcrumb, header buttons) reflects the new userid.
                if (_currentTab != keptTab)
                {
                    await ActivateTabAsync(keptTab);
                }

                if (!keptTab.IsBrainsListPageTab)
                {
                    TransformBrainTabToBrainsList();
                }
            }

            NotifyTabsChanged();
        }
    }

    #endregion

    #region Dispose

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _brainTabEventBus.UpdateBrainTabsRequested -= OnUpdateBrainTabsRequested;
        _brainsListSubscription.Dispose();
        _eventBus.UnsubscribeFromAccountChanged(_clientInfo.ClientId, AccountChangedHandlerAsync);
    }

    #endregion
}
