/*
 * Handles the container's maintenance overlay, native menu commands, recovery of window identity
 * after the circuit is recreated, and rendering of thought menu items. Show and hide maintenance
 * both rewrite the same overlay fields, publish a bus message and toggle keyboard-shortcut
 * suppression in JS, so each show needs a later hide to detach the progress handler. Menu commands
 * pass through gates in order: maintenance mode, then any open modal, then undo/redo routing, then
 * lookup through the command manager. Rendered thought images are memoized in _menuRenderMemo by
 * every input that changes how they look.
 */
using Deku.Services;
using Norvanex.Services;
using Microsoft.JSInterop;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TheBrain.Client;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Graphics;
using TheBrain.Sys.Logging;
using VulcanShared.Commands;
using VulcanShared.Services;
using Venus;
using Venus.CommandManager;


namespace Norvanex.Pages;

public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
	/// <summary>
	/// Shows the maintenance overlay and suspends global keyboard shortcuts.
	/// </summary>
	public async Task ShowMaintenanceModeAsync(string message, IProgress<double>? progress)
	{
		_showMaintenanceMode = true;
		_maintenanceCompleted = false;
		_maintenanceMessage = message;
		_maintenanceProgressValue = 0d;
		_maintenanceProgress = progress;
		// Only a Progress<double> exposes ProgressChanged, so other IProgress implementations are
		// stored but get no handler here.
		if (_maintenanceProgress is Progress<double> observableProgress)
		{
			observableProgress.ProgressChanged += OnMaintenanceProgressChanged;
		}

		CircuitMessageBus.Publish("entering-maintenance", null, _windowId, CircuitMessageSource.Container);
		await VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", true);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Hides the maintenance overlay and restores global keyboard shortcuts.
	/// </summary>
	public async Task HideMaintenanceModeAsync()
	{
		// The handler is detached before _maintenanceProgress is cleared, because once the field
		// is null the old Progress can no longer be reached to unsubscribe.
		if (_maintenanceProgress is Progress<double> observableProgress)
		{
			observableProgress.ProgressChanged -= OnMaintenanceProgressChanged;
		}

		_showMaintenanceMode = false;
		_maintenanceCompleted = false;
		_maintenanceMessage = null;
		_maintenanceProgressValue = 0d;
		_maintenanceProgress = null;

		CircuitMessageBus.Publish("exiting-maintenance", null, _windowId, CircuitMessageSource.Container);
		await VenusJS.KeyboardJSInvokeVoidAsync("setIgnoreGlobalKeyboardShortcuts", false);
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Executes a command chosen from the native application menu.
	/// </summary>
	public async Task ExecuteNativeMenuCommandAsync(string commandId)
	{
		// While maintenance is shown, only Exit gets through and every other command is dropped
		// without logging.
		if (_showMaintenanceMode && commandId != "MainMenu.File.Exit")
		{
			return;
		}

		// With a modal open, any command other than Exit only brings the modal forward.
		if (HostedDialogService.HasOpenModalWindow && commandId != "MainMenu.File.Exit")
		{
			HostedDialogService.BringModalWindowForward();
			return;
		}

		if (commandId is "MainMenu.Edit.Undo" or "MainMenu.Edit.Redo")
		{
			bool isUndo = commandId == "MainMenu.Edit.Undo";
			string liveContext = await GetLiveUndoContextAsync();
			// "editable" runs the browser's text undo, "notes" rewrites the id and continues to
			// the command manager, and "blocked" drops it. Any other result falls through and the
			// original MainMenu.Edit id runs as a command.
			switch (ResolveUndoContext(liveContext))
			{
				case "editable":
					await VenusJS.KeyboardJSInvokeVoidAsync(isUndo ? "nativeTextUndo" : "nativeTextRedo");
					return;
				case "notes":
					commandId = isUndo ? "Notes.Undo" : "Notes.Redo";
					break;
				case "blocked":
					return;
			}
		}

		try
		{
			// An unknown id yields null and is ignored silently.
			CommandBase? command = VulcanCommandManager.GetCommandById(InteractionManager, commandId);
			if (command == null)
			{
				return;
			}

			// Fully async commands report whether they ran, and a false result is only logged.
			// Synchronous commands give no result to check.
			if (command is VulcanCommandBaseFullyAsync asyncCommand)
			{
				bool executed = await asyncCommand.VerifyAndExecuteAsync();
				if (!executed)
				{
					logger.Warn(LogMessage.Create($"Command '{commandId}' cannot be executed at this time."));
				}
			}
			else
			{
				command.VerifyAndExecute();
			}
		}
		catch (Exception ex)
		{
			// Failures are logged and not rethrown, so the menu caller never sees an exception.
			logger.Error(LogMessage.Create($"Error executing native menu command '{commandId}': {ex}"));
		}
	}

	/// <summary>
	/// Recovers the window and slot identity stored in the page after the circuit was recreated.
	/// </summary>
	private async Task RecoverWindowIdFromJsAsync()
	{
		try
		{
			// A missing or non-numeric value parses to NaN, and `|| 0` turns it into 0, which the
			// windowId > 0 check treats as not recovered.
			int storedWindowId = await JSRuntime.InvokeAsync<int>("eval", "parseInt(window.norvanexWindowId) || 0");
			ElectronGlobalWebViewSlot? slot = null;
			// The slot lookup has its own try so that a failure here still leaves storedWindowId
			// usable.
			try
			{
				string slotIdText = await JSRuntime.InvokeAsync<string>("eval", "window.norvanexSlotId || ''");
				if (int.TryParse(slotIdText, out int slotId) && slotId >= 0)
				{
					slot = GlobalWebViewPoolManager.GetSlotById(slotId);
				}
			}
			catch (Exception ex)
			{
				logger.Warn(LogMessage.Create("Failed to recover slotId from JS: " + ex.Message));
			}

			// The slot's owning pool id wins over the stored id. For example, a slot owned by pool
			// 3 with a stored id of 5 gives 3, and no slot with a stored id of 5 gives 5.
			int windowId = slot?.OwningPoolManager?.Id ?? storedWindowId;
			if (windowId > 0)
			{
				logger.Info(LogMessage.Create(
					$"Recovered windowId={windowId} slotId={slot?.GlobalSlotId ?? -1} after circuit recreation (stored windowId={storedWindowId})"));
				CircuitContext.Reinitialize(ElectronCircuitType.PoolView, windowId, slot?.GlobalSlotId ?? -1);

				if (_windowTabManager != null)
				{
					IBrainTab? tab = null;
					// The slot's current tab is preferred. If it is absent or not among the
					// manager's tabs, the active tab is used instead.
					if (slot?.CurrentTabId != null)
					{
						tab = _windowTabManager.Tabs.FirstOrDefault(t => t.Id == slot.CurrentTabId);
					}

					tab ??= _windowTabManager.GetActiveTab();
					if (tab != null)
					{
						// TabState is pointed at this tab's state before it is passed to the
						// deep-link registration and the locators below.
						TabState.SetProxyTabState(tab.TabState);
						logger.Info(LogMessage.Create($"Restored TabState proxy for tab {tab.Id}"));
						RegisterForTabDeepLinks();
						BrainPageLocator.TabKnown(TabState);
						PageContainerLocator.TabKnown(TabState);
					}
				}

				CircuitMessageBus.Publish("container-activated", null, _windowId, CircuitMessageSource.Container);
				PublishNavigationState();
			}
			else
			{
				logger.Warn(LogMessage.Create("Failed to recover windowId from JS - window.norvanexWindowId not set"));
			}
		}
		catch (Exception ex)
		{
			logger.Error(LogMessage.Create("Failed to recover windowId from JS: " + ex.Message));
		}
	}

	/// <summary>
	/// Builds a menu item for a thought, rendering its image once per distinct look.
	/// </summary>
	private async Task<DynamicMenuItem> CreateThoughtMenuItemAsync(
		BrainContext brainContext,
		Thought thought,
		BrainSettings? brainSettings,
		int indentLevel,
		bool active,
		string iconDir)
	{
		EntityBase entity = thought;
		string? iconPath = null;
		string? signature = null;
		try
		{
			// Cached colors take precedence over brain settings. When both are missing, the
			// default Color is used.
			Color background = thought.CachedBackgroundColor ?? brainSettings?.Colors.ThoughtBackground ?? default;
			Color foreground = thought.CachedForegroundColor ?? brainSettings?.Colors.ThoughtText ?? default;
			int shape = thought.Kind == ThoughtKind.Type ? 1 : thought.Kind == ThoughtKind.Tag ? 2 : 0;
			byte[] iconBytes = await GetThoughtIconBytesAsync(brainContext, thought.IconImageRequest);

			// Every input that affects the image is part of the key, so any change produces a new
			// key and a fresh render, while an identical look reuses the cached path and
			// signature.
			string memoKey =
				$"t|{entity.Id}|{indentLevel}|{background.R},{background.G},{background.B},{background.A}|{foreground.R},{foreground.G},{foreground.B},{foreground.A}|{shape}|{active}|{MenuRenderInputHash(iconBytes)}|{thought.CleanedUpName}";

			if (_menuRenderMemo.TryGetValue(memoKey, out var cached))
			{
				iconPath = cached.Item1;
				signature = cached.Item2;
			}
			else
			{
				// The memo key's hash, written as 16 hex digits, keeps different looks of the same
				// thought at the same indent in separate files.
				string imagePath = Path.Combine(iconDir,
					$"thought-{entity.Id}-d{indentLevel}-{MenuRenderInputHash(Encoding.UTF8.GetBytes(memoKey)):x16}.png");
				var rendered = MenuThoughtImageRenderer.Render(
					imagePath,
					thought.CleanedUpName,
					(background.R, background.G, background.B, background.A),
					(foreground.R, foreground.G, foreground.B, foreground.A),
					shape,
					active,
					iconBytes,
					indentLevel,
					22);
				// A null render is not memoized, so the next call tries again, and the item is
				// returned without an icon.
				if (rendered.HasValue)
				{
					var (renderedPath, renderedSignature) = rendered.Value;
					iconPath = renderedPath;
					signature = renderedSignature;
					_menuRenderMemo[memoKey] = (renderedPath, renderedSignature);
				}
			}
		}
		catch (Exception ex)
		{
			// After an error the menu item is still built, with any icon path and signature left
			// null.
			logger.Error(LogMessage.Create($"Error rendering thought image '{thought.CleanedUpName}': {ex.Message}"));
		}

		return new DynamicMenuItem
		{
			Id = entity.Id.ToString(),
			Label = thought.CleanedUpName,
			Checked = active,
			IconPath = iconPath,
			Signature = signature
		};
	}
}
