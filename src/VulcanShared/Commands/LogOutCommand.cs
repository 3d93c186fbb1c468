using Microsoft.Extensions.DependencyInjection;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>Signs the account out; the window it runs in goes on as the local user's.</summary>
public class LogOutCommand : CommandBase
{
    public LogOutCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override string Title() => "Log Out";
    public override bool IsVisible() => InteractionManager.ServiceProvider.GetRequiredService<VulcanClientInfo>().IsLoggedIn;

    protected override Task ExecuteAsync() => InteractionManager.ServiceProvider.GetRequiredService<AccountSwitchService>()
        .SignOutAsync(InteractionManager.ServiceProvider.GetRequiredService<ICircuitContext>().WindowId);
}
