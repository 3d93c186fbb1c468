using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>Opens the BrainBox (the inbox of captured files and thoughts) in the current tab.</summary>
public class BrainBoxCommand : CommandBase
{
    public BrainBoxCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override string Title() => "BrainBox";
    public override bool CanExecute() => InteractionManager.WindowTabManager != null;

    protected override Task ExecuteAsync() => InteractionManager.WindowTabManager!.NavigateAndUpdateTabsAsync("/brainbox", false, true);
}
