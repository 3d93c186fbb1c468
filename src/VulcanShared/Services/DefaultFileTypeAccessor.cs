using VulcanShared.Models;

namespace VulcanShared.Services;

/// <summary>The document types offered for a new file where the OS has no list of its own: empty files of plain types.</summary>
public class DefaultFileTypeAccessor : IFileTypeAccessor
{
    public virtual List<FileTypeInfo> GetKnownFileTypes() => new()
    {
        new FileTypeInfo(".txt", "Text Document", null),
        new FileTypeInfo(".md", "Markdown Document", null),
        new FileTypeInfo(".html", "HTML Document", null)
    };
}
