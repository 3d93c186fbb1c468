/*
 * Turns a JSON error report sent from a renderer into one multi-line error log entry. The entry
 * holds a headline with kind, message and repeat count, a context line, an optional source
 * position and the stack.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.JSInterop;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Logs JS errors and unhandled rejections forwarded by a renderer, with their location, visibility,
/// window and slot context.
/// </summary>
public static class RendererErrorLog
{
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public static void LogJsError(string errorJson)
    {
        try
        {
            // Any failure here or below falls to the catch, which logs the raw text instead of
            // losing the report. Examples are malformed JSON or a repeats value that is not an
            // Int32.
            using var document = JsonDocument.Parse(errorJson);
            var element = document.RootElement;
            string? kind = Str(element, "type") ?? "unknown";
            string message = Str(element, "message") ?? "";
            string location = Str(element, "location") ?? "";
            string? source = Str(element, "source");
            string? stack = Str(element, "stack");
            int repeats = element.TryGetProperty("repeats", out var repeatsElement) && repeatsElement.ValueKind == JsonValueKind.Number ? repeatsElement.GetInt32() : 0;
            string report = $"Renderer {kind}: {message}";
            // A repeats of 0 or 1 adds nothing, so only batched duplicates are marked.
            if (repeats > 1)
            {
                report += $" (repeated {repeats}x since last report)";
            }
            report += $"\n  location={location} visibility={Str(element, "visibility")} window={Str(element, "windowId")} slot={Str(element, "slotId")}";
            if (!string.IsNullOrEmpty(source))
            {
                report += $"\n  source={source}:{Str(element, "lineno")}:{Str(element, "colno")}";
            }
            if (!string.IsNullOrEmpty(stack))
            {
                report += "\n" + stack;
            }
            logger.Error(report, 43);
        }
        catch (Exception ex)
        {
            logger.Error($"Renderer error (unparsed): {errorJson}\n{ex}", 45);
        }
    }

    /// <summary>
    /// Strings come back unquoted and missing or null properties as null. Other values come back as
    /// their JSON text, so lineno 12 prints as "12" and an object prints as its raw JSON.
    /// </summary>
    private static string? Str(JsonElement element, string name)
    {
        return !element.TryGetProperty(name, out var property) ? null : (property.ValueKind == JsonValueKind.String ? property.GetString() : (property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : property.ToString()));
    }

    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.RendererError");
}
