/*
 * Exposes one platform window created at construction and raises OnWindowActivated whenever
 * NotifyWindowActivated is called.
 */
using Deku.Services.Platform;

namespace Norvanex.Services;

public class ElectronMainPage : IMainPage
{
	private readonly ElectronPlatformWindow _window;

	public ElectronMainPage()
	{
		_window = new ElectronPlatformWindow();
	}

	public IPlatformWindow Window => _window;

	public event EventHandler? OnWindowActivated;

	public void NotifyWindowActivated()
	{
		OnWindowActivated?.Invoke(this, EventArgs.Empty);
	}
}
