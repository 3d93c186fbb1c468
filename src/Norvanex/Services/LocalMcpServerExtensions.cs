using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;

namespace Norvanex.Services;

/// <summary>The local MCP server (Model Context Protocol, at /mcp): the App Control operations as tools, behind the local API key.</summary>
public static class LocalMcpServerExtensions
{
    public static IServiceCollection AddLocalMcpServer(this IServiceCollection services, Version version)
    {
        services.AddHttpContextAccessor();
        services.AddMcpServer(options => options.ServerInfo = new Implementation { Name = "TheBrain Local", Version = version.ToString() })
            .WithHttpTransport(options => options.Stateless = true)
            .WithTools<AppControlMcpTools>();
        return services;
    }

    public static IEndpointConventionBuilder MapLocalMcpServer(this WebApplication app)
        => app.MapMcp("/mcp").RequireAuthorization();
}
