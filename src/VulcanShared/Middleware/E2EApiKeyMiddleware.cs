using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace VulcanShared.Middleware;

/// <summary>
/// Gates the E2E API (/api/e2e, /e2e): a request must carry the X-E2E-API-Key header with the key set in the
/// "E2EApiKey" setting (or environment variable). Without that setting the E2E API is off (404).
/// </summary>
public class E2EApiKeyMiddleware
{
    public const string HeaderName = "X-E2E-API-Key";
    private readonly RequestDelegate _next;

    public E2EApiKeyMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IConfiguration configuration)
    {
        var path = context.Request.Path;
        if (!path.StartsWithSegments("/api/e2e", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWithSegments("/e2e", StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        var expected = configuration["E2EApiKey"];
        if (string.IsNullOrEmpty(expected))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        if (context.Request.Headers[HeaderName].ToString() != expected)
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsync($"The {HeaderName} header is missing or wrong.");
            return;
        }

        await _next(context);
    }
}
