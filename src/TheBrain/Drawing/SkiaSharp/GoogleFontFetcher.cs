using SkiaSharp;

namespace TheBrain.Drawing.SkiaSharp;

/// <summary>
/// The web-font cache: Google fonts that notes use, kept as TrueType files in one folder (the folder
/// SystemFontResolver indexes as its web-font cache), one file per family, weight and slant.
/// </summary>
public sealed class GoogleFontFetcher
{
    private readonly string _cacheDirectory;

    public GoogleFontFetcher(string cacheDirectory)
    {
        _cacheDirectory = cacheDirectory;
    }

    /// <summary>The cached file of the family's face, or null when it isn't cached.</summary>
    public string? TryGetCachedFontPath(string family, SKFontStyleWeight weight, SKFontStyleSlant slant)
    {
        var path = Path.Combine(_cacheDirectory, CacheFileName(family, weight, slant));
        return File.Exists(path) ? path : null;
    }

    /// <summary>The download of the family still in progress, or null when none is. This host starts no
    /// downloads itself: the renderer fetches web fonts, and the cache holds what was saved.</summary>
    public Task? GetPendingDownloadAsync(string family) => null;

    private static string CacheFileName(string family, SKFontStyleWeight weight, SKFontStyleSlant slant) =>
        $"{family.Replace(" ", "")}-{(int)weight}{(slant == SKFontStyleSlant.Upright ? "" : "-italic")}.ttf";
}
