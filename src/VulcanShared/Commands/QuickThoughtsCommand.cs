using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>Opens Quick Thoughts, the page for noting a new thought, in a tab.</summary>
public class QuickThoughtsCommand : CommandBase
{
    public QuickThoughtsCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override string Title() => "Quick Thoughts";
    public override bool CanExecute() => InteractionManager.WindowTabManager != null;

    protected override Task ExecuteAsync() => InteractionManager.WindowTabManager!.NavigateAndUpdateTabsAsync("/new-note", false, true);
}
