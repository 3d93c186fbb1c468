/*
 * Forwards toolbar back and forward actions to PageHistory. Each action checks CanGoBack or
 * CanGoForward first, so calling it with no page to move to does nothing.
 */
using Deku.Services;

namespace Norvanex.Services;

public class ElectronMainToolbar : IDekuMainToolbar
{
	private readonly PageHistory _pageHistory;

	public ElectronMainToolbar(PageHistory pageHistory)
	{
		_pageHistory = pageHistory;
	}

	public bool CanGoBack => _pageHistory.CanGoBack();

	public bool CanGoForward => _pageHistory.CanGoForward();

	public bool BackWouldLeaveBrain => _pageHistory.BackWouldLeaveBrain();

	public bool IsInBrain => _pageHistory.IsInBrain();

	public void GoBack()
	{
		if (CanGoBack)
			_pageHistory.GoBack();
	}

	public void GoForward()
	{
		if (CanGoForward)
			_pageHistory.GoForward();
	}
}
