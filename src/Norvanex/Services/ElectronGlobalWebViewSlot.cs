using Deku.Services.WebViewPool;
using ElectronNET.API.Entities;
using TheBrain.Client;
namespace Norvanex.Services;

/// <summary>
/// Electron-specific implementation of IGlobalWebViewSlot.
/// Contains the actual Electron BrowserView reference plus pending state for navigation.
/// </summary>
public class ElectronGlobalWebViewSlot : IGlobalWebViewSlot
{
	/// <summary>
	/// Global slot ID across all windows (0-5 by default)
	/// </summary>
	public int GlobalSlotId { get; set; }

	/// <summary>
	/// Electron BrowserView ID
	/// </summary>
	public int BrowserViewId { get; set; }

	/// <summary>
	/// Reference to the pool manager that owns this slot
	/// </summary>
	public ElectronWebViewPoolManager? OwningPoolManager { get; set; }

	/// <summary>
	/// Tab ID currently assigned (null if free)
	/// </summary>
	public Guid? CurrentTabId { get; set; }

	/// <summary>
	/// Is the Electron BrowserView created?
	/// </summary>
	public bool IsInitialized { get; set; }

	/// <summary>
	/// Last time this slot was used
	/// </summary>
	public DateTime LastUsedAt { get; set; }

	/// <summary>
	/// Is this slot's view currently visible in its pool's window?
	/// </summary>
	public bool IsActive { get; set; }

	/// <summary>
	/// Has this slot's view ever navigated to a URL?
	/// Once true, IsInitialized stays true so GetOrCreateTabViewAsync can use the
	/// hide/show/navigate path instead of re-creating the view (which would lose page state).
	/// Reset only when the BrowserView is destroyed (shutdown).
	/// </summary>
	public bool WasEverUsed { get; set; }

	/// <summary>
	/// Pending route to navigate to (queued until async navigation is complete)
	/// </summary>
	public string? PendingRoute
	{
		// The setter only holds the route until the navigation in flight completes; a later
		// assignment replaces an earlier one, so only the most recent route is kept.
		get;
		set;
	}

	/// <summary>
	/// Pending TabState to restore (queued until async navigation is complete)
	/// </summary>
	public TabState? PendingTabState
	{
		// Same queueing rule as PendingRoute: a newer TabState overwrites one that has not been
		// restored yet.
		get;
		set;
	}

	/// <summary>
	/// Last bounds applied by PositionBrowserView. Used by ShowTabView to restore
	/// position when re-showing a tab that was last shown in a different pool window.
	/// </summary>
	public Rectangle? LastBounds { get; set; }

	/// <summary>
	/// True if this slot has been hidden by HideAllTabs (e.g. closing a menu) but
	/// remains owned by its tab. ShowTabView uses this to restore the visible URL
	/// without triggering a fresh navigation.
	/// </summary>
	public bool IsHidden { get; set; }

	/// <summary>
	/// Last URL applied to the view by NavigateSlotAsync. Used by ShowTabView to decide
	/// whether the view needs navigation on re-show.
	/// </summary>
	public string? CurrentRoute { get; set; }

	/// <summary>
	/// Called by ElectronWebViewPoolManager when it changes IWebViewPoolManager.WindowId.
	/// The WelreLioClient registers a callback here so it can re-subscribe its
	/// PageLoadProgressedDelegate to fire with the new window ID. Optional — headless
	/// viewers (TCP-only) do not pull static JS.
	/// </summary>
	public Action<int>? OnWindowIdChanged { get; set; }

	/// <summary>
	/// Pool manager calls this from its WindowId setter so the slot can notify the client.
	/// </summary>
	public void NotifyWindowIdChanged(int newWindowId)
	{
		// Headless viewers register no callback, so for them a window-ID change is a no-op. When a
		// callback is registered, it runs synchronously inside the pool manager's WindowId setter,
		// so whatever it throws surfaces there.
		OnWindowIdChanged?.Invoke(newWindowId);
	}
}
