using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TheBrain.Client;
using TheBrain.Client.Documentation;
using TheBrain.Core;
using TheBrain.Sys;
using Venus;
using Venus.Model;

namespace VulcanShared.Helpers;

/// <summary>
/// Builds the documents that notes are printed and exported from: their markdown, links, headings, page
/// breaks, contents rows (and the page numbers a second printing writes into them), page and PDF options.
/// </summary>
public static class NoteDocumentHelper
{
    private const string ContentsPageClass = "pdf-contents-page";

    private static readonly Regex ContentsPageRx = new(
        "<span class=\"" + ContentsPageClass + "\" data-heading=\"([^\"]*)\">[^<]*</span>", RegexOptions.Compiled);

    private static readonly Regex HeadingRx = new(@"<h([1-6])\b([^>]*)>(.*?)</h\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex IdRx = new(@"\bid=""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TagRx = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex ThoughtLinkRx = new(@"href=""brain://[^/""]*/([0-9a-fA-F-]{36})/([0-9a-fA-F-]{36})/?""", RegexOptions.Compiled);
    private static readonly Regex RuleRx = new(@"<hr\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CommandCharactersRx = new(@"[\uE000-\uF8FF]", RegexOptions.Compiled);
    private static readonly Regex VideoRx = new(@"youtube\.com|youtu\.be|vimeo\.com", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The notes of the thoughts, one after another.</summary>
    public static async Task<NoteMarkdown> BuildMarkdownAsync(BrainContext brainContext, BrainSettings settings,
        IEnumerable<Guid> thoughtIds, NoteDocumentOptions options, ILocalizer localizer)
    {
        var notes = new List<string>();
        foreach (var thoughtId in thoughtIds)
            notes.Add((await brainContext.GetNoteMarkdownAsync(thoughtId)).Trim());
        return new NoteMarkdown(string.Join("\n\n", notes.Where(note => note.Length > 0)));
    }

    /// <summary>Where the asset server serves a brain's note images.</summary>
    public static string NotesImageRequestPrefix(string resourcePrefix, Guid brainId) =>
        $"{resourcePrefix?.TrimEnd('/')}/notes-image-request/{brainId}/";

    /// <summary>What the renderer shows for each embed of the note: an image, or a video (as a link when the
    /// brain doesn't show video embeds).</summary>
    public static Task<string> GetEmbedPayloadsAsync(BrainContext brainContext, IReadOnlyList<string> sources, Guid thoughtId,
        string imagePrefix, bool showVideoEmbeds) =>
        Task.FromResult(JsonSerializer.Serialize(sources.Distinct().ToDictionary(source => source, source => new
        {
            url = source,
            kind = !VideoRx.IsMatch(source) ? "image" : showVideoEmbeds ? "video" : "link"
        })));

    /// <summary>Links to thoughts (brain://host/brainId/thoughtId) become addresses a reader of the document can
    /// open: the web client's when known, else the brain link host's; <paramref name="absolute"/> false keeps them.</summary>
    public static string WithDocumentLinks(string html, Guid brainId, NoteDocumentOptions options, bool absolute)
    {
        var baseUrl = options.FrontEndBaseUrl?.TrimEnd('/') ?? (options.RemoteHost == null ? null : "https://" + options.RemoteHost);
        return !absolute || baseUrl == null ? html
            : ThoughtLinkRx.Replace(html, match => $"href=\"{baseUrl}/{match.Groups[1].Value}/{match.Groups[2].Value}\"");
    }

    /// <summary>Drops the private-use characters the editor puts in text for its inline commands.</summary>
    public static string StripCommandCharacters(string html) => CommandCharactersRx.Replace(html, "");

    /// <summary>A horizontal rule of a note starts a new printed page.</summary>
    public static string WithPageBreaks(string html) =>
        RuleRx.Replace(html, "<div class=\"page-break\" style=\"break-before: page; page-break-before: always\"></div>");

    /// <summary>The document's headings in order, each with its own id or one made from its text.</summary>
    public static List<HeadingInfo> ExtractHeadings(string html)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var headings = new List<HeadingInfo>();
        foreach (Match match in HeadingRx.Matches(html))
        {
            var text = WebUtility.HtmlDecode(TagRx.Replace(match.Groups[3].Value, "")).Trim();
            var id = IdRx.Match(match.Groups[2].Value) is { Success: true } own ? own.Groups[1].Value : Slug(text);
            for (var n = 2; !used.Add(id); n++) id = $"{Slug(text)}-{n}";
            headings.Add(new HeadingInfo(int.Parse(match.Groups[1].Value), text, id));
        }
        return headings;
    }

    /// <summary>Gives each heading that has no id the id of its <see cref="ExtractHeadings"/> entry.</summary>
    public static string EnsureHeadingIds(string html, List<HeadingInfo> headings)
    {
        var index = 0;
        return HeadingRx.Replace(html, match =>
        {
            var heading = index < headings.Count ? headings[index++] : null;
            return heading == null || IdRx.IsMatch(match.Groups[2].Value) ? match.Value
                : $"<h{match.Groups[1].Value} id=\"{WebUtility.HtmlEncode(heading.Id)}\"{match.Groups[2].Value}>{match.Groups[3].Value}</h{match.Groups[1].Value}>";
        });
    }

    private static string Slug(string text)
    {
        var slug = new StringBuilder();
        foreach (var c in text.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) slug.Append(c);
            else if (slug.Length > 0 && slug[^1] != '-') slug.Append('-');
        return slug.Length == 0 ? "heading" : slug.ToString().TrimEnd('-');
    }

    /// <summary>The printable page: the layout's colours, spacing, fonts and image scale around the document.</summary>
    public static string WrapPage(string html, string title, NotePageLayout layout)
    {
        var theme = layout.Theme;
        var fonts = string.Concat((layout.CustomFontFamilies ?? Array.Empty<string>()).Select(family =>
            $"<link rel=\"stylesheet\" href=\"https://fonts.googleapis.com/css2?family={Uri.EscapeDataString(family)}\">"));
        return "<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"UTF-8\">\n<title>" + WebUtility.HtmlEncode(title) + "</title>\n" + fonts +
            "<style>\n" +
            $"body {{ background: {theme.BackgroundColor}; color: {theme.TextColor}; margin: 0; }}\n" +
            $".document-preview {{ line-height: {layout.LineHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)}; }}\n" +
            $".document-preview p {{ margin: 0 0 {layout.LineGap.ToString(System.Globalization.CultureInfo.InvariantCulture)}em; }}\n" +
            $".document-preview a {{ color: {theme.LinkColor}; }}\n" +
            $".document-preview img {{ max-width: 100%; zoom: {layout.ImageScale.ToString(System.Globalization.CultureInfo.InvariantCulture)}; }}\n" +
            (layout.EmbedSideBars ? "" : ".document-preview .embed-sidebar { display: none; }\n") +
            ".pdf-contents-row { display: flex; }\n.pdf-contents-page { margin-left: auto; padding-left: 1em; }\n" +
            "</style>\n</head>\n<body>\n<div class=\"document-preview\">\n" + html + "\n</div>\n</body>\n</html>";
    }

    /// <summary>The PDF options of a page laid out so, with its bookmarks and page numbers.</summary>
    public static NoteExportOptions PdfOptions(NotePageLayout layout, List<HeadingInfo> bookmarks, PageNumberLocation pageNumberLocation) => new()
    {
        PageSize = layout.PageSize,
        MarginTop = layout.MarginInches,
        MarginRight = layout.MarginInches,
        MarginBottom = layout.MarginInches,
        MarginLeft = layout.MarginInches,
        PrintBackground = true,
        BackgroundColor = layout.Theme.BackgroundColor,
        TextColor = layout.Theme.TextColor,
        FontFamily = layout.CustomFontFamilies?.FirstOrDefault(),
        PageNumberLocation = pageNumberLocation,
        GenerateBookmarks = bookmarks.Count > 0,
        Headings = bookmarks
    };

    /// <summary>A contents row: the entry, then a space for the page its heading lands on.</summary>
    public static string ContentsEntry(string content, string headingId) =>
        $"<span class=\"pdf-contents-row\">{content}<span class=\"{ContentsPageClass}\" data-heading=\"{WebUtility.HtmlEncode(headingId)}\"></span></span>";

    /// <summary>Whether the document has contents rows waiting for page numbers.</summary>
    public static bool HasContentsPageSpaces(string html) =>
        html != null && html.Contains("class=\"" + ContentsPageClass + "\"", StringComparison.Ordinal);

    /// <summary>Writes each heading's page (by heading id) into its contents rows.</summary>
    public static string WithContentsPages(string html, Dictionary<string, int> headingPages) =>
        ContentsPageRx.Replace(html, match =>
        {
            var id = WebUtility.HtmlDecode(match.Groups[1].Value);
            var page = headingPages.TryGetValue(id, out var number) ? number.ToString() : "";
            return $"<span class=\"{ContentsPageClass}\" data-heading=\"{match.Groups[1].Value}\">{page}</span>";
        });
}

/// <summary>The markdown of a document of notes.</summary>
public sealed record NoteMarkdown(string Markdown);
