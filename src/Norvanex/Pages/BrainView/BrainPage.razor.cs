/*
 * Serves the brain routes plus /new-note and /brainbox by wrapping the shared brain view in a
 * NorvanexContainer and passing it the route values. OnParametersSetAsync resolves the meta brain
 * id when the path is /brainbox, and the render feeds it to the inner page in place of a brain id.
 * Both component references are captured during rendering, and after the first render the
 * container gets the inner page as its context. The inner page's setup and plex-render callbacks
 * record timing, signal the container, start attachment-directory work and sync the window tab's
 * brain name and icon. Disposal releases the inner page, then the container.
 */
using System.Linq;
using Norvanex.Components;
using Norvanex.Pages;
using Norvanex.Services;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using TheBrain.Client;
using TheBrain.Sys;
using TheBrain.Core.Model;
using Venus;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;

namespace Norvanex.Pages.BrainView;

/// <summary>
/// Route values that a template does not contain stay null, so on /new-note and /brainbox
/// BrainIdString is null.
/// </summary>
[Route("/brain/{BrainIdString}")]
[Route("/brain/{BrainIdString}/{ThoughtIdString}")]
[Route("/brain/{BrainIdString}/{ThoughtIdString}/focus/{FocusedIdString}")]
[Route("/brain/{BrainIdString}/{ThoughtIdString}/focus/{FocusedIdString}/edit/{EnterEditMode:bool}")]
[Route("/brain/{BrainIdString}/{ThoughtIdString}/edit/{EnterEditMode:bool}")]
[Route("/brain/{BrainIdString}/{ThoughtIdString}/link/{LinkIdString}")]
[Route("/brain/{BrainIdString}/event/{EventIdString}")]
[Route("/new-note")]
[Route("/brainbox")]
public class BrainPage : VenusComponentBase, IAsyncDisposable
{
    [Inject]
    private VulcanShared.Model.BrainIconManager BrainIconManager { get; set; } = default!;

    [Inject]
    private ElectronCircuitContext CircuitContext { get; set; } = default!;

    [Inject]
    private IWindowManager WindowManager { get; set; } = default!;

    [Inject]
    private TheBrain.Client.TabState TabState { get; set; } = default!;

    [Inject]
    private DekuAttachmentSourceDirectoryVerifierHelper AsdvHelper { get; set; } = default!;

    [Inject]
    private VenusSession VenusSession { get; set; } = default!;

    [Inject]
    private VulcanClientInfo ClientInfo { get; set; } = default!;

