using Keza;
using Keza.View;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TheBrain.Client;
using TheBrain.Client.Documentation;
using TheBrain.Core;
using TheBrain.Core.Response;
using TheBrain.Sys;
using TheBrain.Sys.Logging;
using UglyToad.PdfPig;
using Venus.Model;
using VulcanShared;
using VulcanShared.Helpers;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;

namespace Norvanex.Services;

/// <summary>
/// Makes the printable guide of the Help Brain as a PDF, by making the HTML of its note - the note's own
/// markdown goes through the same steps the note pane applies, the inline Heading Commands strings Keza
/// contributes are stripped, page breaks become real page breaks, every heading gets the Id its bookmarks
/// name so the Contents can jump to it, the print theme's colors for that printed page are set and no
/// side bars are drawn - and printing that HTML through Electron.
/// </summary>
public sealed class HelpBrainGuidePdfMaker
{
    private readonly ElectronPdfExporter _pdfExporter;
    private readonly IClientLogic _clientLogic;
    private readonly VulcanClientInfo _clientInfo;
    private readonly VulcanConfiguration _configuration;
    private readonly ILocalizer _localizer;

    private const double GuideImageScale = 0.75;
    private const string GuideStyle =
        "<style>\n" +
        ".document-preview ul > li.guide-toc-entry, .document-preview li.guide-toc-entry[data-list=\"bullet\"] { list-style: none; }\n" +
        ".document-preview li.guide-toc-entry[data-list=\"bullet\"] > .ql-ui { display: none; }\n" +
        ".document-preview li.guide-toc-level-1 > .pdf-contents-row { font-weight: 600; margin-top: 0.5em; }\n" +
        ".document-preview h1, .document-preview h2, .document-preview h3, .document-preview h4 { break-after: avoid; page-break-after: avoid; }\n" +
        ".document-preview table { break-inside: avoid; }\n" +
        "</style>";

    private static readonly ILogger Logger = LogManager.GetLogger(typeof(HelpBrainGuidePdfMaker));

