using System.Xml.Linq;

namespace VulcanShared.QuickThoughts;

/// <summary>
/// Reads the link files that desktops save for a web address: Windows .url, macOS .webloc and
/// freedesktop .desktop links.
/// </summary>
public static class QuickThoughtLinkFiles
{
    public static QuickThoughtLink? TryRead(string path)
    {
        try
        {
            string? url = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".url" or ".desktop" => File.ReadLines(path)
                    .Where(line => line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    .Select(line => line[4..].Trim()).FirstOrDefault(),
                ".webloc" => XDocument.Load(path).Descendants("string").Select(e => e.Value.Trim()).FirstOrDefault(),
                _ => null
            };
            return Uri.TryCreate(url, UriKind.Absolute, out _)
                ? new QuickThoughtLink { Url = url!, Title = Path.GetFileNameWithoutExtension(path) }
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            return null;
        }
    }
}
