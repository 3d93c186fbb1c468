/*
 * Middleware that passes a request on only when its path starts with the /api or /mcp segment, its
 * User-Agent contains "Electron", or it asks for a WebSocket upgrade; anything else gets a 403 and
 * a text hint.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Norvanex.Services
{
    public class ElectronOnlyMiddleware
    {
        readonly RequestDelegate _next;
        const string ApiPrefix = "/api";
        const string McpPath = "/mcp";

        public ElectronOnlyMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // StartsWithSegments matches whole segments, ignoring case, so "/API/brains" passes
            // but "/apix" does not.
            if (context.Request.Path.StartsWithSegments(ApiPrefix, StringComparison.OrdinalIgnoreCase)
             || context.Request.Path.StartsWithSegments(McpPath, StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            var ua = context.Request.Headers.UserAgent.ToString();
            // This is a case-insensitive substring match, so a missing header fails it.
            if (ua.Contains("Electron", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // The raw Upgrade header counts only when it equals "websocket", ignoring case.
            if (context.WebSockets.IsWebSocketRequest || string.Equals(context.Request.Headers.Upgrade, "websocket", StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            // _next is not called, so the pipeline stops here.
            context.Response.StatusCode = 403;
            await context.Response.WriteAsync("To use the WelreLio API, make requests to /api (e.g. /api/brains). An API key is required via the Authorization header.");
        }
    }
}
