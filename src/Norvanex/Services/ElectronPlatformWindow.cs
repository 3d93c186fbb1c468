/*
 * Represents a window with a new unique Id per instance, raising Activated and Deactivated only
 * when the matching Notify method is called.
 */
using Deku.Services.Platform;

namespace Norvanex.Services;

public class ElectronPlatformWindow : IPlatformWindow
{
	public Guid Id { get; } = Guid.NewGuid();

	public event EventHandler? Deactivated;
	public event EventHandler? Activated;

	public void NotifyDeactivated() => Deactivated?.Invoke(this, EventArgs.Empty);
	public void NotifyActivated() => Activated?.Invoke(this, EventArgs.Empty);
}
