using System;
using System.IO;
using SkiaSharp;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Renders light color-pen-style PNG files for thoughts shown in the Host's
/// native left-hand tree menu. Normal thoughts get a rounded pill, type thoughts
/// a full-radius pill, and tag thoughts a pill with rounded top-left and
/// bottom-right corners. An icon, when supplied, is drawn inside the pill to the
/// left of the name.
/// </summary>
public static class MenuThoughtImageRenderer
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.MenuThoughtImageRenderer");
    /// <summary>
    /// Any kind other than KindType or KindTag is drawn as a normal pill.
    /// </summary>
    public const int KindNormal = 0;
    public const int KindType = 1;
    public const int KindTag = 2;

    /// <summary>
    /// Renders a menu thought image to <paramref name="filePath"/> plus an @2x
    /// rendition beside it, and returns the path with a hash of the 1x image.
    /// </summary>
    /// <param name="logicalHeight">Logical pixel height of the row the
    /// image will be drawn into.</param>
    public static (string ImagePath, string Signature)? Render(string filePath, string name,
        (byte r, byte g, byte b, byte a) bg, (byte r, byte g, byte b, byte a) fg,
        int kind, bool isActive, byte[]? iconBytes = null, int indentLevel = 0,
        int logicalHeight = 22)
    {
        try
        {
            var png = DrawToBytes(scale: 1, name, bg, fg, kind, isActive, logicalHeight, iconBytes, indentLevel);
            // If the 1x image fails, nothing is written; a 2x failure only omits the @2x file.
            if (png == null) return null;
            File.WriteAllBytes(filePath, png);

            // Retina (@2x) rendition, written beside the 1x file.
            var png2x = DrawToBytes(scale: 2, name, bg, fg, kind, isActive, logicalHeight, iconBytes, indentLevel);
            if (png2x != null)
                File.WriteAllBytes(ToRetinaPath(filePath), png2x);

            // The signature hashes only the 1x PNG, so a difference visible only in the 2x file
            // does not change it.
            return (filePath, HashBytes(png));
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to render menu thought image for '{name}': {e.Message}"));
            return null;
        }
    }

    /// <summary>Renders a normal thought's pill without an icon (the icon is rendered apart).</summary>
    public static (string ImagePath, string Signature)? RenderThought(string filePath, string name,
        (byte r, byte g, byte b, byte a) bg, (byte r, byte g, byte b, byte a) fg,
        bool isActive, int indentLevel = 0, int logicalHeight = 22)
        => Render(filePath, name, bg, fg, KindNormal, isActive, null, indentLevel, logicalHeight);

    /// <summary>
    /// Scales a thought icon to a square menu icon (16 px, or the row's 22 px when not a
    /// thumbnail) plus its @2x file: clipped to a circle unless rectangular, and laid over
    /// the background colour unless transparency is kept. Null when the bytes are no bitmap.
    /// </summary>
    public static (string ImagePath, string Signature)? ScaleThoughtIcon(string filePath, byte[] iconBytes,
        (byte r, byte g, byte b, byte a) bg, bool transparency, bool rectangular = false, bool thumbnail = true)
    {
        try
        {
            using var icon = SKImage.FromEncodedData(iconBytes);
            if (icon == null) return null;
            byte[] Draw(int scale)
            {
                // The size is fixed at 16 or 22 logical pixels and does not follow a row's
                // logicalHeight.
                int size = (thumbnail ? 16 : 22) * scale;
                using var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
                using var canvas = new SKCanvas(bitmap);
                canvas.Clear(SKColors.Transparent);
                using var clip = new SKPath();
                clip.AddCircle(size / 2f, size / 2f, size / 2f);
                // The circle path is always built but only clips when rectangular is false. The
                // background fill below is then circular too.
                if (!rectangular) canvas.ClipPath(clip, antialias: true);
                // An alpha of 0 is treated as fully opaque, so the non-transparent background is
                // never invisible.
                if (!transparency) canvas.Clear(new SKColor(bg.r, bg.g, bg.b, bg.a == 0 ? (byte)255 : bg.a));
                // The icon is stretched to the square, so a non-square bitmap loses its aspect
                // ratio.
                canvas.DrawImage(icon, new SKRect(0, 0, size, size), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                using var image = SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                return data.ToArray();
            }
            var png = Draw(1);
            File.WriteAllBytes(filePath, png);
            // Unlike Render, an exception while drawing the 2x image makes the whole call return
            // null, even though the 1x file has already been written.
            File.WriteAllBytes(ToRetinaPath(filePath), Draw(2));
            return (filePath, HashBytes(png));
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to scale menu thought icon '{filePath}': {e.Message}"));
            return null;
        }
    }

    /// <summary>Whether the bytes are an SVG document; its hash is the bytes' hash, else empty.</summary>
    public static bool IsSvg(byte[] bytes, out string hash)
    {
        // Only the first 512 bytes are searched, decoded as UTF-8; an "<svg" tag further in is not
        // detected.
        var head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512));
        var isSvg = head.Contains("<svg", StringComparison.OrdinalIgnoreCase);
        hash = isSvg ? HashBytes(bytes) : string.Empty;
        return isSvg;
    }

    /// <summary>
    /// Renders a menu image for a link-type thought: a horizontal line running behind a rounded box holding the name.
    /// </summary>
    public static (string ImagePath, string Signature)? RenderLinkType(string filePath, string name,
        (byte r, byte g, byte b, byte a) lineColor,
        (byte r, byte g, byte b, byte a) boxBg,
        (byte r, byte g, byte b, byte a) text,
        bool isActive, int indentLevel = 0,
        int logicalHeight = 22)
    {
        try
        {
            var png = DrawLinkTypeToBytes(1, name, lineColor, boxBg, text, isActive, logicalHeight, indentLevel);
            if (png == null) return null;
            File.WriteAllBytes(filePath, png);

            var png2x = DrawLinkTypeToBytes(2, name, lineColor, boxBg, text, isActive, logicalHeight, indentLevel);
            if (png2x != null)
                File.WriteAllBytes(ToRetinaPath(filePath), png2x);

            return (filePath, HashBytes(png));
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to render menu link-type image for '{name}': {e.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Draws the link-type image: the line spans the whole row, the box sits after a
    /// fixed leading stretch of line, and the name is drawn inside the box.
    /// </summary>
    private static byte[]? DrawLinkTypeToBytes(int scale, string name,
        (byte r, byte g, byte b, byte a) lineColor,
        (byte r, byte g, byte b, byte a) boxBg,
        (byte r, byte g, byte b, byte a) text,
        bool isActive,
        int logicalHeight,
        int indentLevel)
    {
        try
        {
            // Despite its name, logicalW is the row height in pixels at this scale; the bitmap
            // width is computed below. At 22 and 2x it is 44.
            int logicalW = logicalHeight * scale;
            float pad = 1.5f * scale;
            float gap = logicalHeight * 0.32f * scale;
            float fontSize = logicalW * 0.6f;
            float indentDx = indentLevel * logicalW * 0.55f;
            float lineLeadW = logicalW * 0.70f;         // line shown before the box
            float lineTailW = logicalW * 1.30f;         // line shown after the box
#pragma warning disable CA1416 // Validate platform compatibility
            using var typeface = SKTypeface.Default;
            using var nameFont = new SKFont(typeface, fontSize, 1f, 0f) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
#pragma warning restore CA1416 // Validate platform compatibility

            using var textPaint = new SKPaint { IsAntialias = true, Color = new SKColor(text.r, text.g, text.b, 255) };
            // An empty name is measured as a single space so that the box keeps a minimum width.
            float textW = nameFont.MeasureText(string.IsNullOrEmpty(name) ? " " : name);
            float boxLeft = pad + indentDx + lineLeadW;
            float boxRight = boxLeft + gap * 2f + textW;

            // Example at 22 px, 1x, no indent, text 40 px wide: boxLeft = 1.5 + 15.4 = 16.9,
            // boxRight = 16.9 + 14.08 + 40 = 70.98, width = ceil(70.98 + 28.6 + 1.5) = 102.
            int width = (int)Math.Ceiling(boxRight + lineTailW + pad);
            using var bitmap = new SKBitmap(width, logicalW, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            float midY = logicalW / 2f;
            // Alpha 0 is taken as unset and becomes 150; any lower alpha is raised to 150 so the
            // line stays visible.
            byte lineAlpha = lineColor.a == 0 ? (byte)150 : Math.Max(lineColor.a, (byte)150);
            // The stroke is at least one pixel per scale; at a 22 px row 0.09 gives 1.98 px.
            using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(scale, logicalW * 0.09f), Color = new SKColor(lineColor.r, lineColor.g, lineColor.b, lineAlpha) };
            canvas.DrawLine(pad + indentDx, midY, width - pad, midY, line);

            var boxRect = new SKRect(boxLeft, pad, boxRight, logicalW - pad);
            float r = logicalW * 0.22f;
            using var pill = new SKRoundRect();
            pill.SetRect(boxRect, r, r);
            // The box alpha is floored at 235, so the line behind shows through only faintly.
            byte boxAlpha = boxBg.a == 0 ? (byte)235 : Math.Max(boxBg.a, (byte)235);
            using var pillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = new SKColor(boxBg.r, boxBg.g, boxBg.b, boxAlpha) };
            canvas.DrawRoundRect(pill, pillPaint);
            if (isActive)
            {
                using var activePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = scale, Color = new SKColor(text.r, text.g, text.b, 255) };
                canvas.DrawRoundRect(pill, activePaint);
            }

            var metrics = nameFont.Metrics;                     // visually center the name row
            // In Skia, Ascent is negative and Descent positive; this centres the span between them
            // on the row. With ascent -12 and descent 3 at 22 px: 11 + 4.5 = 15.5.
            float textY = logicalW / 2f - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText(name ?? string.Empty, boxLeft + gap, textY, SKTextAlign.Left, nameFont, textPaint);

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to render link-type image ({scale}x) for '{name}': {e.Message}"));
            return null;
        }
    }

    /// <summary>Derives the 2x rendition's path from the 1x path by inserting "@2x" before
    /// the extension.</summary>
    private static string ToRetinaPath(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(filePath);
        var ext = Path.GetExtension(filePath);
        return Path.Combine(dir, $"{name}@2x{ext}");
    }
    
    private static byte[]? DrawToBytes(int scale, string name,
        (byte r, byte g, byte b, byte a) bg, (byte r, byte g, byte b, byte a) fg,
        int kind, bool isActive, int logicalHeight,
        byte[]? iconBytes, int indentLevel)
    {
        try
        {
            int logicalW = logicalHeight * scale;       // row height in pixels at this scale
            float pad = 1.5f * scale;
            float gap = logicalHeight * 0.32f * scale;     // scaled to row height
            float fontSize = logicalW * 0.6f;
            float indentDx = indentLevel * logicalW * 0.55f;      // per-level indent
            float startX = pad + indentDx;
#pragma warning disable CA1416 // Validate platform compatibility
            using var typeface = SKTypeface.Default;
            using var font = new SKFont(typeface, fontSize, 1f, 0f) { Subpixel = true, Edging = SKFontEdging.SubpixelAntialias };
#pragma warning restore CA1416 // Validate platform compatibility
            using var fgGlyph = new SKPaint { IsAntialias = true, Color = new SKColor(fg.r, fg.g, fg.b, 255) };

            // Empty or undecodable icon bytes give no icon, and the text then starts at startX +
            // gap.
            using var icon = iconBytes is { Length: > 0 } ? SKImage.FromEncodedData(iconBytes) : null;
            bool hasIcon = icon is not null;
            // The icon takes 82% of the height inside the padding: at 22 px, (22 - 3) * 0.82 =
            // 15.58 px.
            float iconSize = hasIcon ? (logicalW - pad * 2) * 0.82f : 0f;
            float iconGap = hasIcon ? gap * 0.5f : 0f;
            float textX = startX + gap + (hasIcon ? iconSize + iconGap : 0f);
            float textW = font.MeasureText(string.IsNullOrEmpty(name) ? " " : name);

            // The trailing pad plus gap leaves the same space after the text as before it.
            int width = (int)Math.Ceiling(textX + textW + pad + gap);
            // This sets the minimum width to one row height plus the indent. At 22 px and indent 1
            // that is ceil(22 + 12.1) = 35, so a short name still gets a pill at least as wide as
            // the row is high.
            if (width < logicalW + indentDx) width = (int)Math.Ceiling(logicalW + indentDx);

            using var bitmap = new SKBitmap(width, logicalW, SKColorType.Rgba8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);

            var rect = new SKRect(startX, pad, width - pad, logicalW - pad);
            using var pillRect = new SKRoundRect();
            // A radius of half the height gives fully round ends.
            if (kind == KindType)
                pillRect.SetRect(rect, rect.Height * 0.5f, rect.Height * 0.5f);
            else if (kind == KindTag)
            {
                // Tag pill: rounded top-left and bottom-right corners, square elsewhere.
                float tagR = logicalW * 0.36f;
                // SetRectRadii takes corners in the order top-left, top-right, bottom-right,
                // bottom-left.
                pillRect.SetRectRadii(rect, new[]
                {
                    new SKPoint(tagR, tagR),   // top-left
                    new SKPoint(0f, 0f),       // top-right
                    new SKPoint(tagR, tagR),   // bottom-right
                    new SKPoint(0f, 0f),       // bottom-left
                });
            }
            else
            {
                float roundness = logicalW * 0.22f;
                pillRect.SetRect(rect, roundness, roundness);
            }

            // Alpha 0 becomes 128; any other alpha is capped at 170 so the pill stays translucent.
            // An alpha of 200, for example, is drawn at 170.
            byte pillAlpha = bg.a == 0 ? (byte)128 : (byte)Math.Min(bg.a, (byte)170);
            using var pill = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = new SKColor(bg.r, bg.g, bg.b, pillAlpha),
            };

            canvas.DrawRoundRect(pillRect, pill);
            if (isActive)
            {
                // The active outline is one pixel per scale, in the text colour at full opacity.
                using var activePaint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = scale,
                    Color = new SKColor(fg.r, fg.g, fg.b, 255),
                };
                canvas.DrawRoundRect(pillRect, activePaint);
            }

            if (hasIcon)
            {
                float iconY = (logicalW - iconSize) / 2f;       // center the icon vertically
                float iconX = startX + gap;
                var iconRect = new SKRect(iconX, iconY, iconX + iconSize, iconY + iconSize);
                canvas.DrawImage(icon!, iconRect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }

            var metrics = font.Metrics;                         // visually center the name row
            float textY = logicalW / 2f - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText(name ?? string.Empty, textX, textY, SKTextAlign.Left, font, fgGlyph);

            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        catch (Exception e)
        {
            logger.Error(LogMessage.Create($"Failed to render menu thought image ({scale}x) for '{name}': {e.Message}"));
            return null;
        }
    }

    private static string HashBytes(byte[] bytes)
    {
        // 32-bit FNV-1a — no system assembly dependency; suffices for tree-cache
        // invalidation keying, where collisions are practically a non-issue.
        uint hash = 2166136261;
        // The multiply relies on uint wrap-around, which is the default unchecked behaviour. "x8"
        // always gives eight hex digits.
        foreach (var b in bytes) { hash ^= b; hash *= 16777619; }
        return hash.ToString("x8");
    }
}
