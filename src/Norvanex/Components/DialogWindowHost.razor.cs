using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Norvanex.Services;
using ElectronNET.API;
using Deku.Services.Platform;
using Keza.View;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Venus;
using Venus.Controls.Dialogs;
using Venus.Services;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Control;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.QuickThoughts;
using VulcanShared.Services;
using TheBrain.Client;
using TheBrain.Core.Model;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using static TheBrain.Sys.Extensions;

namespace Norvanex.Components;

public class DialogWindowHost : ComponentBase, IDialogHost, IDisposable
{
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private IDialogWindowService DialogWindowService { get; set; }
    [Inject] private PageContainerLocator PageContainerLocator { get; set; }
    [Inject] private VulcanCommandManager VulcanCommandManager { get; set; }
    [Inject] private ICircuitMessageBus CircuitMessageBus { get; set; }
    [Inject] private VulcanClientInfo ClientInfo { get; set; }
    [Inject] private IDeepLinkCoordinator DeepLinkCoordinator { get; set; }
    [Inject] private ICoreAppActions CoreAppActions { get; set; }
    [Inject] private FocusManager FocusManager { get; set; }
    [Inject] private BrainPageLocator BrainPageLocator { get; set; }
    [Inject] private TheBrain.Client.TabState TabState { get; set; }
    [Inject] private ILocalizer Localizer { get; set; }
    [Inject] private IJSRuntime JSRuntime { get; set; }
    [Inject] private VenusSession VenusSession { get; set; }
    [Inject] private VenusJS VenusJS { get; set; }
    [Inject] private ElectronCircuitContext CircuitContext { get; set; }
    [Inject] private ElectronWindowManager WindowManager { get; set; }

    /// <summary>
    /// The fallback content height used wherever a height is needed but the
    /// content cannot be measured.
    /// </summary>
    public const int FallbackHeight = 640;

    private const int MacWindowButtonSpacing = 20;

    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Components.DialogWindowHost");

    /// <summary>
    /// The DOM id of the component content element, so the pixel height the
    /// window fits its content to can be measured.
    /// </summary>
    private readonly string _contentId = $"dialog-window-{Guid.NewGuid():N}";
    // The DOM id of the dialog window's root element.
    private readonly string _rootId = $"dialog-window-root-{Guid.NewGuid():N}";

    private ElectronDialogWindowService.DialogWindow _dialogWindow;
    private bool _pendingShow;
    /// <summary>Whether the window already showed its request before this first render,
    /// so it keeps its place and matches its owner window's theme before being shown.</summary>
    private bool _reloaded;
    /// <summary>The tab context bound to the window's owner tab, proxying its actions.</summary>
    private VulcanShared.Pages.BrainView.OwnerBrainTabContext _ownerTab;
    /// <summary>The owner tab's page when attached, to notice the tab moving to another page.</summary>
    private VulcanShared.Pages.BrainView.BrainPage _ownerPage;
    private DotNetObjectReference<KeyboardSubscriber> _shortcutSubscriber;
    private Func<string, bool, bool, Task<bool>> _contentShortcutHandler;
    /// <summary>
    /// The height observation the window holds over its content, released when
    /// the component is disposed.
    /// </summary>
    private DotNetObjectReference<DialogWindowHost> _contentHeightObserver;
    private IDisposable _locationChangingRegistration;

    private string _title;

    private HostedDialogSpec Spec => _dialogWindow.Request.Spec;

    private string Title => _title ?? Localize(Spec.DialogTitleKey);

    private string WindowTitle => _title ?? Localize(Spec.WindowTitleKey ?? Spec.DialogTitleKey);

    /// <summary>
    /// Resolves a translation key through the localizer. A null key is left null so an
    /// optional label/caption stays unset.
    /// </summary>
    private string Localize(string key) => key == null ? null : Localizer[key];

    /// <summary>
    /// True: content here is always hosted in its own window.
    /// </summary>
    public bool IsWindowed => true;

    /// <summary>
    /// Where the window control buttons sit over content that draws its own
    /// title bar, so the content keeps its own controls clear of them. Null
    /// when the content draws no title bar or the window cannot be closed.
    /// </summary>
    private NativeWindowControls WindowControls
    {
        get
        {
            if (!Spec.ContentDrawsTitleBar || !Spec.IsWindowClosable) return null;
            int buttonCount = Spec.WindowCanMinimizeAndMaximize ? 3 : 1;
            if (OperatingSystem.IsMacOS())
            {
                var (closeX, buttonY, closeDiameter) =
                    ElectronWindowManager.GetCloseButtonCircle(40);
                return new NativeWindowControls(
                    NativeWindowControlsSide.Left,
                    closeX + (buttonCount - 1) * MacWindowButtonSpacing + closeDiameter + 11,
                    false);
            }
            // Windows draws ~46px buttons and Linux ~45px ones, from the right edge.
            return new NativeWindowControls(
                NativeWindowControlsSide.Right,
                (OperatingSystem.IsWindows() ? 46 : 45) * buttonCount,
                OperatingSystem.IsWindows());
        }
    }

