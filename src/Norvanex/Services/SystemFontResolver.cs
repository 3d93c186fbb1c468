using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading;
using PdfSharp.Fonts;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// PdfSharp font resolver that serves fonts straight off the filesystem.
///
/// Vulcan's style packs reference families like "Open Sans", which ship as loose .ttf files rather than as
/// embedded resources. So this resolver indexes the usual desktop font directories plus the app's web-font
/// cache and maps family names to files, without needing anything to be embedded in the binary.
///
/// The system index is built lazily, once per resolver: it reads the name table out of every .ttf,
/// which is a handful of small reads but not free.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.Services.SystemFontResolver");

    /// <summary>Tried when the named family is missing, before accepting an arbitrary installed face. Ordered
    /// best-metric-match-first, since a silent mid-paragraph font swap is the thing this guards against.</summary>
    private static readonly string[] FallbackFamilies =
    {
        "Arial", "Helvetica", "Liberation Sans", "DejaVu Sans", "Noto Sans", "Open Sans", "Verdana"
    };

    private readonly string? _webFontCacheDirectory;
    private readonly Lazy<Dictionary<string, FamilyFaces>> _systemFamilies;

    public SystemFontResolver(string? webFontCacheDirectory)
    {
        _webFontCacheDirectory = webFontCacheDirectory;
        _systemFamilies = new Lazy<Dictionary<string, FamilyFaces>>(
            () => IndexDirectories(FontDirectories(), "system"), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The faces known for one family — a path per weight/slant plus a preference that decides
    /// which file answers when two could serve the same bold/italic request.</summary>
    private sealed class FamilyFaces
    {
        public FamilyFaces(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; }

        /// <summary>One file per weight/slant. Each family is a handful of faces at most, so linear work is moot.</summary>
        private readonly Dictionary<(bool Bold, bool Italic), (string Path, int Preference)> _faces = new();

        public void Add(string path, string subfamily)
        {
            var s = subfamily.ToLowerInvariant();
            var bold = s.Contains("bold");
            var italic = s.Contains("italic") || s.Contains("oblique");
            // The lowest preference wins when two files could answer the same request. A subfamily naming its
            // width or style explicitly ("Regular SemiCondensed") answers a different question than the plain
            // face, so it ranks below it.
            var plainName = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w =>
                w is "regular" or "oblique" or "normal" or "italic" or "bold" or "book" or "roman");
            var preference = plainName ? 0 : 1;

            var key = (bold, italic);
            if (!_faces.TryGetValue(key, out var existing) || preference < existing.Preference)
                _faces[key] = (path, preference);
        }

        /// <summary>The exact face when the family has one, otherwise the regular face with the requested
        /// simulation. A faked bold or slant is PdfSharp's job.</summary>
        public FontResolverInfo? Pick(bool bold, bool italic)
        {
            if (_faces.TryGetValue((bold, italic), out var exact))
                return new FontResolverInfo(exact.Path);

            if (_faces.TryGetValue((false, false), out var regular))
                return new FontResolverInfo(regular.Path, bold, italic);

            // Still no Regular face (e.g. a family that ships Bold and BoldOblique but no Regular): asking for
            // bold italic is best met by a face that already carries one of the two over one synthesised
            // from yet another face.
            if (bold && italic)
            {
                if (_faces.TryGetValue((true, false), out var boldOnly))
                    return new FontResolverInfo(boldOnly.Path, false, true);
                if (_faces.TryGetValue((false, true), out var italicOnly))
                    return new FontResolverInfo(italicOnly.Path, true, false);
            }

            var first = _faces.Values.FirstOrDefault();
            return first.Path != null ? new FontResolverInfo(first.Path) : null;
        }
    }

    /// <summary>
    /// "Palatino Linotype, serif" / "\"Segoe UI\"" → "palatino linotype" / "segoe ui".
    /// Vulcan carries CSS-style stacks, PdfSharp wants a bare family name.
    /// </summary>
    private static string NormalizeFamilyName(string familyName)
    {
        var first = familyName.Split(',')[0].Trim().Trim('"', '\'').Trim();
        return first.ToLowerInvariant();
    }

    private static IEnumerable<string> FontDirectories()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (OperatingSystem.IsWindows())
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/System/Library/Fonts";
            yield return "/Library/Fonts";
            yield return Path.Combine(home, "Library", "Fonts");
        }
        else
        {
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            yield return Path.Combine(home, ".fonts");
            yield return Path.Combine(home, ".local", "share", "fonts");
        }
    }

    /// <summary>
    /// Walks the given directories, reads each .ttf's family/subfamily name table, and files it under its
    /// normalized family name. Directories that don't exist are skipped — every platform has its own list
    /// and most of them are never present.
    /// </summary>
    private static Dictionary<string, FamilyFaces> IndexDirectories(IEnumerable<string> directories, string sourceLabel)
    {
        var families = new Dictionary<string, FamilyFaces>();
        var indexed = 0;
        var enumeration = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };

        foreach (var directory in directories)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) continue;

            IEnumerable<string> files;
            try
            {
                // .otf left out deliberately: these PDFs are written through PdfSharp's TrueType path, so the
                // resolver serves what the renderer can actually embed.
                files = Directory.EnumerateFiles(directory, "*.ttf", enumeration).ToList();
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"Skipping font directory '{directory}': {ex.Message}"));
                continue;
            }

            foreach (var file in files)
            {
                if (!TryReadNames(file, out var family, out var subfamily)) continue;
                indexed++;

                var key = NormalizeFamilyName(family);
                if (!families.TryGetValue(key, out var faces))
                {
                    faces = new FamilyFaces(family);
                    families[key] = faces;
                }
                faces.Add(file, subfamily);
            }
        }

        Logger.Debug(LogMessage.Create($"Indexed {indexed} TrueType files in {families.Count} {sourceLabel} families for PDF export"));
        return families;
    }

    /// <summary>
    /// Pulls the (family, subfamily) pair out of a .ttf's name table (table 'name').
    ///
    /// Microsoft platform entries (3,1 or 3,0, language 0x0409) carry UTF-16BE and are the preferred answer.
    /// Macintosh entries (1,0,0) carry an 8-bit script-specific encoding — in practice ASCII — and are kept
    /// as a fallback. Typographic Family (16) / Subfamily (17) win over Font Family (1) / Font Subfamily (2).
    /// </summary>
    private static bool TryReadNames(string path, out string family, out string subfamily)
    {
        family = string.Empty;
        subfamily = string.Empty;

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 4096, FileOptions.SequentialScan);

            Span<byte> header = stackalloc byte[12];
            if (!ReadExactly(stream, 0, header)) return false;

            // 'wOFF'/'wOF2' fonts can still carry a 'name' table in their sfnt directory, but recovering
            // family names through the web-font container format isn't worth the complexity: Vulcan's own
            // style packs ship TrueType, which is what this branch is for.
            var version = BinaryPrimitives.ReadUInt32BigEndian(header);
            if (version != 0x00010000 && version != 0x74727565 /* 'true' */)
                return false;

            var tableCount = BinaryPrimitives.ReadUInt16BigEndian(header[4..]);
            if (tableCount <= 0 || tableCount > 512) return false;

            // Table 'name'
            var directory = new byte[tableCount * 16];
            if (!ReadExactly(stream, 12, directory)) return false;

            uint nameOffset = 0, nameLength = 0;
            for (var i = 0; i < tableCount; i++)
            {
                var entry = directory.AsSpan(i * 16, 16);
                if (entry[0] != 'n' || entry[1] != 'a' || entry[2] != 'm' || entry[3] != 'e') continue;

                nameOffset = BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
                nameLength = BinaryPrimitives.ReadUInt32BigEndian(entry[12..]);
                break;
            }

            // Name tables are small; anything bigger than a megabyte is a corrupt directory, not a font.
            if (nameOffset == 0 || nameLength < 6 || nameLength > 1 << 20 || nameOffset + nameLength > stream.Length)
                return false;

            var table = new byte[(int)nameLength];
            if (!ReadExactly(stream, nameOffset, table)) return false;

            var count = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(2));
            var stringStorage = BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(4));

            // indexed by name ID: 1/16 family, 2/17 subfamily
            var ms = new string?[18];
            var mac = new string?[18];

            for (var i = 0; i < count; i++)
            {
                var recordOffset = 6 + i * 12;
                if (recordOffset + 12 > table.Length) break;

                var record = table.AsSpan(recordOffset, 12);
                var platformID = BinaryPrimitives.ReadUInt16BigEndian(record);
                var encodingID = BinaryPrimitives.ReadUInt16BigEndian(record[2..]);
                var languageID = BinaryPrimitives.ReadUInt16BigEndian(record[4..]);
                var nameID = BinaryPrimitives.ReadUInt16BigEndian(record[6..]);
                var length = BinaryPrimitives.ReadUInt16BigEndian(record[8..]);
                var offset = BinaryPrimitives.ReadUInt16BigEndian(record[10..]);

                if (nameID is not (1 or 2 or 16 or 17)) continue;
                // string offsets are relative to the storage, not the table itself
                var stringOffset = stringStorage + offset;
                if (stringOffset + length > table.Length) continue;

                var bytes = table.AsSpan(stringOffset, length);

                if (platformID == 3 && encodingID is (1 or 0) && languageID == 0x0409)
                {
                    // English (US) is the one every font ships and the one that can be trusted to spell the
                    // family name the way design tools do; other languages are not taken from this platform.
                    ms[nameID] = Encoding.BigEndianUnicode.GetString(bytes).Trim();
                    continue;
                }

                if (platformID == 1 && encodingID == 0 && languageID == 0 && mac[nameID] == null)
                    mac[nameID] = Encoding.Latin1.GetString(bytes).Trim();
            }

            family = ms[16] ?? mac[16] ?? ms[1] ?? mac[1] ?? string.Empty;
            subfamily = ms[17] ?? mac[17] ?? ms[2] ?? mac[2] ?? "Regular";
            return family.Length > 0;
        }
        catch (Exception)
        {
            // A single unreadable file shouldn't abort the whole index.
            return false;
        }
    }

    /// <summary>Reads exactly <paramref name="buffer"/>'s length from the stream at an absolute offset.</summary>
    private static bool ReadExactly(FileStream stream, long position, Span<byte> buffer)
    {
        stream.Position = position;
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer[total..]);
            if (read <= 0) return false;
            total += read;
        }
        return true;
    }

    /// <inheritdoc />
    /// <summary>
    /// No bold or slant synthesis beyond what PdfSharp does itself — the faceName it hands back is the real
    /// .ttf path, and PdfSharp simulates a style when no face of the requested weight or slant exists.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var key = NormalizeFamilyName(familyName);

        // The report's own web-font cache wins: those are the exact files the HTML version rendered with.
        var cached = _webFontCacheDirectory == null
            ? new Dictionary<string, FamilyFaces>()
            : IndexDirectories(new[] { _webFontCacheDirectory }, "web-font cache");
        if (cached.TryGetValue(key, out var cachedFaces))
            return cachedFaces.Pick(bold, italic);

        var system = _systemFamilies.Value;
        if (system.TryGetValue(key, out var systemFaces))
            return systemFaces.Pick(bold, italic);

        // A missing font would break the whole PDF. Fall back to a common sans family before accepting
        // whichever installed family sorts first.
        foreach (var fallback in FallbackFamilies)
        {
            var fallbackKey = NormalizeFamilyName(fallback);
            if (system.TryGetValue(fallbackKey, out var faces) || cached.TryGetValue(fallbackKey, out faces))
                return faces.Pick(bold, italic);
        }

        return (system.Values.Concat(cached.Values)).OrderBy(f => f.DisplayName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()
            ?.Pick(bold, italic);
    }

    /// <summary>
    /// Lets a caller probe whether a family resolves before committing to it, without loading the font program.
    /// </summary>
    public bool HasFamily(string familyName)
    {
        var key = NormalizeFamilyName(familyName);
        if (_webFontCacheDirectory != null &&
            IndexDirectories(new[] { _webFontCacheDirectory }, "web-font cache").ContainsKey(key))
        {
            return true;
        }
        return _systemFamilies.Value.ContainsKey(key);
    }

    /// <inheritdoc />
    public byte[]? GetFont(string faceName)
    {
        try
        {
            return File.ReadAllBytes(faceName);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"Failed to read font file '{faceName}': {ex.Message}"));
            return null;
        }
    }
}
