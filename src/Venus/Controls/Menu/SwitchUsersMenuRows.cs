using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using TheBrain.Client.Model;
using VulcanShared.Model;
using VulcanShared.Services;

namespace Venus.Controls.Menu;

/// <summary>The toolbar menu's account rows: the accounts on this device (the local user), the current one checked; a click switches to it.</summary>
public static class SwitchUsersMenuRows
{
    public static RenderFragment MenuFragment(VulcanInteractionManager interactionManager, Action close) => builder =>
    {
        var clientInfo = interactionManager.ServiceProvider.GetRequiredService<VulcanClientInfo>();
        var rows = new List<(Guid UserId, string Label)> { (Account.LOCAL_USER_ID, "Local") };
        if (clientInfo.IsLoggedIn)
            rows.Insert(0, (clientInfo.UserId, clientInfo.Account?.Username ?? clientInfo.UserId.ToString()));
        foreach (var (userId, label) in rows)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", userId == clientInfo.UserId ? "menu-item checked" : "menu-item");
            builder.AddAttribute(2, "onclick", (Func<Task>)(async () =>
            {
                close();
                await interactionManager.ServiceProvider.GetRequiredService<AccountSwitchService>()
                    .SwitchFromUISelectionAsync((IWindowTabManager)interactionManager.WindowTabManager, new SwitchTarget(userId));
            }));
            builder.AddContent(3, label);
            builder.CloseElement();
        }
    };
}
