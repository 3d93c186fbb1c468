using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Pages.BrainView;

/// <summary>The navigation state of a brain page: which thoughts are expanded.</summary>
public class BrainNavState
{
    private readonly HashSet<Guid> _expanded = new();

    public void SetExpanded(Guid thoughtId, bool expanded)
    {
        lock (_expanded) { if (expanded) _expanded.Add(thoughtId); else _expanded.Remove(thoughtId); }
    }

    public List<Guid> GetExpandedThoughtsSnapshot()
    {
        lock (_expanded) return _expanded.ToList();
    }
}

/// <summary>
/// Stand-in for the brain view (the product's graph and note renderer): shows the brain and active
/// thought it is given, keeps its navigation state and runs work on the page's renderer.
/// </summary>
public class BrainPage : ComponentBase, IAsyncDisposable
{
    [Parameter] public Guid BrainId { get; set; }
    [Inject] public VulcanShared.Controls.Dialogs.GeneralBrainDialogs GeneralBrainDialogs { get; set; } = null!;
    [Parameter] public Guid ActiveThoughtId { get; set; }
    [Parameter] public string BrainName { get; set; } = "";

    public BrainNavState NavState { get; } = new();

    /// <summary>Raised when the page shows its tab's dialogs again after a recovery.</summary>
    public event Action RecoveredTabDialogsReopening;

    public Task InvokeOnPageAsync(Func<Task> work) => InvokeAsync(work);

    public void ReopenRecoveredTabDialogs() => RecoveredTabDialogsReopening?.Invoke();

    /// <summary>Saves the notes being edited on the page (the stand-in edits none).</summary>
    public Task SaveNotesAsync() => Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brain-page");
        builder.AddAttribute(2, "data-brain-id", BrainId.ToString());
        builder.AddAttribute(3, "data-thought-id", ActiveThoughtId.ToString());
        builder.AddContent(4, BrainName);
        builder.CloseElement();
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
