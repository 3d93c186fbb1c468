using System.Net;
using System.Text.RegularExpressions;

namespace VulcanShared.Helpers;

/// <summary>
/// Builds the HTML documents that notes are printed and exported from: the contents rows and the page
/// numbers that a second printing writes into them.
/// </summary>
public static class NoteDocumentHelper
{
    private const string ContentsPageClass = "pdf-contents-page";

    private static readonly Regex ContentsPageRx = new(
        "<span class=\"" + ContentsPageClass + "\" data-heading=\"([^\"]*)\">[^<]*</span>", RegexOptions.Compiled);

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
