/*
 * Turns thoughts and link types into native menu items and carries out what a click on those items
 * asks for. Each item's label is drawn to a PNG file in the given icon directory, and file names
 * carry a hash of the drawing inputs. A memo keyed by those input strings lets repeat menus reuse
 * earlier files, and a second cache keeps icon bytes per attachment until its modification time
 * changes. Clicks arrive as JSON naming a list and an item and are routed to window focus, account
 * switching, file opening, navigation or type, tag and link-type commands. The rest answers
 * command-state queries, unhooks every subscription on disposal and declares the injected
 * services.
 */
using Deku.Services;
using Deku.Services.Platform;
using Norvanex.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using TheBrain.Cloud.Core;
using TheBrain.Core;
using TheBrain.Core.Backup;
using TheBrain.Core.Model;
using TheBrain.Core.Extensions;
using TheBrain.Client;
using TheBrain.Core.Request;
using TheBrain.Core.Response;
using TheBrain.Sys;
using TheBrain.Sys.AzureStorage;
using TheBrain.Sys.FileOperations;
using TheBrain.Sys.JsInterop;
using TheBrain.Sys.Logging;
using VulcanShared;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.Pages.ContentWindow;
using VulcanShared.Services;
using Venus.Controls.Dialogs;
using Venus.Services;
using Venus.CommandManager;
using Venus;
using ElectronNET.API;
using ElectronNET.API.Entities;
using System.Security.Cryptography;
using VulcanShared.Model;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Commands;
using Deku.Services.Models;
using TheBrain.Core.Enums;
using TheBrain.Core.Services;

namespace Norvanex.Pages;

