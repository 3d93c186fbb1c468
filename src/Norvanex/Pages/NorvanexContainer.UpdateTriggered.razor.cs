/*
 * Flags the pending-update page for display when an update is triggered and asks the component to
 * re-render, logging any failure.
 */
using System;
using Norvanex.Services;
using Deku.Services;
using Norvanex.Shared;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Venus.CommandManager;
using Venus;
using TheBrain.Client;
using TheBrain.Sys.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Orion.Services;

namespace Norvanex.Pages
{
	public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
	{
		public async void UpdateTriggeredHandler(object sender, EventArgs e)
		{
			try
			{
				_showPendingUpdatePage = true;

				// InvokeAsync runs StateHasChanged on the component's dispatcher, so the re-render
				// is safe even when the event arrives from another thread.
				await InvokeAsync(StateHasChanged);
			}
			catch (Exception exc)
			{
				// This handler is async void, so an exception is caught here rather than returned
				// to whatever raised the event.
				logger.Error(LogMessage.Create($"Exception occurred in UpdateTriggeredHandler: {exc}"));
			}
		}
	}
}