    [Inject]
    private Venus.CommandManager.MetaBrainManager MetaBrainManager { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>The user's meta brain, which /brainbox shows.</summary>
    private Guid? _brainBoxId;

    /// <summary>
    /// Both references are filled by reference capture during rendering, so they are null until the
    /// first render has run.
    /// </summary>
    private NorvanexContainer _norvanexContainer = default!;
    private VulcanShared.Pages.BrainView.BrainPage _brainPage = default!;

    [Parameter]
    public string? BrainIdString { get; set; }
    [Parameter]
    public string? ThoughtIdString { get; set; }
    [Parameter]
    public string? FocusedIdString { get; set; }
    [Parameter]
    public string? LinkIdString { get; set; }
    [Parameter]
    public string? EventIdString { get; set; }
    /// <summary>
    /// Stays false unless the route has an edit segment, such as /edit/true.
    /// </summary>
    [Parameter]
    public bool EnterEditMode { get; set; } = false;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<NorvanexContainer>(0);
        // The inner page is handed to the container as its PageFragment, so the container decides
        // where it appears; the sequence numbers must stay constant between renders for diffing to
        // match frames.
        builder.AddAttribute(1, "PageFragment", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<VulcanShared.Pages.BrainView.BrainPage>(2);
            __builder2.AddComponentParameter(3, "UserIdString", (object)RuntimeHelpers.TypeCheck<string>(ClientInfo.UserId.ToString()));
            // An explicit route id wins; otherwise the meta brain id is used, e.g. /brain/abc
            // gives "abc", /brainbox gives the meta brain id, and /new-note gives null.
            __builder2.AddComponentParameter(4, "BrainIdString", (object)RuntimeHelpers.TypeCheck<string>(BrainIdString ?? _brainBoxId?.ToString()));
            __builder2.AddComponentParameter(5, "ThoughtIdString", (object)RuntimeHelpers.TypeCheck<string>(ThoughtIdString));
            __builder2.AddComponentParameter(6, "LinkIdString", (object)RuntimeHelpers.TypeCheck<string>(LinkIdString));
            __builder2.AddComponentParameter(7, "FocusedIdString", (object)RuntimeHelpers.TypeCheck<string>(FocusedIdString));
            __builder2.AddComponentParameter(8, "EventIdString", (object)RuntimeHelpers.TypeCheck<string>(EventIdString));
            __builder2.AddComponentParameter(9, "EnterEditMode", (object)RuntimeHelpers.TypeCheck<bool>(EnterEditMode));
            // The container's handler serves navigation requests, and passing this page as the
            // receiver makes this component re-render after the callback runs.
            __builder2.AddComponentParameter(10, "OnNavigateToBrain", (object)RuntimeHelpers.TypeCheck<EventCallback<VulcanShared.NavigateToBrainEventArgs>>(EventCallback.Factory.Create<VulcanShared.NavigateToBrainEventArgs>((object)this, _norvanexContainer.HandleNavigateToBrainAsync)));
            __builder2.AddComponentParameter(11, "OnBrainPageSetupComplete", (object)RuntimeHelpers.TypeCheck<Action<IInteractionContext>>(HandleBrainPageSetupComplete));
            // These lambdas adapt the helper methods to Action<IInteractionContext> and do not
            // await anything the methods return.
            __builder2.AddComponentParameter(12, "BeginMonitoringBrainDirectory", (object)RuntimeHelpers.TypeCheck<Action<IInteractionContext>>((IInteractionContext brainPage) => { AsdvHelper.BeginMonitoringBrainPageAsync(brainPage); }));
            __builder2.AddComponentParameter(13, "StopMonitoringBrainDirectory", (object)RuntimeHelpers.TypeCheck<Action<IInteractionContext>>((IInteractionContext brainPage) => { AsdvHelper.StopMonitoringBrainPage(brainPage); }));
            __builder2.AddComponentParameter(14, "OnPlexRenderComplete", (object)RuntimeHelpers.TypeCheck<Action<IInteractionContext>>(HandlePlexRenderComplete));
            __builder2.AddComponentReferenceCapture(15, (__value) => { _brainPage = (VulcanShared.Pages.BrainView.BrainPage)__value; });
            __builder2.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(16, (__value) => { _norvanexContainer = (NorvanexContainer)__value; });
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The query string is cut off before comparing, so "brainbox?x=1" still matches. Any other
        // route clears the id, so an id from an earlier /brainbox visit is not reused.
        if (BrainIdString == null && NavigationManager.ToBaseRelativePath(NavigationManager.Uri).Split('?')[0] == "brainbox")
            _brainBoxId = await MetaBrainManager.GetMetaBrainIdAsync(ClientInfo.UserId);
        else
            _brainBoxId = null;
    }

    /// <inheritdoc />
    protected override void OnAfterRender(bool firstRender)
    {
        // The firstRender check limits the call to one time, and the null checks skip it if either
        // reference was not captured.
        if (firstRender && _norvanexContainer != null && _brainPage != null)
            _norvanexContainer.SetPageContext(_brainPage);
    }

    /// <summary>
    /// Records the render timing, marks the initial page settled and starts the helper's follow-up
    /// work without awaiting it.
    /// </summary>
    private void HandlePlexRenderComplete(IInteractionContext brainPage)
    {
        BrainOpenTiming.MarkPlexRenderComplete();
        _norvanexContainer?.NotifyInitialPageSettled();
        _ = AsdvHelper.HandlePlexRenderCompleteAsync(brainPage);
    }

    private void HandleBrainPageSetupComplete(IInteractionContext brainPage)
    {
        BrainOpenTiming.MarkSetupComplete();
        AsdvHelper.HandleBrainPageUpdatedAsync(brainPage).EnableExceptionLogging();
        _norvanexContainer?.NotifyPageCanOpenWindows();

        // A page that shows navigation with NavigationType.Call is not marked settled here;
        // HandlePlexRenderComplete marks it settled once the plex has rendered.
        if (!brainPage.ShowNav || brainPage.NavigationType != NavigationType.Call)
            _norvanexContainer?.NotifyInitialPageSettled();
        UpdateTabFromBrainContext(brainPage);
    }

    /// <summary>
    /// Returns without change when there is no brain, the window manager is not Electron-based, the
    /// window has no tab manager, or no tab matches this circuit's TabId. The tab UI is refreshed
    /// only when the name or icon actually changed.
    /// </summary>
    private void UpdateTabFromBrainContext(IInteractionContext brainPage)
    {
        if (((IBrainTabContext)brainPage).Brain == null)
            return;
        if (WindowManager is not ElectronWindowManager ewm)
            return;
        var winTabManager = ewm.GetWindowTabManager(CircuitContext.WindowId);
        if (winTabManager == null)
            return;
        var tab = winTabManager.Tabs.FirstOrDefault(t => t.Id == TabState.TabId);
        if (tab == null)
            return;
        bool changed = false;
        var brain = ((IBrainTabContext)brainPage).Brain;
        if (tab.BrainName != brain.Name)
        {
            tab.BrainName = brain.Name;
            changed = true;
        }
        // The thumbnail path depends on both the brain id and the user id of the brain's access
        // context.
        var path = BrainIconManager.GetBrainThumbnailPath(brain.Id, brain.AccessContext.UserId);
        if (tab.BrainIconSrc != path)
        {
            tab.BrainIconSrc = path;
            changed = true;
        }
        if (changed)
            winTabManager.RefreshTabsUI();
    }

    public async ValueTask DisposeAsync()
    {
        // The inner page is disposed before its container, and the null checks allow disposal
        // before any reference was captured.
        if (_brainPage != null)
            await _brainPage.DisposeAsync();
        if (_norvanexContainer != null)
            await _norvanexContainer.DisposeAsync();
    }
}
