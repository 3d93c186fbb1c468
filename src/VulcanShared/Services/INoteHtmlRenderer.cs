namespace VulcanShared.Services;

/// <summary>Renders a note's Delta (with its embeds' payloads) to HTML, the way the note editor shows it.</summary>
public interface INoteHtmlRenderer
{
    Task<string> ConvertDeltaToHtmlAsync(object delta, string embedPayloadsJson);
}
