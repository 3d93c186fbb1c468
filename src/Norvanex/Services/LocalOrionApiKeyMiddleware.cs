using Microsoft.AspNetCore.Http;
using Orion.Shared.Middleware;

namespace Norvanex.Services;

/// <summary>
/// Refuses (401) every /api and /mcp request that does not carry a local API key ("Authorization: Bearer {key}").
/// The Swagger pages and documents under /api, and the E2E API (gated by its own key), need none.
/// </summary>
public class LocalOrionApiKeyMiddleware
{
    private readonly RequestDelegate _next;

    public LocalOrionApiKeyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IOrionClientSettings clientSettings)
    {
        if (NeedsKey(context.Request.Path)
            && (ReadApiKey(context.Request) is not { } key || clientSettings.FindUserIdByApiKey(key) == null))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsync("A valid local API key is required in the Authorization header (\"Bearer {key}\"). "
                                              + "Find your key in the desktop app under Account > API Keys...");
            return;
        }

        await _next(context);
    }

    private static bool NeedsKey(PathString path)
    {
        if (path.StartsWithSegments("/mcp", StringComparison.OrdinalIgnoreCase))
            return true;
        return path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
               && !path.StartsWithSegments("/api/e2e", StringComparison.OrdinalIgnoreCase)
               && path.Value!.TrimEnd('/').Length > "/api".Length
               && !Path.HasExtension(path.Value);
    }

    internal static string? ReadApiKey(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            header = header["Bearer ".Length..];
        return string.IsNullOrWhiteSpace(header) ? null : header.Trim();
    }
}
