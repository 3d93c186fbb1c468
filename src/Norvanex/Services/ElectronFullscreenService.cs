/*
 * Switches the focused Electron window into or out of fullscreen without waiting for it, so
 * callers return at once and any failure is only logged.
 */
using System;
using System.Threading.Tasks;
using ElectronNET.API;
using TheBrain.Sys.Logging;
using Venus.Services;

namespace Norvanex.Services;

public class ElectronFullscreenService : IFullscreenService
{
	private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.Services.ElectronFullscreenService");

	public void EnterFullScreen()
	{
		SetFullScreenAsync(true);
	}

	public void ExitFullScreen()
	{
		SetFullScreenAsync(false);
	}

	private static async Task SetFullScreenAsync(bool fullscreen)
	{
		try
		{
			var window = await ElectronWindowManager.GetFocusedWindowAsync(true);
			// With no window found, nothing changes and nothing is logged.
			if (window != null)
			{
				window.SetFullScreen(fullscreen);
			}
		}
		catch (Exception ex)
		{
			Logger.Error(LogMessage.Create($"Failed to set fullscreen to {fullscreen}: {ex.Message}"));
		}
	}
}
