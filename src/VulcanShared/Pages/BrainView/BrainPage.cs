using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client;
using TheBrain.Cloud.Core;
using TheBrain.Core;
using TheBrain.Core.FileSystem;
using TheBrain.Core.Model;
using TheBrain.Sys;
using Venus;
using VulcanShared.Control;
using VulcanShared.Model;
using VulcanShared.Services;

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

/// <summary>How the page came to show its thought: a plain navigation, or a call that goes on to another page.</summary>
public enum NavigationType { Normal, Call }

/// <summary>
/// Stand-in for the brain view (the product's graph and note renderer): opens the brain and thought of its route
/// from the brain store and shows the thought's name with its linked thoughts as links, and its attachments (a file as
/// links through a download target, a URL as a web embed); keeps its navigation
/// state, registers with the brain page locator and runs work on the page's renderer.
/// </summary>
public class BrainPage : ComponentBase, IAsyncDisposable, IPageContext, IInteractionContext, IBrainTabContext
{
    [Inject] public VulcanShared.Controls.Dialogs.GeneralBrainDialogs GeneralBrainDialogs { get; set; } = null!;
    [Inject] private BrainProvider BrainProvider { get; set; } = null!;
    [Inject] private BrainStore BrainStore { get; set; } = null!;
    [Inject] private BrainPageLocator Locator { get; set; } = null!;
    [Inject] private TabState TabState { get; set; } = null!;
    [Inject] private FileDownloadManager FileDownloadManager { get; set; } = null!;
    [Inject] private VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] private IWebEmbedRenderer WebEmbedRenderer { get; set; } = null!;
    /// <summary>The page circuit's app actions, for windows that act on this page.</summary>
    [Inject] public ICoreAppActions AppActions { get; set; } = null!;

    [Parameter] public string? UserIdString { get; set; }
    [Parameter] public string? BrainIdString { get; set; }
    [Parameter] public string? ThoughtIdString { get; set; }
    [Parameter] public string? LinkIdString { get; set; }
    [Parameter] public string? FocusedIdString { get; set; }
    [Parameter] public string? EventIdString { get; set; }
    [Parameter] public bool EnterEditMode { get; set; }
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<IInteractionContext>? OnBrainPageSetupComplete { get; set; }
    [Parameter] public Action<IInteractionContext>? BeginMonitoringBrainDirectory { get; set; }
    [Parameter] public Action<IInteractionContext>? StopMonitoringBrainDirectory { get; set; }
    [Parameter] public Action<IInteractionContext>? OnPlexRenderComplete { get; set; }

    private ThoughtResult? _thought;
    /// <summary>The thought's attachments, a file's with the id of its download target.</summary>
    private List<(Attachment Attachment, Guid TempId)> _attachments = new();

    public Guid BrainId => Brain?.Id ?? (Guid.TryParse(BrainIdString, out var id) ? id : Guid.Empty);
    public ExtendedBrainInfo Brain { get; private set; }
    public BrainContext? BrainContext { get; private set; }
    public BrainNavState NavState { get; } = new();
    /// <summary>The brain theme's colours for the content area, in JSON; the stand-in shows no theme.</summary>
    public string? ContentAreaTheme => null;

    public event Func<object?, EventArgs, Task>? LinkSelectionChanged;
    public event Func<object?, EventArgs, Task>? SelectionChanged;
    public bool ShowNav => true;
    NavigationType IInteractionContext.NavigationType => NavigationType.Normal;
    public Thought? ActionThought => _thought?.Thought;
    public BrainSettings? BrainSettings => BrainContext?.GetBrainDefaultSettings();
    public NoteEditControl? NoteEditControl => null;
    public UndoManager? UndoManager => null;
    public List<Thought> SelectedThoughts { get; } = new();
    public List<Link> GetSelectedLinks() => new();
    public bool GetCommandEnabled(string commandId) => BrainContext != null;

    /// <summary>Raised when the page shows its tab's dialogs again after a recovery.</summary>
    public event Action RecoveredTabDialogsReopening;

    public Task InvokeOnPageAsync(Func<Task> work) => InvokeAsync(work);

    public void ReopenRecoveredTabDialogs() => RecoveredTabDialogsReopening?.Invoke();

    /// <summary>Saves the notes being edited on the page (the stand-in edits none).</summary>
    public Task SaveNotesAsync() => Task.CompletedTask;

    protected override async Task OnParametersSetAsync()
    {
        var userId = Guid.TryParse(UserIdString, out var u) ? u : Guid.Empty;
        Brain = Guid.TryParse(BrainIdString, out var brainId) ? await BrainProvider.TryGetBrainAsync(userId, brainId) : null;
        BrainContext = Brain == null ? null : BrainStore.TryOpen(Brain.Id, Brain.AccessContext.UserId);
        var thoughtId = Guid.TryParse(ThoughtIdString, out var t) ? t : BrainContext?.Brain.HomeThoughtId ?? Guid.Empty;
        _thought = BrainContext == null ? null : await BrainContext.GetThoughtAsync(thoughtId, true);
        if (_thought?.Thought != null)
        {
            BrainContext!.ActivateThought(_thought.Thought.Id);
            (TabState.ActiveThoughtId, TabState.ThoughtName) = (_thought.Thought.Id, _thought.Thought.Name);
        }
        _attachments = _thought?.Thought == null ? new() : (await BrainContext!.GetTopLevelAttachmentsAsync(_thought.Thought.Id, Attachment.EntityType.Thought, false)).Item!
            .Select(a => (a, a.Type == AttachmentType.File ? FileDownloadManager.AddDownloadTarget(ClientInfo.ClientId, new DownloadTarget(null, a)) : Guid.Empty)).ToList();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender) return;
        Locator.Register(TabState.TabId, this);
        BeginMonitoringBrainDirectory?.Invoke(this);
        OnBrainPageSetupComplete?.Invoke(this);
        OnPlexRenderComplete?.Invoke(this);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brain-page");
        builder.AddAttribute(2, "data-brain-id", BrainId.ToString());
        builder.AddAttribute(3, "data-thought-id", ActionThought?.Id.ToString());
        builder.OpenElement(4, "h1");
        builder.AddContent(5, ActionThought?.Name ?? Brain?.Name ?? "This brain is not here.");
        builder.CloseElement();
        foreach (var linked in _thought?.LinkedThoughts ?? new())
        {
            builder.OpenElement(6, "a");
            builder.AddAttribute(7, "class", "linked-thought");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, () => AppActions.ActivateThoughtAsync(BrainId, linked.Id)));
            builder.AddContent(11, linked.Name);
            builder.CloseElement();
        }
        foreach (var (attachment, tempId) in _attachments)
        {
            builder.OpenElement(20, "div");
            builder.SetKey(attachment.Id);
            builder.AddAttribute(21, "class", "attachment");
            if (attachment.Type == AttachmentType.Url)
                builder.AddContent(22, WebEmbedRenderer.Render(attachment.Location ?? attachment.Name, "web-embed", "height: 400px;"));
            else
                builder.AddMarkupContent(23, $"<a href=\"/file-display/{tempId}\">{System.Net.WebUtility.HtmlEncode(attachment.Name)}</a> <a class=\"save\" href=\"/file-download/{tempId}\">Save</a>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    public ValueTask DisposeAsync()
    {
        StopMonitoringBrainDirectory?.Invoke(this);
        Locator.Unregister(TabState.TabId, this);
        return ValueTask.CompletedTask;
    }
}
