#if !TARGET_MOBILE
using Norvanex.Services;
using System.Text;
using System.Text.Json;
using ElectronNET.API;
using ElectronNET.API.Entities;
#endif

using Deku.Services;
using Deku.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using TheBrain.Client;
using TheBrain.Client.ClientHub;
using TheBrain.Models;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using TheBrain.Sys.Services;
using TheBrain.Sys.Services.Archive;
using Venus;
using Venus.CommandManager;
using Venus.Controls;
using Venus.Controls.Menu;
using Venus.Services;
using Venus.ServiceUI;
using Venus.Services.JsRuntime;
using VulcanShared;
using VulcanShared.Commands;
using VulcanShared.Controls;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Pages.Settings;
using VulcanShared.Sys;
using VulcanShared.Services;
using VulcanShared.Shared.Dialogs;

namespace Norvanex.Pages;

public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, ICommandStatusComponent
{
    #region Message Bus Handler

    private void HandleMainWindowMessage(CircuitMessage message)
    {
        switch (message.MessageType)
        {
            case "toolbar-click:main-menu":
                InvokeAsync(() => ShowToolbarMenuAsync("MainToolbarMenu", message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.ShowToolbarMenu");
                break;

            case "toolbar-click:brains-list":
                InvokeAsync(() => ShowBrainsListAsync(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.ShowBrainsList");
                break;

            case "toolbar-click:login":
            case "toolbar-click:navigate":
                InvokeAsync(() => HandleNavigateAsync(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.HandleNavigate");
                break;

            case "toolbar-click:open-brains-tab":
                InvokeAsync(HandleOpenBrainsTabAsync)
                    .EnableExceptionLogging("NorvanexContainer.HandleOpenBrainsTab");
                break;

            case "toolbar-click:open-tab":
                InvokeAsync(() => HandleOpenTabAsync(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.HandleOpenTab");
                break;

            case "navigate-in-place":
                InvokeAsync(() =>
                {
                    BeginMenuTransition();
                    NavigationManager.NavigateTo(message.Payload ?? "/brains");
                }).EnableExceptionLogging("NorvanexContainer.NavigateInPlace");
                break;

            case "toolbar-click:account":
                InvokeAsync(() => ShowToolbarMenuAsync("AccountMenu", message.Payload, anchorRight: true))
                    .EnableExceptionLogging("NorvanexContainer.ShowAccountMenu");
                break;

            case "toolbar-click:settings":
                InvokeAsync(HandleSettingsClickAsync)
                    .EnableExceptionLogging("NorvanexContainer.HandleSettingsClick");
                break;

            case "toolbar-click:brainbox":
                InvokeAsync(() => CoreAppActions.ExecuteBrainBoxCommandAsync())
                    .EnableExceptionLogging("NorvanexContainer.HandleBrainBoxClick");
                break;

            case "toolbar-click:quickthoughts":
                InvokeAsync(() => CoreAppActions.ExecuteQuickThoughtsCommandAsync())
                    .EnableExceptionLogging("NorvanexContainer.HandleQuickThoughtsClick");
                break;

            case "toolbar-click:back":
                InvokeAsync(HandleBackClickAsync)
                    .EnableExceptionLogging("NorvanexContainer.HandleBackClick");
                break;

            case "toolbar-click:forward":
                InvokeAsync(HandleForwardClickAsync)
                    .EnableExceptionLogging("NorvanexContainer.HandleForwardClick");
                break;

            case "toolbar-click:tab-context-menu":
                InvokeAsync(() => ShowTabContextMenuAsync(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.ShowTabContextMenu");
                break;

            case "toolbar-click:close-tab":
                InvokeAsync(() => CoreAppActions.CloseTabAsync(Guid.Parse(message.Payload!)))
                    .EnableExceptionLogging("NorvanexContainer.HandleCloseTab");
                break;

            case "toolbar-click:tab-overflow":
                InvokeAsync(() => ShowTabOverflowMenuAsync(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.ShowTabOverflowMenu");
                break;

            case "deep-link":
                InvokeAsync(() => HandleDeepLinkViaMessageBus(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.HandleDeepLink");
                break;

            case "open-brz-files":
                OpenBrzFiles(BrzFileOpenQueue.TakeAll(_windowId));
                break;

            case "native-menu-command":
                if (!string.IsNullOrEmpty(message.Payload) && IsFocusedWindowActiveTab())
                {
                    var menuCommandId = message.Payload;
                    InvokeAsync(async () =>
                    {
                        await ExecuteNativeMenuCommand(menuCommandId);
                        await SendUndoRedoStackLabelsAsync();
                        await SendMenuStateSnapshotAsync();
                    }).EnableExceptionLogging("NorvanexContainer.ExecuteNativeMenuCommand");
                }
                break;

            case "request-undo-redo-labels":
                InvokeAsync(SendUndoRedoStackLabelsAsync)
                    .EnableExceptionLogging("NorvanexContainer.SendUndoRedoStackLabels");
                break;

            case "menu-command-ids":
                HandleMenuCommandIds(message.Payload);
                break;

            case "native-menu-dynamic":
                if (IsFocusedWindowActiveTab())
                    HandleDynamicMenuCommand(message.Payload);
                break;

            case "show-hint":
                InvokeAsync(() => ShowRedirectedHintAsync(message.Payload))
                    .EnableExceptionLogging("NorvanexContainer.ShowRedirectedHint");
                break;

            case "hide-hint":
                InvokeAsync(HideRedirectedHintAsync)
                    .EnableExceptionLogging("NorvanexContainer.HideRedirectedHint");
                break;

            case "window-focused":
            case "tab-activated":
                ContainerFocusedHandler(this, EventArgs.Empty);
                break;

            case "menu-tab-focused":
                ClaimNativeMenu();
                break;

            case "window-blurred":
                ContainerBlurredHandler(this, EventArgs.Empty);
                break;

            case "request-navigation-state":
                PublishNavigationState();
                break;
        }
    }

    private void HandleE2EMessage(CircuitMessage message)
    {
        string? correlationId = null;
        try
        {
            if (!string.IsNullOrEmpty(message.Payload))
            {
                var doc = JsonDocument.Parse(message.Payload);
                if (doc.RootElement.TryGetProperty("correlationId", out var cidProp))
                    correlationId = cidProp.GetString();
            }
        }
        catch { /* correlationId is optional */ }

        InvokeAsync(async () =>
        {
            try
            {
                switch (message.MessageType)
                {
                    case "e2e:open-brain":
                    {
                        var doc = JsonDocument.Parse(message.Payload!);
                        var brainId = doc.RootElement.GetProperty("brainId").GetGuid();
                        await CoreAppActions.OpenBrainAsync(brainId);
                    }
                        break;

                    case "e2e:close-tab":
                    {
                        var doc = JsonDocument.Parse(message.Payload!);
                        var tabId = doc.RootElement.GetProperty("tabId").GetGuid();
                        await CoreAppActions.CloseTabAsync(tabId);
                    }
                        break;

                    case "e2e:activate-thought":
                    {
                        var doc = JsonDocument.Parse(message.Payload!);
                        var brainId = doc.RootElement.GetProperty("brainId").GetGuid();
                        var thoughtId = doc.RootElement.GetProperty("thoughtId").GetGuid();
                        await CoreAppActions.ActivateThoughtAsync(brainId, thoughtId);
                    }
                        break;

                    case "e2e:execute-brainbox":
                        await CoreAppActions.ExecuteBrainBoxCommandAsync();
                        break;

                    default:
                        logger.Warn(LogMessage.Create($"Unknown E2E message type: {message.MessageType}"));
                        return;
                }

                if (correlationId != null)
                    E2ETestService.SignalCompleted(CircuitMessageBus, correlationId);
            }
            catch (Exception ex)
            {
                logger.Error(LogMessage.Create($"Error handling E2E message '{message.MessageType}': {ex.Message}"));
                if (correlationId != null)
                    E2ETestService.SignalError(CircuitMessageBus, correlationId, ex.Message);
            }
        }).EnableExceptionLogging("NorvanexContainer.HandleE2EMessage");
    }

    /// <summary>
    /// Binds this container (for whichever tab is currently active) to its tab id
    /// in the coordinator.
    /// </summary>
    private void RegisterForTabDeepLinks()
    {
        var tabId = TabState.TabId;
        if (tabId == _deepLinkTabId) return;

        DeepLinkCoordinator.UnregisterTabContainer(_deepLinkTabId);
        _deepLinkTabId = tabId;
        var pendingRoute = DeepLinkCoordinator.RegisterTabContainerAndGetPendingRoute(tabId);

        // Deliver any deep-link route parked while no browser target existed.
        if (!string.IsNullOrEmpty(pendingRoute))
        {
            var currentPath = new Uri(NavigationManager.Uri).AbsolutePath;
            if (pendingRoute != currentPath)
                InvokeAsync(() => OnDeepLinkReceived(pendingRoute))
                    .EnableExceptionLogging("NorvanexContainer.PendingTabDeepLink");
        }
    }

    /// <summary>
    /// Handles a deep link routed in by the coordinator via the message bus.
    /// </summary>
    private async Task HandleDeepLinkViaMessageBus(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        
        logger.Info(LogMessage.Create($"NorvanexContainer handling deep link via message bus: {url}"));
        
        try
        {
            // Parse the URL for deep links
            var parsedRoute = await DeepLinkService.ParseDeepLinkUriAsync(new Uri(url));
            if (!string.IsNullOrEmpty(parsedRoute))
            {
                await OnDeepLinkReceived(parsedRoute);
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error processing deep link: {ex.Message}"));
        }
    }
    
    /// <summary>
    /// Shows the RedirectedHint tip anchored above the position given in the payload.
    /// </summary>
    private async Task ShowRedirectedHintAsync(string? payload)
    {
        if (string.IsNullOrEmpty(payload))
            return;

        try
        {
            var hint = System.Text.Json.JsonSerializer.Deserialize<HintPayload>(
                payload, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (hint is null)
                return;

            await VenusJS.VenusUtilsInvokeVoidAsync("showHintAt", hint.X, hint.Y, hint.Text, Venus.Controls.PopupWindow.Position.Up);
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error showing redirected hint: {ex.Message}"));
        }
    }

    /// <summary>
    /// Hides a previously shown tip.
    /// </summary>
    private async Task HideRedirectedHintAsync()
    {
        try
        {
            await VenusJS.VenusUtilsInvokeVoidAsync("hideHint");
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error hiding redirected hint: {ex.Message}"));
        }
    }

    #endregion

    #region Toolbar Menu

    private async Task ShowToolbarMenuAsync(string menuId, string? payload, bool anchorRight = false)
    {
        if (!_isReady)
            await WaitForReadyAsync();

        if (_toolbarMenuPopover == null) return;

        double x = 8, y = 0;
        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xProp)) x = xProp.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yProp)) y = yProp.GetDouble();
            }
            catch { /* ignore parse errors */ }
        }

        _toolbarMenuData?.Dispose();
        _toolbarMenuData = VulcanCommandManager.GetMenuData(menuId, InteractionManager);
        _toolbarMenuAnchorRight = anchorRight;
        _toolbarMenuRightEdge = x;

        if (menuId == "MainToolbarMenu")
        {
            var brainContext = InteractionManager?.BrainContext;
            _undoMenuItems = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(brainContext, Localizer, true, _ =>
            {
                _toolbarMenuPopover?.Hide();
                StateHasChanged();
            }, ClientInfo);
            _redoMenuItems = await VulcanCommandManager.GetUndoRedoMenuItemsAsync(brainContext, Localizer, false, _ =>
            {
                _toolbarMenuPopover?.Hide();
                StateHasChanged();
            }, ClientInfo);
        }

        await InvokeAsync(() =>
        {
            StateHasChanged();
            _toolbarMenuPopover.Show(anchorRight ? -9999 : x, y, anchorRight);
        });

        if (anchorRight)
        {
            // Let the popup render so we can measure its width, then reposition.
            await Task.Delay(1);
            await InvokeAsync(async () =>
            {
                var popupWidth = await JSRuntime.InvokeAsync<double>("eval",
                    "document.querySelector('.popup-window')?.offsetWidth ?? 220");
                _toolbarMenuPopover.Show(_toolbarMenuRightEdge - popupWidth, y, false);
            });
        }
    }

    private async Task ShowTabContextMenuAsync(string payload)
    {
        if (!_isReady)
            await WaitForReadyAsync();

        if (_toolbarMenuPopover == null || _windowTabManager == null) return;

        double x = 8, y = 0;
        var tabIdStr = "";

        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xProp)) x = xProp.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yProp)) y = yProp.GetDouble();
                if (doc.RootElement.TryGetProperty("tabId", out var tabIdProp))
                    tabIdStr = tabIdProp.GetString() ?? "";
            }
            catch { /* ignore */ }
        }

        IBrainTab? resolvedTab = null;
        if (!string.IsNullOrEmpty(tabIdStr) && Guid.TryParse(tabIdStr, out var tabGuid))
            resolvedTab = _windowTabManager.Tabs.FirstOrDefault(t => t.Id == tabGuid);

        if (InteractionManager is DekuInteractionManager dekuIM)
            dekuIM.TargetTab = resolvedTab;

        _toolbarMenuData?.Dispose();
        _toolbarMenuData = VulcanCommandManager.GetMenuData("TabContextMenu", InteractionManager);
        _toolbarMenuAnchorRight = false;

        await InvokeAsync(() =>
        {
            StateHasChanged();
            _toolbarMenuPopover.Show(x, y);
        });
    }

    private Task HandleToolbarMenuItemClicked(string itemId)
    {
        // Hide the popover after a menu item is clicked
        _toolbarMenuPopover?.Hide();
        return Task.CompletedTask;
    }

    private void OnToolbarMenuVisibilityChanged(bool isVisible)
    {
        if (!isVisible)
        {
            _toolbarMenuData?.Dispose();
            _toolbarMenuData = null;
        }
    }

    private RenderFragment? GetCustomRenderFragment(string id)
    {
        switch (id)
        {
            case "UndoCustomRenderFragment":
                return UndoCustomRenderFragment;
            case "RedoCustomRenderFragment":
                return RedoCustomRenderFragment;
            case "AccountInfoCustomRenderFragment":
                return AccountInfoCustomRenderFragment;
            case "SwitchUsersCustomRenderFragment":
                return SwitchUsersMenuRows.MenuFragment(InteractionManager, () => _toolbarMenuPopover?.Hide());
            case "RecentLocalFilesCustomRenderFragment":
                if (InteractionManager?.ServiceProvider is { } recentFilesServiceProvider)
                {
                    return RecentLocalFiles.MenuFragment(recentFilesServiceProvider, () => _toolbarMenuPopover?.Hide());
                }
                return null;
            case "SetBrainColorCustomRenderFragment":
                var brainColorTab = (InteractionManager as DekuInteractionManager)?.TargetTab;
                if (brainColorTab == null || brainColorTab.IsBrainBox || brainColorTab.IsBrainsListPageTab)
                    return null;
                return BuildBrainColorPickerFragment(brainColorTab);
            default:
                return null;
        }
    }

    private RenderFragment BuildBrainColorPickerFragment(IBrainTab tab) => __builder =>
    {
        __builder.OpenComponent<BrainColorPickerControl>(0);
        __builder.AddAttribute(1, "BrainId", tab.BrainId);
        __builder.AddAttribute(2, "UserId", tab.UserId);
        __builder.AddAttribute(3, "OnColorChanged", EventCallback.Factory.Create(this, () =>
        {
            _toolbarMenuPopover?.Hide();
            return Task.CompletedTask;
        }));
        __builder.CloseComponent();
    };

    private RenderFragment? AccountInfoCustomRenderFragment => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ml-2");
        __builder.OpenComponent<AccountInfoWidget>(2);
        __builder.AddAttribute(3, "Account", ClientInfo.Account);
        __builder.AddAttribute(4, "OnClick", new Action(() => _toolbarMenuPopover?.Hide()));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    private RenderFragment? UndoCustomRenderFragment => builder =>
    {
        if (_undoMenuItems?.Count > 0)
        {
            builder.OpenComponent<MenuListControl>(0);
            builder.AddAttribute(1, nameof(MenuListControl.MenuItems), _undoMenuItems);
            builder.CloseComponent();
        }
    };

    private RenderFragment? RedoCustomRenderFragment => builder =>
    {
        if (_redoMenuItems?.Count > 0)
        {
            builder.OpenComponent<MenuListControl>(0);
            builder.AddAttribute(1, nameof(MenuListControl.MenuItems), _redoMenuItems);
            builder.CloseComponent();
        }
    };

    #endregion

    #region Brains List Menu

    private async Task ShowBrainsListAsync(string? payload)
    {
        if (!_isReady) await WaitForReadyAsync();
        if (_brainsListPopover == null) return;

        double x = 8, y = 0;
        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xProp)) x = xProp.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yProp)) y = yProp.GetDouble();
            }
            catch { /* ignore */ }
        }

        await InvokeAsync(() => _brainsListPopover.Show(x, y));
    }

    private async Task HandleBrainsListNavigateAsync(NavigateToBrainEventArgs args)
    {
        _brainsListPopover?.Hide();

        if (_windowTabManager != null)
        {
            BeginMenuTransition();

            var handled = await TryOpenBrainInPlaceAsync(args);
            if (handled)
                return;

            await _windowTabManager.NavigateAndUpdateTabsAsync(args.Route, args.ForceUseCurrentTab, true, args.SkipAutoIndexOnLoad);
        }
    }

    #endregion

    #region Tab Overflow Menu

    private async Task ShowTabOverflowMenuAsync(string? payload)
    {
        if (!_isReady) await WaitForReadyAsync();
        if (_tabOverflowPopover == null) return;

        double x = 8, y = 0;
        if (!string.IsNullOrEmpty(payload))
        {
            try
            {
                var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.TryGetProperty("x", out var xProp)) x = xProp.GetDouble();
                if (doc.RootElement.TryGetProperty("y", out var yProp)) y = yProp.GetDouble();
            }
            catch { /* ignore */ }
        }

        await InvokeAsync(() =>
        {
            StateHasChanged();
            _tabOverflowPopover.Show(x, y);
        });
    }

    private async Task HandleOverflowTabClickedAsync(IBrainTab tab)
    {
        _tabOverflowPopover?.Hide();

        if (_windowTabManager != null)
        {
            // User is explicitly switching a tab - always navigate
            await _windowTabManager.ActivateTabAsync(tab);
        }
    }

    #endregion

    #region Toolbar Action Handlers

    private Task HandleSettingsClickAsync()
    {
        var menuData = VulcanCommandManager.GetCommandById(InteractionManager, "MainMenu.Settings");
        menuData?.VerifyAndExecute();
        return Task.CompletedTask;
    }

    private async Task HandleBrainBoxClickAsync()
    {
        var cmd = new BrainBoxCommand(InteractionManager);
        await cmd.VerifyAndExecuteAsync();
    }

    private Task HandleQuickThoughtsClickAsync()
    {
        var cmd = new QuickThoughtsCommand(InteractionManager);
        cmd.VerifyAndExecute();
        return Task.CompletedTask;
    }

    private async Task HandleNavigateAsync(string? targetRoute)
    {
        var route = string.IsNullOrEmpty(targetRoute) ? "/" : targetRoute;

        if (_windowTabManager != null)
        {
            // Replace content in place; NavigateAndUpdateTabsAsync maps the route
            // and syncs the tab bar.
            BeginMenuTransition();
            await _windowTabManager.NavigateAndUpdateTabsAsync(route, true);
        }
        else
        {
            NavigationManager.NavigateTo(route);
        }
    }

    private async Task HandleOpenBrainsTabAsync()
    {
        if (_windowTabManager != null)
        {
            BeginMenuTransition();
            await _windowTabManager.CreateBrainsTabAsync(true);
        }
    }

    private async Task HandleOpenTabAsync(string? route)
    {
        if (_windowTabManager == null || string.IsNullOrEmpty(route))
            return;

        BeginMenuTransition();
        await _windowTabManager.NavigateAndUpdateTabsAsync(route, false);
    }

    #endregion
}
