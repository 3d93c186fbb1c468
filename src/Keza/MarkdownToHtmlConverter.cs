using System.Text.RegularExpressions;
using Keza.View;
using VulcanShared.Services;

namespace Keza;

/// <summary>The HTML of a note and the custom font families its text asks for.</summary>
public sealed record MarkdownHtmlResult(string? Html, IReadOnlyList<string> CustomFontFamilies);

/// <summary>
/// Turns a note's markdown into the note editor's Delta (block formats, links, emphasis, images) and has a
/// renderer make its HTML, the way the note pane shows it.
/// </summary>
public sealed class MarkdownToHtmlConverter
{
    private static readonly Regex InlineRx = new(@"!\[([^\]]*)\]\(([^)\s]+)\)|\[([^\]]+)\]\(([^)\s]+)\)|\*\*(.+?)\*\*|\*(.+?)\*|`([^`]+)`", RegexOptions.Compiled);
    private static readonly Regex BlockRx = new(@"^(?:(#{1,6}) |([-*+]) |(\d+)\. |(> ))?(.*)$", RegexOptions.Compiled);
    private static readonly Regex FontRx = new(@"font-family:\s*'?([^;'""]+)", RegexOptions.Compiled);

    private readonly INoteHtmlRenderer _renderer;

    private MarkdownToHtmlConverter(INoteHtmlRenderer renderer) => _renderer = renderer;

    public static MarkdownToHtmlConverter WithRenderer(INoteHtmlRenderer renderer) => new(renderer);

    /// <summary>
    /// Image paths under <paramref name="localImagePath"/> are served under <paramref name="imageUrlPrefix"/>;
    /// <paramref name="embedPayloads"/> is handed the embeds' sources and answers their payloads as JSON.
    /// </summary>
    public async Task<MarkdownHtmlResult> ConvertMarkdownToHtmlWithFonts(string markdown, string? baseUrl, string? css,
        string localImagePath, string imageUrlPrefix, MarkdownMode mode, Func<IReadOnlyList<string>, Task<string>>? embedPayloads = null)
    {
        var ops = new List<object>();
        var sources = new List<string>();
        foreach (var line in (markdown ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var block = BlockRx.Match(line);
            if (line.Trim() is "---" or "***")
            {
                ops.Add(new { insert = new { divider = true } });
                ops.Add(new { insert = "\n" });
                continue;
            }
            Inline(block.Groups[5].Value, ops, sources, localImagePath, imageUrlPrefix);
            object? attributes = block.Groups[1].Success ? new { header = block.Groups[1].Length }
                : block.Groups[2].Success ? new { list = "bullet" }
                : block.Groups[3].Success ? new { list = "ordered" }
                : block.Groups[4].Success ? new { blockquote = true } : null;
            ops.Add(attributes == null ? new { insert = "\n" } : new { insert = "\n", attributes });
        }

        var payloads = embedPayloads == null || sources.Count == 0 ? "{}" : await embedPayloads(sources);
        var html = await _renderer.ConvertDeltaToHtmlAsync(new { ops }, payloads);
        var fonts = FontRx.Matches(html ?? "").Select(m => m.Groups[1].Value.Trim()).Distinct().ToList();
        return new MarkdownHtmlResult(html, fonts);
    }

    private static void Inline(string text, List<object> ops, List<string> sources, string localImagePath, string imageUrlPrefix)
    {
        var at = 0;
        foreach (Match m in InlineRx.Matches(text))
        {
            if (m.Index > at) ops.Add(new { insert = text[at..m.Index] });
            if (m.Groups[2].Success)
            {
                var source = m.Groups[2].Value.StartsWith(localImagePath, StringComparison.Ordinal)
                    ? imageUrlPrefix + m.Groups[2].Value[localImagePath.Length..] : m.Groups[2].Value;
                sources.Add(source);
                ops.Add(new { insert = new { image = source }, attributes = new { alt = m.Groups[1].Value } });
            }
            else if (m.Groups[4].Success) ops.Add(new { insert = m.Groups[3].Value, attributes = new { link = m.Groups[4].Value } });
            else if (m.Groups[5].Success) ops.Add(new { insert = m.Groups[5].Value, attributes = new { bold = true } });
            else if (m.Groups[6].Success) ops.Add(new { insert = m.Groups[6].Value, attributes = new { italic = true } });
            else ops.Add(new { insert = m.Groups[7].Value, attributes = new { code = true } });
            at = m.Index + m.Length;
        }
        if (at < text.Length) ops.Add(new { insert = text[at..] });
    }
}