    public int ShowCount => _dialogWindow?.Request.ShowCount ?? 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_dialogWindow == null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", _rootId);
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "class",
            $"h-screen flex flex-col overflow-hidden outline-none {Spec.BackgroundColorClasses} text-vapp-text-primary");
        builder.AddAttribute(4, "data-titlebar-colors");

        if (Spec.ContentDrawsTitleBar)
        {
            // Placeholders behind the native traffic lights of a frameless macOS window.
            if (OperatingSystem.IsMacOS() && Spec.IsWindowClosable)
            {
                var (closeX, buttonY, closeDiameter) = ElectronWindowManager.GetCloseButtonCircle(40);
                int buttonCount = Spec.WindowCanMinimizeAndMaximize ? 3 : 1;
                for (int i = 0; i < buttonCount; i++)
                {
                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "fixed z-40 rounded-full pointer-events-none");
                    builder.AddAttribute(7, "style",
                        $"left: {closeX + i * MacWindowButtonSpacing}px; top: {buttonY}px; " +
                        $"width: {closeDiameter}px; height: {closeDiameter}px; " +
                        "background-color: rgb(var(--vapp-border-strong));");
                    builder.CloseElement();
                }
            }
        }
        else
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class",
                $"{(Spec.WindowContentUnderTitleBar ? "fixed top-0 left-0 right-0 z-40" : "relative shrink-0")} " +
                "flex items-center justify-center select-none text-xs font-medium text-vapp-text-secondary");
            builder.AddAttribute(10, "style", $"height: {TitleBarHeight}px; -webkit-app-region: drag;");

            if (Title != null)
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "relative");
                builder.AddContent(13, Title);
                builder.CloseElement();
            }

            if (OperatingSystem.IsMacOS() && Spec.IsWindowClosable)
            {
                var (closeX, buttonY, closeDiameter) = ElectronWindowManager.LightweightCloseButtonCircle;
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "absolute rounded-full pointer-events-none");
                builder.AddAttribute(16, "style",
                    $"left: {closeX}px; top: {buttonY}px; width: {closeDiameter}px; height: {closeDiameter}px; " +
                    "background-color: rgb(var(--vapp-border-strong));");
                builder.CloseElement();
            }

            if (ElectronWindowManager.LightweightTitleBarDrawsControls && Spec.IsWindowClosable)
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "title-bar-widget absolute top-0 right-0 h-full flex");
                builder.OpenElement(19, "button");
                builder.AddAttribute(20, "type", "button");
                builder.AddAttribute(21, "class", "linux-window-control linux-window-control-close");
                builder.AddAttribute(22, "title", Localize("Button.Close"));
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestCloseAsync));
                builder.AddMarkupContent(24,
                    "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" stroke=\"currentColor\">" +
                    "<line x1=\"0.5\" y1=\"0.5\" x2=\"9.5\" y2=\"9.5\"></line>\n" +
                    "<line x1=\"9.5\" y1=\"0.5\" x2=\"0.5\" y2=\"9.5\"></line></svg>");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", $"flex-1 min-h-0 overflow-y-auto overflow-x-hidden {Spec.BackgroundColorClasses}");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "id", _contentId);
        builder.AddAttribute(29, "class",
            $"relative {(Spec.WindowHeight.HasValue ? "h-full flex flex-col" : "")} {ContentClasses}");
        builder.AddAttribute(30, "style", ContentTopPadding > 0 ? $"padding-top: {ContentTopPadding}px;" : null);

        builder.OpenComponent<CascadingValue<IInteractionContext>>(31);
        builder.AddComponentParameter(32, "Value", (IInteractionContext)_ownerTab);
        builder.AddComponentParameter(33, "IsFixed", true);
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(controlsBuilder =>
        {
            controlsBuilder.OpenComponent<CascadingValue<NativeWindowControls>>(35);
            controlsBuilder.AddComponentParameter(36, "Value", WindowControls);
            controlsBuilder.AddComponentParameter(37, "IsFixed", true);
            controlsBuilder.AddAttribute(38, "ChildContent", (RenderFragment)(contentBuilder =>
            {
                contentBuilder.OpenComponent<HostedDialogContentView>(39);
                contentBuilder.AddComponentParameter(40, "Request", _dialogWindow.Request);
                contentBuilder.AddComponentParameter(41, "Host", (IDialogHost)this);
                contentBuilder.CloseComponent();
            }));
            controlsBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        if (Spec.ContentDrawsTitleBar && ElectronWindowManager.LightweightTitleBarDrawsControls && Spec.IsWindowClosable)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "title-bar-widget fixed z-40 top-0 right-0 flex");
            builder.AddAttribute(44, "style", "height: 40px;");

            if (Spec.WindowCanMinimizeAndMaximize)
            {
                builder.OpenElement(45, "button");
                builder.AddAttribute(46, "type", "button");
                builder.AddAttribute(47, "class", "linux-window-control");
                builder.AddAttribute(48, "title", "Minimize");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MinimizeWindow));
                builder.AddMarkupContent(50,
                    "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\">" +
                    "<rect x=\"0\" y=\"4.5\" width=\"10\" height=\"1\" fill=\"currentColor\"></rect></svg>");
                builder.CloseElement();

                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "type", "button");
                builder.AddAttribute(54, "class", "linux-window-control");
                builder.AddAttribute(55, "title", _isMaximized ? "Restore" : "Maximize");
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMaximizeWindowAsync));
                if (_isMaximized)
                {
                    builder.AddMarkupContent(57,
                        "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" stroke=\"currentColor\">" +
                        "<rect x=\"2.5\" y=\"0.5\" width=\"7\" height=\"7\"></rect>\n" +
                        "<rect x=\"0.5\" y=\"2.5\" width=\"7\" height=\"7\" fill=\"var(--linux-window-control-bg, #05080e)\"></rect></svg>");
                }
                else
                {
                    builder.AddMarkupContent(58,
                        "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" fill=\"none\" stroke=\"currentColor\">" +
                        "<rect x=\"0.5\" y=\"0.5\" width=\"9\" height=\"9\"></rect></svg>");
                }
                builder.CloseElement();
            }

            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "class", "linux-window-control linux-window-control-close");
            builder.AddAttribute(62, "title", Localize("Button.Close"));
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestCloseAsync));
            builder.AddMarkupContent(64,
                "<svg width=\"10\" height=\"10\" viewBox=\"0 0 10 10\" xmlns=\"http://www.w3.org/2000/svg\" stroke=\"currentColor\">" +
                "<line x1=\"0.5\" y1=\"0.5\" x2=\"9.5\" y2=\"9.5\"></line>\n" +
                "<line x1=\"9.5\" y1=\"0.5\" x2=\"0.5\" y2=\"9.5\"></line></svg>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenComponent<HostedDialogs>(65);
        builder.CloseComponent();
        builder.OpenComponent<AlertAndStatusDialog>(67);
        builder.CloseComponent();
    }

    /// <summary>
    /// Binds the window to the request's dialog window, hooks it to its owner
    /// and schedules showing it after the next render.
    /// </summary>
    private bool Load(string requestId)
    {
        _dialogWindow = ElectronDialogWindowService.GetDialogWindow(requestId);
        if (_dialogWindow == null) return false;

        OpenBrainsInOwnerWindow();
        StartToursInOwnerWindow();
        AttachToOwnerTab();
        FollowOwnerTheme();
        _ = _dialogWindow.Request.Completion.ContinueWith(_ => ReleaseOwner(), TaskScheduler.Default);
        _pendingShow = true;
        return true;
    }

    /// <summary>
    /// Drops the links to the window's owner tab and the owner window's messages.
    /// </summary>
    private void ReleaseOwner()
    {
        CircuitMessageBus.OnMessage -= OnCircuitMessage;
        BrainPageLocator.TabPageChanged -= OnTabPageChanged;
        _locationChangingRegistration?.Dispose();
        _ownerTab?.Dispose();
    }

    /// <summary>
    /// Navigations from the hosted content are prevented in this window and
    /// issued through the owner tab's context instead.
    /// </summary>
    private ValueTask OnLocationChanging(LocationChangingContext context)
    {
        if (_ownerTab is not null)
        {
            context.PreventNavigation();
            ((HeadlessInteractionContext)_ownerTab).NavigateTo(context.TargetLocation);
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Binds content that closes with its owner tab to that tab: the tab's state,
    /// its page, navigations and app actions. Content without an owner tab, or
    /// content that does not close with it, is left alone.
    /// </summary>
    private void AttachToOwnerTab()
    {
        var ownerTabId = _dialogWindow.OwnerTabId;
        if (!Spec.ClosesWithOwnerTab || ownerTabId == Guid.Empty)
        {
            return;
        }

        var tab = WindowManager.GetWindowTabManager(_dialogWindow.TabWindowId)
            ?.Tabs.FirstOrDefault(tab => tab.Id == ownerTabId);
        if (tab is not null)
        {
            TabState.SetProxyTabState(tab.TabState);
        }

        var page = BrainPageLocator.GetByTabId(ownerTabId);
        if (page is not null)
        {
            _ownerPage = page;
            _ownerTab = new VulcanShared.Pages.BrainView.OwnerBrainTabContext(page, InvokeAsync);
            _locationChangingRegistration = NavigationManager.RegisterLocationChangingHandler(OnLocationChanging);
            ForwardAppActionsTo(page);
            BrainPageLocator.TabPageChanged += OnTabPageChanged;
        }
    }

    /// <summary>
    /// Closes an owned dialog window when its owner tab has gone to another page,
    /// asking for it to be reopened later.
    /// </summary>
    private void OnTabPageChanged(Guid tabId)
    {
        var dialogWindow = _dialogWindow;
        if (dialogWindow is null || tabId != dialogWindow.OwnerTabId ||
            dialogWindow.Request.IsCompleted || dialogWindow.IsClosing ||
            BrainPageLocator.GetByTabId(tabId) == _ownerPage)
        {
            return;
        }

        logger.Info(LogMessage.Create($"Closing {dialogWindow.Request.ContentType.Name}: " +
            $"tab {tabId} has another page"));
        (DialogWindowService as ElectronDialogWindowService)?.ReopenLater(tabId,
            dialogWindow);
        EnableExceptionLogging(InvokeAsync(async () =>
        {
            try
            {
                await dialogWindow.CanCloseAsync(false);
            }
            catch (Exception ex)
            {
                logger.Warn(LogMessage.Create(
                    $"{dialogWindow.Request.ContentType.Name} failed while " +
                    $"closing with its page: {ex.Message}"));
            }
            Close();
        }));
    }

    /// <summary>
    /// Opens brains, thoughts and brain links from the content in the owner
    /// window (or the focused one) rather than in this window.
    /// </summary>
    private void OpenBrainsInOwnerWindow()
    {
        CoreAppActions.OnNavigateToBrain = args => OpenInOwnerWindowAsync(args.Route);
        CoreAppActions.OnActivateThought =
            (brainId, thoughtId) => OpenInOwnerWindowAsync(Utils.GetBrainRoute(brainId, thoughtId));
        CoreAppActions.OnOpenBrainLink = url => DeepLinkCoordinator.HandleDeepLinkAsync(url);
    }

    /// <summary>
    /// Navigates the owner window's tabs to a brain route and focuses the window.
    /// </summary>
    private async Task OpenInOwnerWindowAsync(string route)
    {
        var (windowId, tabManager) = await GetOwnerWindowAsync();
        if (tabManager == null) return;
        await tabManager.NavigateAndUpdateTabsAsync(route, false, true);
        ElectronWindowManager.FocusWindow(windowId);
    }

    /// <summary>
    /// Guided modules requested by the content start in the owner window.
    /// </summary>
    private void StartToursInOwnerWindow()
    {
        CoreAppActions.OnStartGuidedModule = StartGuidedModuleInOwnerWindowAsync;
    }

    /// <summary>
    /// Starts a guided module in the owner window's active page, focusing the
    /// window first.
    /// </summary>
    private async Task StartGuidedModuleInOwnerWindowAsync(string moduleId)
    {
        var (windowId, tabManager) = await GetOwnerWindowAsync();
        var mainLayout = tabManager != null
            ? PageContainerLocator.GetByTabId(tabManager.ActiveTabId)?.MainLayout
            : null;
        if (mainLayout == null)
        {
            logger.Warn(LogMessage.Create($"No brain window page to start {moduleId} in"));
            return;
        }
        ElectronWindowManager.FocusWindow(windowId);
        await mainLayout.StartGuidedModuleAsync(moduleId);
    }

    private async Task<(int windowId, ElectronWindowTabManager tabManager)> GetOwnerWindowAsync()
    {
        var windowId = _dialogWindow.TabWindowId;
        if (WindowManager.GetWindowTabManager(windowId) == null)
        {
            var window = await ElectronWindowManager.GetFocusedWindowAsync(true);
            windowId = window?.Id ?? -1;
        }
        return (windowId, WindowManager.GetWindowTabManager(windowId));
    }

    /// <summary>
    /// Forwards the content's app actions to the owner tab's page.
    /// </summary>
    private void ForwardAppActionsTo(VulcanShared.Pages.BrainView.BrainPage page)
    {
        // The action runs on the page's own circuit rather than this window's.
        Task OnPage(Func<Task> action) => page.InvokeOnPageAsync(() => action() ?? Task.CompletedTask);
        var pageActions = page.AppActions;
        CoreAppActions.OnNavigateToBrain = e => OnPage(() => pageActions.OnNavigateToBrain?.Invoke(e));
        CoreAppActions.OnActivateThought = (b, t) => OnPage(() => pageActions.OnActivateThought?.Invoke(b, t));
        CoreAppActions.OnOpenBrainLink = url => OnPage(() => pageActions.OnOpenBrainLink?.Invoke(url));
        CoreAppActions.OnCloseTab = tabId => OnPage(() => pageActions.OnCloseTab?.Invoke(tabId));
        CoreAppActions.OnExecuteBrainBoxCommand = () => OnPage(() => pageActions.OnExecuteBrainBoxCommand?.Invoke());
        CoreAppActions.OnExecuteQuickThoughtsCommand = () => OnPage(() => pageActions.OnExecuteQuickThoughtsCommand?.Invoke());
    }

    /// <summary>
    /// Loads a request into this spare window, returning whether the window
    /// took it.
    /// </summary>
    private async Task<bool> AssignAsync(string requestId)
    {
        var loaded = false;
        try
        {
            await InvokeAsync(async () =>
            {
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(1));
                await JSRuntime.InvokeAsync<bool>("venusProbeGetIsDark", timeout.Token);
                loaded = Load(requestId);
                if (loaded) await MatchOwnerThemeAsync();
                StateHasChanged();
            }).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create(
                $"Spare dialog window {CircuitContext.WindowId} could not take a request: {ex.Message}"));
            return false;
        }
        return loaded;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            var requestId = ElectronDialogWindowService.GetRequestIdShownIn(CircuitContext.WindowId);
            if (requestId != null && Load(requestId))
            {
                _reloaded = true;
                StateHasChanged();
            }
            else
            {
                ElectronDialogWindowService.RegisterSpare(CircuitContext.WindowId, AssignAsync);
            }
            return;
        }

        if (!_pendingShow) return;
        _pendingShow = false;

        // A reloaded window matches its owner's theme while its content is measured.
        var themeMatched = _reloaded ? MatchOwnerThemeAsync() : Task.CompletedTask;
        var measuring = MeasureHeightAsync();
        await themeMatched;
        var contentHeight = await measuring;

        var title = WindowTitle;
        if (title != null)
        {
            WindowManager.GetLightweightWindow(CircuitContext.WindowId)?.SetTitle(title);
        }

        var startHidden = _dialogWindow.IsOwnerBehind?.Invoke() == true;
        var bounds = _dialogWindow.Request.WindowBounds;
        if (_reloaded)
        {
            // A reloaded window keeps its current place.
            var rect = await ElectronWindowManager.GetWindowBoundsAsync(CircuitContext.WindowId);
            bounds = new WindowScreenBounds(rect.X, rect.Y, rect.Width, rect.Height);
        }

        await WindowManager.ShowLightweightWindowAsync(CircuitContext.WindowId,
            new LightweightWindowPlacement(Spec.WindowWidth, contentHeight > 0 ? contentHeight : FallbackHeight)
            {
                OwnerWindowId = _dialogWindow.OwnerWindowId,
                OwnerRelation = Spec.OwnerRelation,
                NeverPalette = _dialogWindow.OwnerOutlivesBrainWindows,
                WidthIsFixed = Spec.WindowWidthIsFixed,
                MinContentHeight = _minContentHeight ?? Spec.WindowMinHeight ?? 0,
                MinContentWidth = Spec.WindowMinWidth ?? 0,
                Bounds = bounds,
                Anchor = _dialogWindow.Request.WindowAnchor,
                GrowsFrom = _dialogWindow.Request.WindowGrowsFrom,
                KeepsPlace = _reloaded,
                DisplayState = _reloaded
                    ? WindowDisplayState.Normal
                    : _dialogWindow.Request.WindowDisplayState,
                TitleBarHeight = Spec.ContentDrawsTitleBar ? 40 : null,
                // Windows that hide with their owner tab take no focus when reloaded or asked not to.
                ShowInactive = Spec.HidesWithOwnerTab && (_reloaded || !_dialogWindow.Request.WindowTakesFocus),
                StartHidden = startHidden
            });
        _isMaximized = !_reloaded && _dialogWindow.Request.WindowDisplayState == WindowDisplayState.Maximized;

        lock (_dialogWindow)
        {
            _dialogWindow.IsHiddenWithOwner = startHidden;
            _dialogWindow.IsShown = true;
        }
        _isPlaced = true;
        if (_minContentHeight is { } minimum)
        {
            SetMinContentHeight(minimum);
        }
        _dialogWindow.FollowOwner?.Invoke();

        new DialogModality(VenusJS, FocusManager, _rootId, _rootId)
            .Block(["*"], "DialogWindowHost.Show",
                Spec.ClosesOnEscape ? CloseOnEscapeAsync : null,
                RequestCloseAsync);
        await PageKeyboardShortcuts.ApplyAsync(VenusJS, ClientInfo, VulcanCommandManager);
        _shortcutSubscriber = DotNetObjectReference.Create(new KeyboardSubscriber(OnShortcutAsync, OnSingleKeyAsync));
        await VenusJS.KeyboardJSInvokeVoidAsync("addSubscriber", _shortcutSubscriber);
        // Windows that hide with their owner tab leave the focus alone.
        if (!Spec.HidesWithOwnerTab)
        {
            await VenusJS.DomUtilsInvokeVoidAsync("focusFirstEditControlUnlessFocusWithin", _contentId);
        }

        await FollowContentHeightAsync();
    }

    /// <summary>
    /// Matches the window to the theme of its owner tab's page, or to the owner
    /// window's own theme when there is no such page theme.
    /// </summary>
    private async Task MatchOwnerThemeAsync()
    {
        try
        {
            var theme = BrainPageLocator.GetByTabId(_dialogWindow.OwnerTabId)?.ContentAreaTheme;
            if (theme == null)
            {
                await AdoptOwnerThemeAsync(null);
                return;
            }

            var colors = BrainThemeColors.From(theme);
            var followDark = ClientInfo.UserSettings?.DekuWindowTheme == WindowTheme.HostTheme;
            await AdoptOwnerThemeAsync(followDark ? (colors.IsDark ? "Dark" : "Light") : null);
            await colors.ApplyAsync(VenusJS, followDark);
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create(
                $"Could not match the owner window's theme: {ex.Message}"));
        }
    }

    /// <summary>
    /// Applies the owner window's theme, or the given one, to this window and
    /// records whether it is dark.
    /// </summary>
    private async Task AdoptOwnerThemeAsync(string theme)
    {
        VenusSession.IsDark = await JSRuntime.InvokeAsync<bool>("window.adoptWindowTheme", _dialogWindow.TabWindowId, theme);
    }

    /// <summary>
    /// Follows the owner window's theme messages, unless the window is
    /// independent of its owner and does not hide with its tab.
    /// </summary>
    private void FollowOwnerTheme()
    {
        if (Spec.OwnerRelation == WindowOwnerRelation.Independent && !Spec.HidesWithOwnerTab) return;
        CircuitMessageBus.OnMessage += OnCircuitMessage;
    }

    private void OnCircuitMessage(object sender, CircuitMessage message)
    {
        if (message.Source != CircuitMessageSource.Window || message.WindowId != _dialogWindow?.TabWindowId) return;

        if (message.SourceTabId is { } sourceTabId && sourceTabId != Guid.Empty &&
            _dialogWindow.OwnerTabId != Guid.Empty && sourceTabId != _dialogWindow.OwnerTabId)
        {
            return;
        }

        Func<Task> followOwnerTheme = null;
        if (message.MessageType == "update-window-theme")
        {
            followOwnerTheme = () => AdoptOwnerThemeAsync(message.Payload);
        }
        else if (message.MessageType == "apply-brain-theme" &&
                 BrainThemeColors.TryParse(message.Payload, out var colors))
        {
            followOwnerTheme = () => colors.ApplyAsync(VenusJS, true);
        }
        else if (message.MessageType == "remove-brain-theme")
        {
            followOwnerTheme = BrainThemeColors.TryParse(message.Payload, out var contentColors)
                ? () => contentColors.ApplyAsync(VenusJS, false)
                : () => VenusJS.VenusUtilsInvokeVoidAsync("removeAppCssVars");
        }

        if (followOwnerTheme != null)
        {
            EnableExceptionLogging(InvokeAsync(followOwnerTheme));
        }
    }

    /// <summary>
    /// The height the window is fitted to: the content's declared height, or
    /// its measured height plus the title bar room it does not pad for itself;
    /// 0 when it cannot be measured.
    /// </summary>
    private async Task<int> MeasureHeightAsync()
    {
        if (Spec.WindowHeight is { } declared)
        {
            return declared;
        }
        try
        {
            var height = await VenusJS.DomUtilsInvokeAsync<int>("getElementFitHeight", _contentId);
            return height > 0 ? height + (TitleBarHeight - ContentTopPadding) : 0;
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create($"Could not measure {_dialogWindow.Request.ContentType.Name}: {ex.Message}"));
            return 0;
        }
    }

    /// <summary>
    /// Re-fits the window whenever its content's height changes. Content that
    /// declares its own height keeps it; a user-resizable window keeps the height
    /// its user gave it.
    /// </summary>
    private async Task FollowContentHeightAsync()
    {
        if (Spec.WindowHeight != null || Spec.WindowResizable) return;
        _contentHeightObserver ??= DotNetObjectReference.Create(this);
        try
        {
            await VenusJS.DomUtilsInvokeVoidAsync("observeElementHeight", _contentId,
                _contentHeightObserver, nameof(OnContentHeightChangedAsync));
        }
        catch (Exception ex)
        {
            logger.Warn(LogMessage.Create(
                $"Could not follow the height of {_dialogWindow?.Request.ContentType.Name}: {ex.Message}"));
        }
    }

    [JSInvokable, System.Reflection.Obfuscation(Exclude = true)]
    public async Task OnContentHeightChangedAsync(int contentHeight)
    {
        if (_dialogWindow is not { IsClosing: false } || contentHeight <= 0) return;
        // A window without requested bounds or anchor keeps its place.
        var keepsPlace = _dialogWindow.Request.WindowBounds == null
            && _dialogWindow.Request.WindowAnchor == null;
        await WindowManager.FitLightweightContentHeightAsync(
            CircuitContext.WindowId, contentHeight + (TitleBarHeight - ContentTopPadding), keepsPlace);
    }

    /// <summary>
    /// The height of the title bar of a lightweight window.
    /// </summary>
    private static int TitleBarHeight => ElectronWindowManager.LightweightTitleBarHeight;

    /// <summary>
    /// Room reserved at the top of content that sits under the title bar.
    /// </summary>
    private int ContentTopPadding => Spec.WindowContentUnderTitleBar ? TitleBarHeight : 0;

    /// <summary>
    /// Default padding around the content, unless the content removes it, plus
    /// the content's own classes.
    /// </summary>
    private string ContentClasses =>
        $"{(Spec.DialogSettings.RemoveDefaultPadding ? "" : "p-3 sm:p-6")} {Spec.DialogSettings.ContentClasses}";

    /// <summary>
    /// The window takes its dialog settings from the request's spec, so there
    /// is nothing to do here.
    /// </summary>
    public void SetDialogSettings(Venus.Controls.Dialogs.BaseDialog.DialogSettings settings)
    {
    }

    /// <summary>
    /// Carries a value forward when the content is reopened. The value lives on
    /// the request, which is what survives.
    /// </summary>
    public void SetReopenParameter(string name, object value)
    {
        _dialogWindow?.Request.SetReopenParameter(name, value);
    }

    /// <summary>
    /// The window's current placement.
    /// </summary>
    public Task<WindowPlacementState> GetWindowPlacementAsync() =>
        ElectronWindowManager.GetLightweightPlacementAsync(CircuitContext.WindowId);

    /// <summary>
    /// Marks the window's owner window in the given colour, or clears the mark.
    /// </summary>
    public void HighlightOwnerWindow(bool on, string color)
    {
        if (_dialogWindow != null)
        {
            ElectronWindowManager.HighlightWindow(_dialogWindow.OwnerWindowId,
                CircuitContext.WindowId, on, color);
        }
    }

    /// <summary>
    /// Minimizes the window.
    /// </summary>
    private void MinimizeWindow()
    {
        WindowManager.GetLightweightWindow(CircuitContext.WindowId)?.Minimize();
    }

    private bool _isMaximized;
    private int? _minContentHeight;
    private bool _isPlaced;

    /// <summary>
    /// Maximizes the window, restoring its size when it is maximized.
    /// </summary>
    private async Task ToggleMaximizeWindowAsync()
    {
        var window = WindowManager.GetLightweightWindow(CircuitContext.WindowId);
        if (window == null) return;
        if (await window.IsMaximizedAsync())
        {
            window.Unmaximize();
            _isMaximized = false;
        }
        else
        {
            window.Maximize();
            _isMaximized = true;
        }
    }

    /// <summary>
    /// Whether the window stays on top.
    /// </summary>
    public void SetAlwaysOnTop(bool onTop)
    {
        WindowManager.SetLightweightWindowAlwaysOnTop(CircuitContext.WindowId, onTop);
    }

    /// <summary>
    /// The content's minimum height, for the minimum inner size of the window
    /// showing it. Applied at once when the window is already placed, otherwise
    /// when it is shown.
    /// </summary>
    public void SetMinContentHeight(int height)
    {
        _minContentHeight = height;
        if (_isPlaced)
        {
            EnableExceptionLogging(ElectronWindowManager.SetLightweightMinContentHeightAsync(CircuitContext.WindowId, height));
        }
    }

    /// <summary>
    /// Restores and raises the window's owner window, activating the owner tab first.
    /// </summary>
    public void ShowOwnerWindow()
    {
        if (_dialogWindow != null)
        {
            EnableExceptionLogging(ShowOwnerWindowAsync(_dialogWindow));
        }
    }

    private async Task ShowOwnerWindowAsync(ElectronDialogWindowService.DialogWindow dialogWindow)
    {
        var ownerTabManager = dialogWindow.OwnerTabId != Guid.Empty
            ? WindowManager.GetWindowTabManager(dialogWindow.TabWindowId)
            : null;
        if (ownerTabManager != null
            && ownerTabManager.ActiveTabId != dialogWindow.OwnerTabId
            && ownerTabManager.Tabs.FirstOrDefault(tab => tab.Id == dialogWindow.OwnerTabId) is { } ownerTab)
        {
            await ownerTabManager.ActivateTabAsync(ownerTab);
        }
        await ElectronWindowManager.RestoreAndFocusWindowAsync(dialogWindow.OwnerWindowId);
    }

    public void SetTitle(string title)
    {
        _ = InvokeAsync(() =>
        {
            _title = title;
            WindowManager.GetLightweightWindow(CircuitContext.WindowId)?.SetTitle(title);
            StateHasChanged();
        });
    }

    public void Close(object result = null)
    {
        if (_dialogWindow == null) return;
        _dialogWindow.IsClosing = true;
        _dialogWindow.Request.Complete(result);
        EnableExceptionLogging(CloseWindowAsync());
    }

    private async Task CloseWindowAsync()
    {
        await WindowManager.CloseLightweightWindowAsync(CircuitContext.WindowId);

        // Focus returns to the owner unless the window is independent of it.
        if (Spec.OwnerRelation != WindowOwnerRelation.Independent)
        {
            ElectronWindowManager.FocusWindow(_dialogWindow.OwnerWindowId);
        }
    }

    /// <summary>
    /// Handles a shortcut in the window: a dialog-closing key closes the top
    /// modal dialog (not on repeats), system shortcuts are left alone, the
    /// content gets the rest first, and what it leaves goes to the owner tab's
    /// page unless the content outlives brain windows.
    /// </summary>
    private async Task OnShortcutAsync(string keyCombo, bool isEditableElement, bool isRepeat)
    {
        if (await PageKeyboardShortcuts.IsDialogClosingShortcutAsync(keyCombo, ClientInfo))
        {
            if (!isRepeat)
            {
                await FocusManager.TryCloseModalDialogAsync();
            }
            return;
        }

        if (VulcanCommandManager.IsSystemShortcut(keyCombo))
        {
            return;
        }
        var handled = _contentShortcutHandler != null &&
                      await _contentShortcutHandler(keyCombo, isEditableElement, isRepeat);
        if (handled || Spec.OutlivesBrainWindows)
        {
            return;
        }

        var (_, tabManager) = await GetOwnerWindowAsync();
        var ownerTabId = _dialogWindow?.OwnerTabId;
        var pageTabId = ownerTabId is { } id && id != Guid.Empty ? ownerTabId : tabManager?.ActiveTabId;
        var mainLayout = pageTabId is { } tabId
            ? PageContainerLocator.GetByTabId(tabId)?.MainLayout
            : null;
        if (mainLayout is not null)
        {
            await mainLayout.HandleForwardedShortcutAsync(keyCombo, isEditableElement, isRepeat);
        }
    }

    private Task OnSingleKeyAsync(string key)
    {
        return Venus.KeyboardKey.IsFKey(key) ? OnShortcutAsync(key, false, false) : Task.CompletedTask;
    }

    private async Task RequestCloseAsync()
    {
        if (_dialogWindow != null && await _dialogWindow.CanUserCloseAsync())
        {
            Close();
        }
    }

    private async Task CloseOnEscapeAsync()
    {
        if (_dialogWindow != null && await _dialogWindow.CanCloseAsync(true))
        {
            Close();
        }
    }

    public void SetShortcutHandler(Func<string, bool, bool, Task<bool>> onShortcutAsync)
    {
        _contentShortcutHandler = onShortcutAsync;
    }

    public void SetClosingHandler(Func<bool, Task<bool>> onClosingAsync)
    {
        if (_dialogWindow == null) return;
        _dialogWindow.ClosingHandler = async canStayOpen =>
        {
            var close = true;
            await InvokeAsync(async () => close = await onClosingAsync(canStayOpen));
            return close;
        };
    }

    public void RequestClose() => EnableExceptionLogging(InvokeAsync(RequestCloseAsync));

    /// <summary>
    /// The window draws its own title bar; a title bar from the content is not used.
    /// </summary>
    public void SetTitleBar(RenderFragment titleBar)
    {
    }

    public void Dispose()
    {
        ReleaseOwner();
        _shortcutSubscriber?.Dispose();
        _contentHeightObserver?.Dispose();
    }
}
