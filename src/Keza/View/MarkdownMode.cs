namespace Keza.View;

/// <summary>The markdown dialect a note is read in.</summary>
public enum MarkdownMode
{
    /// <summary>
    /// The plain dialect, without the GitHub extensions the next value adds.
    /// </summary>
    CommonMark,
    GitHubFlavoredMarkdown
}