public partial class NorvanexContainer : Venus.VenusComponentBase, Deku.Services.IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
    /// <summary>
    /// Gives the thought the menu acts on. A stored menu-active id wins over the interaction
    /// context's action thought. If reading the context throws, the result is null, so callers
    /// never see an exception from here.
    /// </summary>
    private Guid? GetMenuFocusedThoughtId()
    {
        if (_menuActiveThoughtId.HasValue)
            return _menuActiveThoughtId;
        try
        {
            return InteractionManager?.InteractionContext?.ActionThought?.Id;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns "Link" when the first selected link is not null and "Thought" otherwise. The
    /// fallback also covers a null context and any exception.
    /// </summary>
    private string GetMenuFocusKind()
    {
        try
        {
            var selectedLinks = InteractionManager?.InteractionContext?.GetSelectedLinks();
            if (selectedLinks?.FirstOrDefault() != null)
                return "Link";
        }
        catch { }
        return "Thought";
    }

    /// <summary>
    /// Builds one thought row from two independent steps, the icon and the rendered label. Each
    /// step has its own try block, so a failure in one leaves only its two fields null and the item
    /// is still returned.
    /// </summary>
    private async Task<Norvanex.Services.DynamicMenuItem> RenderThoughtMenuItemAsync(
        BrainContext? brainContext, Thought thought, bool active,
        string iconDir, BrainSettings? brainSettings, int indentLevel = 0)
    {
        // Without brain settings both colors fall back to the color type's default value.
        var bgColor = brainSettings?.Colors.ThoughtBackground ?? default;
        var fgColor = brainSettings?.Colors.ThoughtText ?? default;

        // Thought icon
        string? iconImagePath = null;
        string? iconSignature = null;
        try
        {
            var imageRequest = thought.GetIconRequest(brainSettings);
            var iconBytes = await GetThoughtIconBytesAsync(brainContext!, imageRequest);
            if (iconBytes != null && iconBytes.Length > 0)
            {
                // The icon bytes are hashed to 16 hex digits and put in the file name next to the
                // thought id. New icon bytes therefore give a new file path instead of reusing an
                // old file.
                var iconHash = $"{MenuRenderInputHash(iconBytes):x16}";
                var iconFilePath = Path.Combine(iconDir, $"icon-{thought.Id}-{iconHash}.png");
                var transparency = brainSettings?.ShowLinkTransparency ?? false;
                var scaled = Norvanex.Services.MenuThoughtImageRenderer.ScaleThoughtIcon(
                    iconFilePath, iconBytes, (bgColor.R, bgColor.G, bgColor.B, bgColor.A),
                    transparency, rectangular: false, thumbnail: true);
                // If scaling gives no value, the item has no icon and no icon signature.
                if (scaled.HasValue)
                {
                    iconImagePath = scaled.Value.ImagePath;
                    // The host icon can be SVG — mix an SVG hash with the pixel hash so a
                    // byte change busts the icon cache.
                    Norvanex.Services.MenuThoughtImageRenderer.IsSvg(iconBytes, out var iconSvgHash);
                    // The signature is built as "<pixel signature>|<svg hash>", and the result of
                    // IsSvg itself is not used.
                    iconSignature = scaled.Value.Signature + "|" + iconSvgHash;
                }
            }
        }
        catch (Exception iconEx)
        {
            logger.Error(LogMessage.Create($"Error resolving icon for thought '{thought.CleanedUpName}': {iconEx.Message}"));
        }

        // Render thought text to PNG. Cache the resulting (filePath, signature) pair so repeat
        // menus for the same input skip re-rendering.
        string? renderedImagePath = null;
        string? renderedSignature = null;
        try
        {
            // The key holds every input that changes the picture: id, indent, effective text and
            // background colors as eight hex digits, active flag and name. For example, an active
            // thought at indent 1 gives "t|<id>|1|<text>|<background>|True|<name>", and renaming
            // it gives a new key and so a fresh render.
            var inputKey =
                $"t|{thought.Id}|{indentLevel}" +
                $"|{thought.GetEffectiveTextColor(brainSettings):x8}" +
                $"|{thought.GetEffectiveBackgroundColor(brainSettings):x8}" +
                $"|{active}|{thought.CleanedUpName}";
            // A memo hit skips both the rendering and the file write and reuses the earlier path
            // and signature.
            if (_menuRenderMemo.TryGetValue(inputKey, out var cached))
            {
                renderedImagePath = cached.ImagePath;
                renderedSignature = cached.Signature;
            }
            else
            {
                // The file name joins the thought id, the indent and a hash of the UTF-8 key, so
                // every distinct key has its own file.
                var filePath = Path.Combine(iconDir, $"thought-{thought.Id}-d{indentLevel}-{MenuRenderInputHash(System.Text.Encoding.UTF8.GetBytes(inputKey)):x16}.png");
                var rendered = Norvanex.Services.MenuThoughtImageRenderer.RenderThought(
                    filePath,
                    thought.CleanedUpName,
                    (bgColor.R, bgColor.G, bgColor.B, bgColor.A),
                    (fgColor.R, fgColor.G, fgColor.B, fgColor.A),
                    active,
                    indentLevel,
                    22);
                if (rendered.HasValue)
                {
                    renderedImagePath = rendered.Value.ImagePath;
                    // The suffix is added before the value is stored, so memo hits and fresh
                    // renders return the same signature string.
                    renderedSignature = rendered.Value.Signature + "|10";
                    // Only successful renders are stored, so a failed render is tried again the
                    // next time the menu is built.
                    _menuRenderMemo[inputKey] = (rendered.Value.ImagePath, renderedSignature);
                }
            }
        }
        catch (Exception renderEx)
        {
            logger.Error(LogMessage.Create($"Error rendering thought image for '{thought.CleanedUpName}': {renderEx.Message}"));
        }

        // The Id is the thought's Guid as a string, which HandleDynamicMenuCommand reads back with
        // Guid.TryParse when the item is clicked.
        return new Norvanex.Services.DynamicMenuItem
        {
            Id = thought.Id.ToString(),
            Label = thought.CleanedUpName,
            Checked = active,
            IconPath = iconImagePath,
            Signature = iconSignature,
            RenderedImagePath = renderedImagePath,
            RenderedSignature = renderedSignature,
        };
    }

    /// <summary>
    /// Unlike thought rows, this is synchronous and looks up no icon. The rendered swatch goes into
    /// IconPath and Signature rather than the rendered-image fields.
    /// </summary>
    private Norvanex.Services.DynamicMenuItem RenderLinkTypeMenuItem(Link linkType, bool active, string iconDir, BrainSettings? brainSettings, int indentLevel)
    {
        // Link type swatch — render the link type's cleaned-up name as a small label/row,
        // tinted with the link type's color.
        string? imagePath = null;
        string? signature = null;
        try
        {
            // The swatch color comes from the link type's own color, then its cached color, then
            // the brain's normal link color, and last the default value.
            var linkColor = linkType.Color ?? linkType.CachedColor ?? brainSettings?.Colors.LinkNormal ?? default;
            var bgColor = brainSettings?.Colors.ThoughtBackground ?? default;
            var fgColor = brainSettings?.Colors.ThoughtText ?? default;

            // The "l" prefix keeps link-type keys apart from the "t" thought keys that share the
            // same memo. Colors are written as comma-separated decimal components.
            var inputKey =
                $"l|{linkType.Id}|{indentLevel}" +
                $"|{linkColor.R},{linkColor.G},{linkColor.B},{linkColor.A}" +
                $"|{bgColor.R},{bgColor.G},{bgColor.B},{bgColor.A}" +
                $"|{fgColor.R},{fgColor.G},{fgColor.B},{fgColor.A}" +
                $"|{active}|{linkType.CleanedUpName}";
            if (_menuRenderMemo.TryGetValue(inputKey, out var cached))
            {
                imagePath = cached.ImagePath;
                signature = cached.Signature;
            }
            else
            {
                var filePath = Path.Combine(iconDir, $"linktype-{linkType.Id}-d{indentLevel}-{MenuRenderInputHash(System.Text.Encoding.UTF8.GetBytes(inputKey)):x16}.png");
                var rendered = Norvanex.Services.MenuThoughtImageRenderer.RenderLinkType(
                    filePath,
                    linkType.CleanedUpName,
                    (linkColor.R, linkColor.G, linkColor.B, linkColor.A),
                    (bgColor.R, bgColor.G, bgColor.B, bgColor.A),
                    (fgColor.R, fgColor.G, fgColor.B, fgColor.A),
                    active,
                    indentLevel,
                    22);
                if (rendered.HasValue)
                {
                    imagePath = rendered.Value.ImagePath;
                    signature = rendered.Value.Signature;
                    // The memo stores the signature unchanged, matching what a fresh render
                    // returns.
                    _menuRenderMemo[inputKey] = (rendered.Value.ImagePath, rendered.Value.Signature);
                }
            }
        }
        catch (Exception linkImgEx)
        {
            logger.Error(LogMessage.Create($"Error rendering link-type image '{linkType.CleanedUpName}': {linkImgEx.Message}"));
        }

        return new Norvanex.Services.DynamicMenuItem
        {
            Id = linkType.Id.ToString(),
            Label = linkType.CleanedUpName,
            Checked = active,
            IconPath = imagePath,
            Signature = signature
        };
    }

    /// <summary>
    /// Starts from a fixed seed and, for each byte, XORs it in and then multiplies by a fixed
    /// constant in 64-bit unsigned arithmetic. The same bytes give the same value in every run, so
    /// the file names built from it stay the same from one run to the next. Null or empty input
    /// returns the seed unchanged.
    /// </summary>
    private static ulong MenuRenderInputHash(byte[] data)
    {
        ulong hash = 0xcbf29ce484222325UL;
        if (data != null)
        {
            foreach (var b in data)
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
        }
        return hash;
    }

    /// <summary>
    /// Picks the byte source by request type. Any exception is logged and turned into null, so
    /// callers only ever get bytes or null.
    /// </summary>
    private async Task<byte[]?> GetThoughtIconBytesAsync(BrainContext brainContext, ImageRequest request)
    {
        try
        {
            // An empty request stops here before the request type is looked at.
            if (request.IsEmpty) return null;

            switch (request.RequestType)
            {
                case ImageRequestType.EmbeddedResource:
                    // Direct read from the resource assembly.
                    return GetEmbeddedIconBytes(request.Path!);

                // Known, Attachment and AttachmentIcon requests all read from the thought's
                // attachments.
                case ImageRequestType.Known:
                case ImageRequestType.Attachment:
                case ImageRequestType.AttachmentIcon:
                    return await GetAttachmentIconBytesAsync(brainContext, request);

                default:
                    // Other request types are not supported for menu icons.
                    return null;
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error resolving icon bytes ({request.RequestType}): {ex.Message}"));
            return null;
        }
    }

    // Reads attachment bytes from the brain DB. For AttachmentIcon, prefers an
    // Icon-typed attachment; otherwise matches by Location.
    // Bytes are cached by attachment Id and invalidated when the attachment's
    // file modification time changes.
    private async Task<byte[]?> GetAttachmentIconBytesAsync(BrainContext brainContext, ImageRequest request)
    {
        // A request with no source id has no thought to look up, so there is nothing to read.
        if (!request.SourceId.HasValue) return null;

        var topLevelResp = await brainContext.GetTopLevelAttachmentsAsync(request.SourceId.Value, Attachment.EntityType.Thought, true);
        if (!topLevelResp.IsSuccess() || topLevelResp.Item == null) return null;

        // For AttachmentIcon the first Icon-typed attachment wins. Other types take the first
        // attachment whose Location equals the request path, and duplicates after it are ignored.
        var icon = request.RequestType == ImageRequestType.AttachmentIcon
            ? topLevelResp.Item.FirstOrDefault(a => a.Type == AttachmentType.Icon)
            : topLevelResp.Item.FirstOrDefault(a => a.Location == request.Path);

        if (icon == null) return null;

        // A cached entry is used only while its stored modification time still equals the
        // attachment's current one. Any difference causes a fresh read that overwrites the entry.
        if (_menuIconBytesCache.TryGetValue(icon.Id, out var cached)
            && cached.ModifiedAt == icon.FileModificationDateTime)
        {
            return cached.Bytes;
        }

        var blobResp = await brainContext.ReadAttachmentFileAsync(icon.Id);
        // The response is disposed when this block ends, after its stream has been fully copied
        // into memory.
        await using (blobResp)
        {
            if (blobResp == null || !blobResp.BlobExists || blobResp.Stream == null)
                return null;

            using var ms = new MemoryStream();
            await blobResp.Stream.CopyToAsync(ms);
            var bytes = ms.ToArray();
            // The modification time is stored with the bytes so the check above can later tell
            // whether the file has changed.
            _menuIconBytesCache[icon.Id] = (icon.FileModificationDateTime, bytes);
            return bytes;
        }
    }

    // Embedded resources live in the assembly that defines Thought. Caches the
    // resolved bytes by resource path so repeat lookups are O(1).
    private static byte[]? GetEmbeddedIconBytes(string resourcePath)
    {
        // A null or empty path returns null and is never used as a cache key.
        if (string.IsNullOrEmpty(resourcePath)) return null;

        // The factory reads the named manifest resource from the assembly that defines Thought. A
        // missing resource stream or any exception makes it return null.
        return _embeddedIconBytesCache.GetOrAdd(resourcePath, path =>
        {
            try
            {
                // EmbeddedResource icons live in TheBrain.Core; read them
                // directly from the assembly.
                var thoughtAssembly = typeof(Thought).Assembly;
                using var stream = thoughtAssembly.GetManifestResourceStream(path);
                if (stream == null) return null;
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
            catch
            {
                return null;
            }
        });
    }

    // Handles a click on an item of a dynamic native menu list.
    private void HandleDynamicMenuCommand(string payload)
    {
        // An empty payload is ignored.
        if (string.IsNullOrEmpty(payload)) return;
        try
        {
            // The payload must be a JSON object with string ListId and ItemId properties. If a
            // property is missing, GetProperty throws, and the catch at the end logs the error.
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            var listId = doc.RootElement.GetProperty("ListId").GetString();
            var itemId = doc.RootElement.GetProperty("ItemId").GetString();

            // "create-new" is checked before the list switch for every list.
            // ShowCreateTypeTagDialog then ignores lists that are not type or tag lists.
            if (itemId == "create-new")
            {
                ShowCreateTypeTagDialog(listId!);
                return;
            }

            // Each case starts its work without awaiting it, so errors inside those tasks go to
            // their EnableExceptionLogging label and not to this method's catch. Unknown list ids
            // do nothing.
            switch (listId)
            {
                case "WindowList":
                    // Window items carry integer ids. An id that does not parse is ignored.
                    if (int.TryParse(itemId, out var focusWindowId))
                        _ = InvokeAsync(async () => await WindowTabsWindow.FocusWindowAsync(focusWindowId))
                            .EnableExceptionLogging("NorvanexContainer.FocusWindowFromMenu");
                    break;

                case "SwitchUsers":
                    if (Guid.TryParse(itemId, out var switchToUserId))
                    {
                        var switchInteractionManager = InteractionManager;
                        if (switchInteractionManager != null)
                        {
                            // GetRequiredService throws if the service is not registered, and the
                            // outer catch logs that.
                            var accountSwitchService = switchInteractionManager.ServiceProvider.GetRequiredService<VulcanShared.Services.AccountSwitchService>();

                            // Run on a pooled thread so we don't block the circuit thread.
                            _ = Task.Run(async () =>
                            {
                                await accountSwitchService.SwitchFromUISelectionAsync(
                                    (Deku.Services.IWindowTabManager)switchInteractionManager.WindowTabManager,
                                    new Deku.Services.SwitchTarget(switchToUserId));
                            }).EnableExceptionLogging("NorvanexContainer.SwitchUsersFromMenu");
                        }
                    }
                    break;

                case "RecentLocalFiles":
                    if (!string.IsNullOrEmpty(itemId))
                    {
                        var recentFileServices = InteractionManager?.ServiceProvider;
                        if (recentFileServices != null)
                        {
                            _ = InvokeAsync(async () =>
                            {
                                // Here the item id is passed unchanged to the document switch
                                // instead of being parsed.
                                await LocalFileOpenHelpers.SwitchDocumentsAsync(recentFileServices, itemId);
                            }).EnableExceptionLogging("NorvanexContainer.OpenRecentFileFromMenu");
                        }
                    }
                    break;

                case "PinnedThoughts":
                    if (Guid.TryParse(itemId, out var thoughtId))
                    {
                        // Opens the clicked pinned thought as a user action.
                        _ = InvokeAsync(() => InteractionManager?.DisplayThoughtInteractivelyAsync(thoughtId, userInitiated: true))
                            .EnableExceptionLogging("NorvanexContainer.ActivateThoughtFromMenu");
                    }
                    break;

                case "ThoughtTypes":
                    if (Guid.TryParse(itemId, out var typeId))
                    {
                        // The parsed Guid is the command parameter, so the clicked type becomes
                        // the argument of SetType.
                        _ = InvokeAsync(() => VulcanCommandManager.ExecuteAsync(InteractionManager, VulcanCommandIds.Thoughts.SetType, typeId))
                            .EnableExceptionLogging("NorvanexContainer.SetTypeFromMenu");
                    }
                    break;

                case "Tags":
                    if (Guid.TryParse(itemId, out var tagId))
                    {
                        _ = InvokeAsync(() => VulcanCommandManager.ExecuteAsync(InteractionManager, VulcanCommandIds.Thoughts.ToggleTag, tagId))
                            .EnableExceptionLogging("NorvanexContainer.ToggleTagFromMenu");
                    }
                    break;

                case "SelectionTypes":
                    if (Guid.TryParse(itemId, out var selectionTypeId))
                    {
                        _ = InvokeAsync(() => VulcanCommandManager.ExecuteAsync(InteractionManager, VulcanCommandIds.Thoughts.SetSelectionType, selectionTypeId))
                            .EnableExceptionLogging("NorvanexContainer.SetSelectionTypeFromMenu");
                    }
                    break;

                case "SelectionTags":
                    if (Guid.TryParse(itemId, out var selectionTagId))
                    {
                        _ = InvokeAsync(() => VulcanCommandManager.ExecuteAsync(InteractionManager, VulcanCommandIds.Thoughts.ToggleSelectionTag, selectionTagId))
                            .EnableExceptionLogging("NorvanexContainer.ToggleSelectionTagFromMenu");
                    }
                    break;

                case "LinkTypes":
                    if (Guid.TryParse(itemId, out var linkTypeId))
                    {
                        _ = InvokeAsync(() => VulcanCommandManager.ExecuteAsync(InteractionManager, VulcanCommandIds.Links.SetType, linkTypeId))
                            .EnableExceptionLogging("NorvanexContainer.SetLinkTypeFromMenu");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create("Error handling native-menu-dynamic: " + ex.Message));
        }
    }

    /// <summary>
    /// Opens the name dialog for a new type or tag. Only the four type and tag lists qualify, and
    /// only when there is something to apply the result to.
    /// </summary>
    private void ShowCreateTypeTagDialog(string listId)
    {
        var isType = listId == "ThoughtTypes" || listId == "SelectionTypes";
        var isTag = listId == "Tags" || listId == "SelectionTags";
        if (!isType && !isTag) return;

        // Brain-level (non-selection) types/tags require a focused thought to set.
        var isSelection = listId == "SelectionTypes" || listId == "SelectionTags";
        // Selection lists need at least one selected thought. With a null manager or collection,
        // "null > 0" is false, so nothing opens. Other lists need a focused thought from
        // GetMenuFocusedThoughtId.
        var hasSelectionTarget = isSelection
            ? InteractionManager?.SelectedThoughts?.Count > 0
            : GetMenuFocusedThoughtId().HasValue;
        if (!hasSelectionTarget) return;

        // SubmitCreateTypeTagAsync later reads this list id to choose the command, so it has to be
        // set before the dialog is shown.
        _createTypeTagDialogListId = listId;
        _createTypeTagDialogTitle = Localizer[isType ? "ThoughtContextMenu.NewType" : "ThoughtContextMenu.NewTag"];
        // StateHasChanged runs first so the new title is rendered before the dialog appears.
        _ = InvokeAsync(() => { StateHasChanged(); _createTypeTagDialog?.Show(); })
            .EnableExceptionLogging("NorvanexContainer.ShowCreateTypeTagDialog");
    }

    /// <summary>
    /// Maps the list id saved when the dialog opened to a creation command and passes the typed
    /// name as its parameter. Any other list id makes this a no-op.
    /// </summary>
    private async Task SubmitCreateTypeTagAsync(string name)
    {
        var listId = _createTypeTagDialogListId;
        var command = listId == "ThoughtTypes"    ? VulcanCommandIds.Thoughts.NewType
                    : listId == "SelectionTypes"  ? VulcanCommandIds.Thoughts.NewSelectionType
                    : listId == "Tags"            ? VulcanCommandIds.Thoughts.NewTag
                    : listId == "SelectionTags"   ? VulcanCommandIds.Thoughts.NewSelectionTag
                    : null;
        if (command == null) return;
        await VulcanCommandManager.ExecuteAsync(InteractionManager, command, name);
    }

    /// <summary>
    /// Answers command-status queries. An unknown command gives false, and any exception is logged
    /// and also gives false.
    /// </summary>
    public bool CanExecuteCommand(string commandId)
    {
        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            return command?.CanExecute() ?? false;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error checking if command '{commandId}' can execute: {ex}"));
            return false;
        }
    }

    /// <summary>
    /// Works like CanExecuteCommand but reports the command's checked state, using the same false
    /// fallbacks.
    /// </summary>
    public bool IsCommandChecked(string commandId)
    {
        try
        {
            var command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
            return command?.IsChecked() ?? false;
        }
        catch (Exception ex)
        {
            logger.Error(LogMessage.Create($"Error checking if command '{commandId}' is checked: {ex}"));
            return false;
        }
    }

    /// <summary>
    /// Cleans up resources when the component is disposed
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // This runs before the disposed check, so it happens on every call, while everything after
        // the guard runs only once.
        LocalFileOpenRequests.Unregister(this);
        if (_isDisposed)
            return;

        _isDisposed = true;

        // Dispose multi-device check timer
        _multiDeviceCheckTimer?.Dispose();

        // Abandon any outstanding multi-device warning.
        if (_showingMultiDeviceWarning)
        {
            AbandonMultiDeviceWarning();
        }

        // Unsubscribe from events.
        CircuitMessageBus.OnMessage -= HandleCircuitMessage;
        // Every handler is detached so the services, which may live longer than this component,
        // stop calling into it.
        _commandStatusHub?.UnregisterComponent(this);
        CircuitContext.WindowIdChanged -= HandleWindowIdChanged;
        // Deep-link registrations are removed both by window id and by tab id.
        DeepLinkCoordinator.UnregisterContainer(_windowId);
        DeepLinkCoordinator.UnregisterTabContainer(_deepLinkTabId);
        PageHistory.NavigationStateChanged -= OnNavigationStateChanged;
        NavigationManager.LocationChanged -= HandleLocationChangedForTabSync;
        EventBus.UnsubscribeFromAccountChanged(ClientInfo.ClientId, AccountChangedHandlerAsync);
        ClientInfo.PresentationModeChanged -= OnPresentationModeChanged;

        // Remove BrainGraph event subscriptions to prevent memory leaks
        if (_subscribedBrainGraph != null)
        {
            // The stored references are cleared after unhooking so nothing is detached twice.
            _subscribedBrainGraph.DataEvicted -= OnBrainGraphDataEvicted;
            _subscribedBrainGraph = null;
        }

        // Remove menu event subscriptions
        if (_subscribedMenuBrainContext != null)
        {
            _subscribedMenuBrainContext.ActivatingThought -= OnActivatingThoughtForMenu;
            _subscribedMenuBrainContext = null;
        }
        if (_subscribedSelectionContext != null)
        {
            _subscribedSelectionContext.SelectionChanged -= OnSelectionChangedForMenu;
            _subscribedSelectionContext.LinkSelectionChanged -= OnSelectionChangedForMenu;
            _subscribedSelectionContext = null;
        }
        if (_subscribedEditorEventBus != null)
        {
            _subscribedEditorEventBus.CommandStateChanged -= OnEditorCommandStateChangedForMenu;
            _subscribedEditorEventBus = null;
        }
        if (_subscribedFocusManager != null)
        {
            _subscribedFocusManager.OnSearchUIShowingChanged -= OnSearchUIShowingChangedForMenu;
            _subscribedFocusManager = null;
        }
        if (_subscribedMenuTabManager != null)
        {
            _subscribedMenuTabManager.OnTabsChanged -= OnTabsChangedForMenu;
            _subscribedMenuTabManager = null;
        }
        // Remove the Progress<T> event subscription of the maintenance progress handler.
        if (_maintenanceProgress is Progress<double> maintenanceProgress)
        {
            maintenanceProgress.ProgressChanged -= OnMaintenanceProgressChanged;
        }

        // Unsubscribe from IUpdateHelper.OnUpdateTriggered.
        if (_updateHelper != null)
        {
            _updateHelper.OnUpdateTriggered -= UpdateTriggeredHandler;
        }

        // Only the flag is reset here, and no handler is removed in this step.
        if (_isDeepLinkSubscribed)
        {
            _isDeepLinkSubscribed = false;
        }
        // Removes this container from the locator so later lookups cannot find a disposed
        // container.
        DekuContainerLocator.Remove(this);

        // Unhook the persistent-state-restored handler.
        PersistentApplicationState.WindowTabsRestored -= WindowTabsRestoredHandler;

        // Clean up gesture recognizer
        await VulcanJS.GestureRecognizerJSInvokeVoidAsync("cleanup");

        // macOS-only: dispose undo context tracking
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                // A failure in this call is logged at debug level and swallowed, so disposal goes
                // on to the last two steps.
                await VenusJS.KeyboardJSInvokeVoidAsync("disposeUndoContextTracking");
            }
            catch (Exception ex)
            {
                logger.Debug(LogMessage.Create("disposeUndoContextTracking failed during dispose: " + ex.Message));
            }
        }

        // The JS object reference and toolbar menu data are disposed last, after all script calls
        // above have finished.
        _objRef?.Dispose();
        _toolbarMenuData?.Dispose();
    }

    /// <summary>
    /// Injected properties are filled in by the framework before the component's lifecycle methods
    /// run, and the null! initialisers only silence nullable warnings.
    /// </summary>
    [Inject]
    private HostedDialogService HostedDialogService { get; set; } = null!;

    [Inject]
    private FileDownloader FileDownloader { get; set; } = null!;

    [Inject]
    private IAttachmentSourceDirectoryVerifierHelper AsdvHelper { get; set; } = null!;

    [Inject]
    private ICoreAppActions CoreAppActions { get; set; } = null!;

    [Inject]
    private ElectronDeepLinkCoordinator DeepLinkCoordinator { get; set; } = null!;
    [Inject]
    private EventBus EventBus { get; set; } = null!;

    [Inject]
    private TabState TabState { get; set; } = null!;

    [Inject]
    private ICircuitMessageBus CircuitMessageBus { get; set; } = null!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Inject]
    private ElectronGlobalWebViewPoolManager GlobalWebViewPoolManager { get; set; } = null!;

    [Inject]
    private ElectronCircuitContext CircuitContext { get; set; } = null!;

    [Inject]
    private IWindowManager WindowManager { get; set; } = null!;

    [Inject]
    private IMainThreadDispatcher MainThreadDispatcher { get; set; } = null!;

    [Inject]
    private DeviceInfoService DeviceInfoService { get; set; } = null!;

    [Inject]
    private BrainProvider BrainProvider { get; set; } = null!;

    [Inject]
    private PageHistory PageHistory { get; set; } = null!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = null!;

    [Inject]
    private MetaBrainManager MetaBrainManager { get; set; } = null!;

    [Inject]
    private IDependencyResolver DependencyResolver { get; set; } = null!;

    [Inject]
    private BrainsListPageLocator BrainsListPageLocator { get; set; } = null!;

    [Inject]
    private PageContainerLocator PageContainerLocator { get; set; } = null!;

    [Inject]
    private BrainPageLocator BrainPageLocator { get; set; } = null!;

    [Inject]
    private IDeepLinkService DeepLinkService { get; set; } = null!;

    [Inject]
    private BackendPlatformInfo BackendPlatformInfo { get; set; } = null!;

    /// <summary>
    /// The menu code above still checks this property for null before using it.
    /// </summary>
    [Inject]
    private VulcanInteractionManager InteractionManager { get; set; } = null!;

    /// <summary>
    /// Resolves command ids to commands for the menu dispatch, the type and tag creation and the
    /// command-state queries.
    /// </summary>
    [Inject]
    private VulcanCommandManager VulcanCommandManager { get; set; } = null!;

    [Inject]
    private BrzFileOpenQueue BrzFileOpenQueue { get; set; } = null!;

    [Inject]
    private INativeHandlersBase NativeHandlers { get; set; } = null!;

    [Inject]
    private VenusJS VenusJS { get; set; } = null!;

    [Inject]
    private VulcanJS VulcanJS { get; set; } = null!;

    /// <summary>
    /// Supplies the localized dialog titles for new types and tags.
    /// </summary>
    [Inject]
    private ILocalizer Localizer { get; set; } = null!;

    [Inject]
    private VenusSession VenusSession { get; set; } = null!;

    [Inject]
    private IPersistentApplicationState PersistentApplicationState { get; set; } = null!;

    [Inject]
    private BackgroundSyncExecutor BackgroundSyncExecutor { get; set; } = null!;

    [Inject]
    private IAppStateManager AppStateManager { get; set; } = null!;

    [Inject]
    private DekuStateManager DekuStateManager { get; set; } = null!;

    [Inject]
    private IUserManager UserManager { get; set; } = null!;

    [Inject]
    private IDekuContainerLocator DekuContainerLocator { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;
}
