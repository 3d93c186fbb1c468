using Deku.Services;
using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>Goes back (or forward) in the tab's page history, while it has a page that way.</summary>
public class NavigateHistoryCommand : CommandBase
{
    private readonly bool _forward;

    public NavigateHistoryCommand(VulcanInteractionManager interactionManager, bool forward) : base(interactionManager) => _forward = forward;

    private PageHistory? History => InteractionManager.ServiceProvider.GetService<PageHistory>();

    public override string Title() => _forward ? "Forward" : "Back";
    public override bool CanExecute() => History is { } history && (_forward ? history.CanGoForward() : history.CanGoBack());

    protected override Task ExecuteAsync()
    {
        if (_forward) History!.GoForward();
        else History!.GoBack();
        return Task.CompletedTask;
    }
}