    private static readonly Regex HeadingIdRx = new(@"(<h[1-6]\b[^>]*?)\s+id=""[^""]*""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex NumberedHeadingRx = new(@"^(\d+(?:\.\d+)*) ", RegexOptions.Compiled);
    private static readonly HashSet<string> UnbookmarkedHeadings = new(StringComparer.Ordinal)
    {
        "Overview",
        "Related Topics"
    };

    private static readonly Regex ListItemRx = new(@"<li\b([^>]*)>((?:(?!<li\b|</li>|<ol\b|<ul\b).)*)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex ListMarkerRx = new(@"^\s*<span class=""ql-ui""[^>]*>\s*</span>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HrefRx = new(@"\bhref=""[^""]*""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TargetRx = new(@"\s+target=""[^""]*""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ClassRx = new(@"\bclass=""([^""]*)""", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TagRx = new(@"<[^>]+>", RegexOptions.Compiled);

    private static readonly TimeSpan ImageWait = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromMinutes(3);

    private static readonly Regex LeadingImageParagraphRx = new("^\\s*<p[^>]*>\\s*<img[^>]*>\\s*</p>", RegexOptions.IgnoreCase);

    public HelpBrainGuidePdfMaker(ElectronPdfExporter pdfExporter, IClientLogic clientLogic, VulcanClientInfo clientInfo, VulcanConfiguration configuration, ILocalizer localizer)
    {
        _pdfExporter = pdfExporter;
        _clientLogic = clientLogic;
        _clientInfo = clientInfo;
        _configuration = configuration;
        _localizer = localizer;
    }

    private async Task<string> GetFrontEndBaseUrlAsync(Guid userId)
    {
        var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);
        var getResponse = await connector.GetFrontEndBaseUrlAsync();

        return getResponse.IsSuccess() && !string.IsNullOrEmpty(getResponse.Item) ? getResponse.Item : null;
    }

    /// <summary>
    /// Makes the guide's PDF from the note of the given Help Brain file, titled with the file's title.
    /// </summary>
    public async Task<byte[]> MakeAsync(BrainContext brainContext, HelpBrainFile pdf, CancellationToken cancellationToken)
    {
        var title = pdf.Title;
        var totalTimer = Stopwatch.StartNew();
        var brainSettings = brainContext.GetBrainDefaultSettings();

        var frontEndBaseUrl = await GetFrontEndBaseUrlAsync(brainContext.Brain.UserId);

        var options = new NoteDocumentOptions
        {
            FrontEndBaseUrl = frontEndBaseUrl,
            RemoteHost = frontEndBaseUrl == null ? await _clientInfo.GetBrainThoughtLinkRemoteHostAsync() : null
        };

        var markdown = await NoteDocumentHelper.BuildMarkdownAsync(brainContext, brainSettings, new[] { pdf.ThoughtId }, options, _localizer);

        var imagePrefix = NoteDocumentHelper.NotesImageRequestPrefix(_configuration.ResourcePrefix, brainContext.BrainId);

        var markdownResult = await MarkdownToHtmlConverter.WithRenderer(new ElectronNoteHtmlRenderer()).ConvertMarkdownToHtmlWithFonts(
            markdown.Markdown,
            null,
            null,
            ".data/md-images/",
            imagePrefix,
            MarkdownMode.GitHubFlavoredMarkdown,
            embedPayloads: sources => NoteDocumentHelper.GetEmbedPayloadsAsync(brainContext, sources, pdf.ThoughtId, imagePrefix, brainSettings.ShowVideoEmbedsInNotes));

        if(string.IsNullOrEmpty(markdownResult.Html))
        {
            throw new InvalidOperationException("The guide's note couldn't be turned into HTML.");
        }

        cancellationToken.ThrowIfCancellationRequested();

        var html = markdownResult.Html;
        html = NoteDocumentHelper.WithDocumentLinks(html, brainContext.BrainId, options, true);

        html = HeadingIdRx.Replace(WithTitle(NoteDocumentHelper.WithPageBreaks(NoteDocumentHelper.StripCommandCharacters(html)), title), "$1");

        // The headings are parsed after the title is prepended.
        var headings = NoteDocumentHelper.ExtractHeadings(html);
        html = GuideStyle + NoteDocumentHelper.EnsureHeadingIds(html, headings);

        var bookmarks = Bookmarks(headings);

        var theme = (ContentAreaController.GetContentTheme(brainSettings)).Clone();

        theme.ModifyColorsForPrint();

        var layout = new NotePageLayout
        {
            Theme = theme,
            LineHeight = brainSettings.NotesLineHeight,
            LineGap = brainSettings.NotesLineGap,
            CustomFontFamilies = markdownResult.CustomFontFamilies,
            EmbedSideBars = false,
            PageSize = "Letter",
            MarginInches = GuideImageScale,
            ImageScale = GuideImageScale
        };

        var pageHtml = NoteDocumentHelper.WrapPage(WithContentsEntries(html, headings), title, layout);

        var exportOptions = NoteDocumentHelper.PdfOptions(layout, bookmarks, PageNumberLocation.BottomCenter);

        var bytes = await _pdfExporter.RenderPdfAsync(pageHtml, exportOptions, null, ImageWait, PrintTimeout);

        if(bytes == null || bytes.Length == 0)
        {
            throw new InvalidOperationException("Electron couldn't print the guide to a PDF.");
        }

        Logger.Info(
            LogMessage.Create($"Made the printable guide's PDF: {bytes.Length} bytes, {bookmarks.Count} bookmarks, in {totalTimer.ElapsedMilliseconds}ms"));

        var blankPages = BlankPages(bytes);

        if(blankPages.Count > 0)
        {
            Logger.Warn(LogMessage.Create(
                "The printable guide's PDF has pages that show nothing but their number: " + string.Join(", ", blankPages)));
        }

        return bytes;
    }

    // A page with no letters but digits and no images shows nothing but its number; this only reports such pages.
    private static List<int> BlankPages(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);

        var blanks = new List<int>();

        foreach(var page in document.GetPages())
        {
            var hasLetters = page.Letters.Any(letter => !string.IsNullOrWhiteSpace(letter.Value) && !char.IsDigit(letter.Value[0]));

            if(!hasLetters && !page.GetImages().Any())
            {
                blanks.Add(page.Number);
            }
        }

        return blanks;
    }

    // Keza numbers the note's headings the same way the template's numbered list does, so its own
    // numbering decides whether a heading belongs to the numbered guide or not, and which level it is.
    private static List<HeadingInfo> Bookmarks(List<HeadingInfo> headings)
    {
        var bookmarks = new List<HeadingInfo>();
        var chapterLevel = 0;

        foreach(var heading in headings)
        {
            var match = NumberedHeadingRx.Match(heading.Text);
            int level;

            if(heading.Level == 1 && match.Success)
            {
                // A nested number's own depth says how deep the bookmark is, not the markdown's level,
                // which restarts at each template section under the same chapter.
                chapterLevel = match.Groups[1].Value.Count(character => character == '.') + 1;
                level = chapterLevel;
            }
            else if(chapterLevel == 0)
            {
                // Before the guide's first chapter, headings stay at the top level.
                level = 1;
            }
            else
            {
                if(UnbookmarkedHeadings.Contains(heading.Text))
                {
                    continue;
                }

                level = Math.Min(6, chapterLevel + heading.Level - 1);
            }

            bookmarks.Add(new HeadingInfo(level, heading.Text, heading.Id) { IncludeInBookmarks = heading.IncludeInBookmarks });
        }

        return bookmarks;
    }

    // Marks the Contents' list items that name a numbered chapter as guide entries and points their links
    // at that chapter's heading.
    private static string WithContentsEntries(string html, List<HeadingInfo> headings)
    {
        var roots = headings.Where(heading => heading.Level == 1 && NumberedHeadingRx.IsMatch(heading.Text)).ToList();

        if(roots.Count == 0)
        {
            return html;
        }

        var firstEntry = html.IndexOf("id=\"" + roots[0].Id + "\"", StringComparison.Ordinal);

        if(firstEntry < 0)
        {
            return html;
        }

        var byText = new Dictionary<string, HeadingInfo>(StringComparer.Ordinal);

        foreach(var root in roots)
        {
            byText.TryAdd(root.Text, root);
            byText.TryAdd(NumberedHeadingRx.Replace(root.Text, ""), root);
        }

        var listStart = html[..firstEntry];

        var listEnd = ListItemRx.Replace(listStart, item =>
        {
            var text = WebUtility.HtmlDecode(TagRx.Replace(item.Groups[2].Value, "")).Trim();

            if(!byText.TryGetValue(text, out var heading))
            {
                return item.Value;
            }

            var classes = text == heading.Text
                ? $"guide-toc-entry guide-toc-level-{NumberedHeadingRx.Match(heading.Text).Groups[1].Value.Count(character => character == '.') + 1}"
                : "guide-toc-entry";

            var attributes = item.Groups[1].Value;

            attributes = ClassRx.IsMatch(attributes)
                ? ClassRx.Replace(attributes, match => $"class=\"{classes} {match.Groups[1].Value}\"", 1)
                : $"{attributes} class=\"{classes}\"";

            var marker = ListMarkerRx.Match(item.Groups[2].Value);

            var content = item.Groups[2].Value[marker.Length..];
            var numbered = TargetRx.Replace(HrefRx.Replace(content, $"href=\"#{heading.Id}\""), "");

            return $"<li{attributes}>{marker.Value}{NoteDocumentHelper.ContentsEntry(numbered.Trim(), heading.Id)}";
        });

        return listEnd + html[firstEntry..];
    }

    // The title goes after a leading image paragraph, or else first.
    private static string WithTitle(string html, string title)
    {
        var heading = "<h1>" + WebUtility.HtmlEncode(title) + "</h1>";
        var match = LeadingImageParagraphRx.Match(html);

        return match.Success ? html.Insert(match.Length, heading) : heading + html;
    }
}
