using System;
using System.Collections.Concurrent;
using System.IO;
using SkiaSharp;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Renders a single Font Awesome glyph to a monochrome "Template" menu icon, so that the
/// native menus show the same glyph, in the same font, that the HTML UI uses.
/// </summary>
public static class MenuGlyphIconRenderer
{
   private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.MenuGlyphIconRenderer");

   private const int LogicalSize = 16;
   // How much of the icon box the glyph's ink should occupy.
   private const float IconFillFraction = 0.78f;

   // Returns a (possibly previously saved) path to the rendered glyph icon for this
   // name, or null if the glyph is missing or rendering fails. When rotateDegrees is
   // non-zero the rotation is applied in the canvas transform and cached under a
   // separate key. The file is re-rendered if it was removed after being cached.
   public static string GetOrRender(string name, string glyph, bool isBrand = false, bool isKit = false, int rotateDegrees = 0)
   {
      // Rotated variants need their own key because the key also becomes the file name. Sharing a
      // key would overwrite the unrotated icon.
      string cacheKey = rotateDegrees == 0 ? name : $"{name}-rotate{rotateDegrees}";
      // GetOrAdd may run Render more than once under contention. A null result is cached as well
      // and is never retried; only non-null paths are rechecked on disk below.
      string path = _rendered.GetOrAdd(cacheKey, _ => Render(cacheKey, glyph, isBrand, isKit, rotateDegrees));
      if (path != null && !File.Exists(path))
      {
         path = Render(cacheKey, glyph, isBrand, isKit, rotateDegrees);
         _rendered[cacheKey] = path;
      }
      return path;
   }

   private static readonly ConcurrentDictionary<string, string> _rendered = new(StringComparer.Ordinal);

   private static SKTypeface LoadFont(string fileName)
   {
      string path = Path.Combine(AppContext.BaseDirectory, "Resources", "Fonts", fileName);

      SKTypeface typeface = SKTypeface.FromFile(path);
      // A missing font yields null rather than an exception. Lazy caches that null, so the error
      // is logged once and the font is never reloaded.
      if (typeface == null)
      {
         logger.Error(LogMessage.Create($"Menu glyph font not found or unreadable: {path}"));
      }
      return typeface;
   }

   private static readonly Lazy<SKTypeface> _regular = new(() => LoadFont("fa-regular-400.ttf"));
   private static readonly Lazy<SKTypeface> _solid = new(() => LoadFont("fa-solid-900.ttf"));
   private static readonly Lazy<SKTypeface> _brands = new(() => LoadFont("fa-brands-400.ttf"));
   private static readonly Lazy<SKTypeface> _kit = new(() => LoadFont("custom-icons.ttf"));

   // Kit and brand glyphs come only from their own font; all others are looked up in
   // the regular font first and then in the solid font.
   private static SKTypeface PickTypeface(string glyph, bool isBrand, bool isKit)
   {
      // Only the first code point of glyph is used. An empty glyph throws here, which Render
      // catches and turns into null.
      int codepoint = char.ConvertToUtf32(glyph, 0);
      if (isKit)
      {
         SKTypeface kit = _kit.Value;
         // GetGlyph returns 0 when the font has no glyph for the code point; that counts as not
         // found rather than drawing a blank box.
         return kit != null && kit.GetGlyph(codepoint) != 0 ? kit : null;
      }
      if (isBrand)
      {
         SKTypeface brands = _brands.Value;
         return brands != null && brands.GetGlyph(codepoint) != 0 ? brands : null;
      }

      SKTypeface regular = _regular.Value;
      if (regular != null && regular.GetGlyph(codepoint) != 0)
         return regular;

      SKTypeface solid = _solid.Value;
      if (solid != null && solid.GetGlyph(codepoint) != 0)
         return solid;

      return null;
   }

   private static string Render(string name, string glyph, bool isBrand, bool isKit, int rotateDegrees)
   {
      try
      {
         string outputDir = Path.Combine(Path.GetTempPath(), "WelreLioMenuGlyphIcons");
         Directory.CreateDirectory(outputDir);

         SKTypeface typeface = PickTypeface(glyph, isBrand, isKit);
         if (typeface == null)
            return null;

         // '<name>Template.png' is the @1x file and '<name>Template@2x.png' its Retina
         // variant; both are drawn directly from the font at their own pixel size.
         string path = Path.Combine(outputDir, $"{name}Template.png");
         byte[] png = DrawToBytes(typeface, glyph, 1, rotateDegrees);
         // If the 1x image fails, nothing is written and null is returned. If only the 2x image
         // fails, the 1x path is still returned without an @2x file.
         if (png == null)
            return null;

         File.WriteAllBytes(path, png);

         byte[] png2x = DrawToBytes(typeface, glyph, 2, rotateDegrees);
         if (png2x != null)
            File.WriteAllBytes(Path.Combine(outputDir, $"{name}Template@2x.png"), png2x);

         return path;
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create($"Failed to render menu glyph icon '{name}': {ex.Message}"));
         return null;
      }
   }

   // Draws the glyph into a transparent bitmap of (LogicalSize * scale)x(LogicalSize * scale)
   // pixels, scaled so its ink fills IconFillFraction of the box, then centered by its
   // actual ink bounds rather than by the font's advance width or line metrics.
   private static byte[] DrawToBytes(SKTypeface typeface, string glyph, int scale, int rotateDegrees)
   {
      try
      {
         int size = LogicalSize * scale;
         using SKBitmap bitmap = new(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
         using (SKCanvas canvas = new(bitmap))
         {
            canvas.Clear(SKColors.Transparent);

            // Apply any rotation as a canvas transform around the bitmap's center.
            if (rotateDegrees != 0)
               canvas.RotateDegrees(rotateDegrees, size / 2f, size / 2f);

            using SKFont font = new(typeface, size * 0.9f);
            font.Subpixel = true;
            font.Edging = SKFontEdging.Antialias;

            font.MeasureText(glyph, out SKRect ink);
            // A whitespace or empty glyph has no ink; returning null here also avoids dividing by
            // zero below.
            if (ink.Width <= 0 || ink.Height <= 0)
               return null;

            float target = size * IconFillFraction;
            // Min keeps both sides within the target. For example, at 1x the target is 12.48 px;
            // ink of 10x8 gives min(1.248, 1.56) = 1.248, so width reaches the target and height
            // stays under it.
            float factor = Math.Min(target / ink.Width, target / ink.Height);
            font.Size *= factor;
            // Ink is measured again at the new size because the centering below uses the bounds
            // actually drawn.
            font.MeasureText(glyph, out ink);

            using SKPaint paint = new() { IsAntialias = true, Color = SKColors.Black };

            // Subtracting ink.Left/Top moves the ink box, not the pen origin, into the centre. Top
            // is negative above the baseline: at 1x, ink 12 high with Top -11 gives baseline 2 +
            // 11 = 13.
            float left = (size - ink.Width) / 2f - ink.Left;
            float baseline = (size - ink.Height) / 2f - ink.Top;
            canvas.DrawText(glyph, left, baseline, SKTextAlign.Left, font, paint);
         }

         using SKImage image = SKImage.FromBitmap(bitmap);
         using SKData png = image.Encode(SKEncodedImageFormat.Png, 100);
         return png.ToArray();
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create($"Failed to draw menu glyph ({scale}x): {ex.Message}"));
         return null;
      }
   }
}
