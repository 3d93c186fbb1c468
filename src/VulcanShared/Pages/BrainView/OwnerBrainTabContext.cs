using TheBrain.Cloud.Core;
using TheBrain.Core;
using TheBrain.Core.Model;
using TheBrain.Sys;
using Venus;
using VulcanShared.Services;

namespace VulcanShared.Pages.BrainView;

/// <summary>
/// The interaction context of a window's owner tab: reads its brain page and sends navigations to it;
/// the page's selection events are raised again on the window's own renderer.
/// </summary>
public class OwnerBrainTabContext : HeadlessInteractionContext, IInteractionContext, IDisposable
{
    private readonly BrainPage _page;
    private readonly Func<Func<Task>, Task> _invokeAsync;

    public OwnerBrainTabContext(BrainPage page, Func<Func<Task>, Task> invokeAsync)
    {
        _page = page;
        _invokeAsync = invokeAsync;
        _page.SelectionChanged += OnSelectionChanged;
        _page.LinkSelectionChanged += OnLinkSelectionChanged;
    }

    public event Func<object?, EventArgs, Task>? LinkSelectionChanged;
    public event Func<object?, EventArgs, Task>? SelectionChanged;
    public bool ShowNav => _page.ShowNav;
    public NavigationType NavigationType => ((IInteractionContext)_page).NavigationType;
    public Thought? ActionThought => _page.ActionThought;
    public BrainSettings? BrainSettings => _page.BrainSettings;
    public NoteEditControl? NoteEditControl => _page.NoteEditControl;
    public UndoManager? UndoManager => _page.UndoManager;
    public List<Thought> SelectedThoughts => _page.SelectedThoughts;
    public List<Link> GetSelectedLinks() => _page.GetSelectedLinks();
    public bool GetCommandEnabled(string commandId) => _page.GetCommandEnabled(commandId);

    public override void NavigateTo(string url) =>
        _ = _page.InvokeOnPageAsync(() => _page.AppActions.OnNavigateToBrain?.Invoke(new NavigateToBrainEventArgs { Route = url }) ?? Task.CompletedTask);

    private Task OnSelectionChanged(object? sender, EventArgs e) =>
        _invokeAsync(() => SelectionChanged?.Invoke(this, e) ?? Task.CompletedTask);

    private Task OnLinkSelectionChanged(object? sender, EventArgs e) =>
        _invokeAsync(() => LinkSelectionChanged?.Invoke(this, e) ?? Task.CompletedTask);

    public void Dispose()
    {
        _page.SelectionChanged -= OnSelectionChanged;
        _page.LinkSelectionChanged -= OnLinkSelectionChanged;
    }
}
