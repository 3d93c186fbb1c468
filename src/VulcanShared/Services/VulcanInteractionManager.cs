using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client;
using TheBrain.Core;
using Venus.CommandManager;
using Venus.Services;
using VulcanShared.Controls.Dialogs;
using VulcanShared.Pages;
using VulcanShared.Pages.BrainView;

namespace VulcanShared.Services;

/// <summary>What commands act on in a container: its page, the brain and selections the page shows, and the circuit's services.</summary>
public class VulcanInteractionManager : InteractionManager
{
    private readonly IServiceProvider _services;

    public VulcanInteractionManager(IServiceProvider serviceProvider) : base(serviceProvider)
    {
        _services = serviceProvider;
        ActiveBrainDialogs = serviceProvider.GetService<ActiveBrainDialogs>();
    }

    public IPageContext? PageContext { get; private set; }
    public ExtendedBrainInfo? SelectedRemoteBrain { get; private set; }

    public void Initialize(IPageContext pageContext, ExtendedBrainInfo? selectedBrain = null)
    {
        PageContext = pageContext;
        SelectedRemoteBrain = selectedBrain;
    }

    public IInteractionContext? InteractionContext => PageContext as IInteractionContext;
    public BrainContext? BrainContext => (PageContext as IBrainTabContext)?.BrainContext;
    public List<Thought> SelectedThoughts => InteractionContext?.SelectedThoughts ?? new();
    public FocusManager? FocusManager => _services.GetService<FocusManager>();
    // Taken with the circuit: the app state asks for it after the circuit may have closed.
    public ActiveBrainDialogs? ActiveBrainDialogs { get; }
    public GeneralBrainDialogs GeneralBrainDialogs => _services.GetRequiredService<GeneralBrainDialogs>();
    public IWindowTabManager? WindowTabManager => _services.GetService<IWindowTabManagerAccessor>()?.WindowTabManager;

    /// <summary>Makes the thought the active thought of the brain page.</summary>
    public Task DisplayThoughtInteractivelyAsync(Guid thoughtId, bool userInitiated)
    {
        var brain = (PageContext as IBrainTabContext)?.Brain;
        if (brain == null || WindowTabManager == null) return Task.CompletedTask;
        return WindowTabManager.NavigateAndUpdateTabsAsync($"/brain/{brain.Id}/{thoughtId}", true, true);
    }
}

/// <summary>The brain dialogs open in a page.</summary>
public class ActiveBrainDialogs
{
    public bool IsBrainBoxDialogShowing { get; set; }
}
