/*
 * Formats a renderer stall report from JSON into one multi-line warning. It holds the message, the
 * report lines, focus, DOM and heap counts with uptime and location context, and a note on
 * suppressed stalls. A report that cannot be formatted is logged raw instead.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.JSInterop;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Logs a stall report submitted by a renderer's watchdog: the report lines, focus, DOM and heap figures,
/// uptime, location, visibility, window and slot, and how many earlier stalls were suppressed.
/// </summary>
public static class RendererStallLog
{
    [JSInvokable]
    [Obfuscation(Exclude = true)]
    public static void LogRendererStall(string reportJson)
    {
        try
        {
            using var document = JsonDocument.Parse(reportJson);
            var element = document.RootElement;
            // Without a string message the headline falls back to "Renderer stalled".
            var report = new StringBuilder(Str(element, "message") ?? "Renderer stalled");
            if (element.TryGetProperty("lines", out var linesElement) && linesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var line in linesElement.EnumerateArray())
                {
                    // GetString throws on any non-string element other than null, which sends the
                    // whole report to the raw fallback below.
                    report.Append("\n  ").Append(line.GetString());
                }
            }
            report.Append($"\n  focus={Str(element, "focus")}");
            report.Append($"\n  dom={Str(element, "domElements")} todoItems={Str(element, "todoItems")} heapMB={Str(element, "heapMB")} uptime={Str(element, "uptimeSec")}s");
            report.Append($" location={Str(element, "location")} visibility={Str(element, "visibility")} window={Str(element, "windowId")} slot={Str(element, "slotId")}");
            string? suppressed = Str(element, "suppressed");
            // Str returns a number's JSON text, so a count of 0 arrives as "0" and is skipped
            // along with a missing value.
            if (!string.IsNullOrEmpty(suppressed) && suppressed != "0")
            {
                report.Append($"\n  ({suppressed} earlier stall(s) not reported: rate limit)");
            }
            logger.Warn(report.ToString(), 38);
        }
        catch (Exception ex)
        {
            logger.Warn($"Renderer stall (unparsed): {reportJson}\n{ex}", 40);
        }
    }

    /// <summary>
    /// Same rules as the error log's helper: strings unquoted, missing or null as null, anything
    /// else as its raw JSON text.
    /// </summary>
    private static string? Str(JsonElement element, string name)
    {
        return !element.TryGetProperty(name, out var property) ? null : (property.ValueKind == JsonValueKind.String ? property.GetString() : (property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : property.ToString()));
    }

    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.RendererStall");
}
