using Microsoft.Extensions.DependencyInjection;
using Orion.Shared.Middleware;
using Venus;
using VulcanShared.Model;
using VulcanShared.Services;

namespace VulcanShared.Commands;

/// <summary>Shows the user's local API key, made on first request, in the app's alert.</summary>
public class ApiKeysCommand : CommandBase
{
    public ApiKeysCommand(VulcanInteractionManager interactionManager) : base(interactionManager) { }

    public override string Title() => "API Keys...";

    protected override Task ExecuteAsync()
    {
        var services = InteractionManager.ServiceProvider;
        var key = services.GetRequiredService<IOrionClientSettings>().GetApiKey(services.GetRequiredService<VulcanClientInfo>().UserId);
        services.GetRequiredService<VenusSession>().DisplayAlert(
            $"Your local API key: {key}\nSend it as \"Authorization: Bearer {key}\" to the local API (/api) and MCP (/mcp).", "API Keys");
        return Task.CompletedTask;
    }
}
