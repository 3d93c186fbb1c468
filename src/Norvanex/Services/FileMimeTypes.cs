namespace Norvanex.Services;

/// <summary>
/// MIME types by file name or extension: MimeTypes.MimeTypeMap (MediaTypeMap.Core) knows extensions only,
/// while the file controller asks with file names and paths.
/// </summary>
public static class FileMimeTypes
{
    public static string GetMimeType(string nameOrExtension)
        => MimeTypes.MimeTypeMap.GetMimeType(nameOrExtension.StartsWith('.') || Path.GetExtension(nameOrExtension) is not { Length: > 0 } extension
            ? nameOrExtension : extension);
}
