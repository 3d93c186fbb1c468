using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Norvanex.Services;
using TheBrain.Sys.Logging;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Turns a note's Delta into an HTML page by handing it to the note renderer page
/// served by the asset server, through a host hook.
/// </summary>
public sealed class ElectronNoteHtmlRenderer : INoteHtmlRenderer
{
    private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.Services.ElectronNoteHtmlRenderer");

    /// <summary>
    /// The host may take up to 90 seconds to render a note.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

    /// <inheritdoc/>
    public async Task<string> ConvertDeltaToHtmlAsync(object delta, string embedPayloadsJson)
    {
        var baseUrl = AssetServerHost.BaseUrl;
        // The method throws before any temp file is written, so there is nothing to clean up.
        if (string.IsNullOrEmpty(baseUrl))
        {
            throw new InvalidOperationException(
                "The asset server that serves the note renderer page isn't running.");
        }

        // The request carries the note's Delta and embed payloads and travels via a temp file.
        var inputPath = Path.Combine(Path.GetTempPath(),
            $"thebrain-note-delta-{Guid.NewGuid():N}.json");
        var requestJson = JsonSerializer.Serialize(new
        {
            pageUrl = baseUrl + "/note-renderer.html",
            delta,
            embedPayloadsJson
        });
        // The request is written as UTF-8 without a BOM.
        await File.WriteAllTextAsync(inputPath, requestJson, new UTF8Encoding(false));

        // Declared outside the try so that finally can see the HTML path.
        NoteHtmlResult result = null;
        try
        {
            result = await HostHookHelper.CallAsync<NoteHtmlResult>(
                "note-html", Timeout, Logger, inputPath);

            // A null reply, a failure, or a missing path all throw. The input file is still
            // deleted in finally.
            if (result == null || !result.Success || string.IsNullOrEmpty(result.HtmlFilePath))
            {
                throw new InvalidOperationException(
                    $"The note renderer couldn't make the HTML: {result?.Error ?? "no reply"}.");
            }

            return await File.ReadAllTextAsync(result.HtmlFilePath);
        }
        finally
        {
            // Runs on success and on failure, so neither temp file is left behind.
            ElectronPdfExporter.TryDeleteTempFile(inputPath);
            // The produced HTML file is deleted once it has been read.
            if (!string.IsNullOrEmpty(result?.HtmlFilePath))
            {
                ElectronPdfExporter.TryDeleteTempFile(result.HtmlFilePath);
            }
        }
    }

    private sealed class NoteHtmlResult
    {
        public bool Success { get; set; }
        public string HtmlFilePath { get; set; }
        public string Error { get; set; }
    }
}
