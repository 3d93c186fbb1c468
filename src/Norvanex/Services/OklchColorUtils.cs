namespace Norvanex.Services;

/// <summary>
/// OKLCH color math that derives the surface color and the icon default from a page's background and
/// foreground colors.
/// </summary>
public static class OklchColorUtils
{
    // Chroma at or below this counts as gray; the derived color is then kept achromatic.
    private const double AchromaticThreshold = 0.001;

    // Scale applied to a mode's background delta bounds to get the lightness range the surface is derived from.
    private const double DarkBgHeadroomMultiplier = 2.0;
    private const double LightBgHeadroomMultiplier = 0.5;

    // Lightness change of surface-1 relative to the background, per mode.
    private const double DarkSurface1Delta = -0.06;
    private const double LightSurface1Delta = -0.04;

    // Background delta bounds in OKLCH lightness, per mode.
    private const double DarkBgMinDelta = -0.09;
    private const double DarkBgMaxDelta = 0.2;
    private const double LightBgMinDelta = -0.06;
    private const double LightBgMaxDelta = 0.1;

    // Lightness change of the icon default relative to the foreground, per mode.
    private const double DarkIconDefaultDelta = -0.4;
    private const double LightIconDefaultDelta = 0.3;

    // Foreground delta bounds in OKLCH lightness, per mode.
    private const double DarkFgMinDelta = -0.51;
    private const double DarkFgMaxDelta = 0.0;
    private const double LightFgMinDelta = 0.0;
    private const double LightFgMaxDelta = 0.4;

    /// <summary>
    /// Uppercase hex ("#FF5050") from raw 8-bit RGB.
    /// </summary>
    public static string RgbToHex(byte r, byte g, byte b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>True if the color's BT.601 luma is below one half.</summary>
    public static bool IsDark(byte r, byte g, byte b)
    {
        double yuv = (0.299 * r + 0.587 * g + 0.114 * b) / 255.0;
        return yuv < 0.5;
    }

    /// <summary>
    /// Derives surface-1 from the background: the background lightness is brought into the mode's range,
    /// then moved by the mode's surface delta, scaled down when there is not enough headroom toward that side.
    /// </summary>
    public static (byte R, byte G, byte B) CalculateSurface1(byte bgR, byte bgG, byte bgB)
    {
        bool isDark = IsDark(bgR, bgG, bgB);
        var (bgL, bgC, bgH) = RgbToOklch(bgR, bgG, bgB);
        bool chromatic = bgC > AchromaticThreshold;

        double surfaceL;
        if (isDark)
        {
            const double lo = -DarkBgMinDelta * DarkBgHeadroomMultiplier;
            const double hi = 1.0 - DarkBgMaxDelta * DarkBgHeadroomMultiplier;
            surfaceL = Math.Max(lo, Math.Min(hi, bgL));
        }
        else
        {
            const double lo = -LightBgMinDelta * LightBgHeadroomMultiplier;
            const double hi = 1.0 - LightBgMaxDelta * LightBgHeadroomMultiplier;
            if (bgL < lo)
            {
                surfaceL = bgL + (lo - bgL) * 0.5;
            }
            else if (bgL > hi)
            {
                surfaceL = bgL - (bgL - hi) * 0.5;
            }
            else
            {
                surfaceL = bgL;
            }
        }

        double headroomDown = surfaceL;
        double headroomUp = 1.0 - surfaceL;
        double minBound = isDark ? -DarkBgMinDelta : -LightBgMinDelta;
        double maxBound = isDark ? DarkBgMaxDelta : LightBgMaxDelta;
        double downFactor = headroomDown >= minBound ? 1.0 : headroomDown / minBound;
        double upFactor = headroomUp >= maxBound ? 1.0 : headroomUp / maxBound;
        double surfaceDelta = isDark ? DarkSurface1Delta : LightSurface1Delta;
        double activeFactor = surfaceDelta < 0 ? downFactor : upFactor;
        double adjustedL = Math.Max(0, Math.Min(1, surfaceL + surfaceDelta * activeFactor));

        double adjustedC = chromatic ? bgC : 0;
        return OklchToRgb(adjustedL, adjustedC, bgH);
    }

    /// <summary>
    /// Derives the icon default from the foreground, with the mode taken from the background: the foreground
    /// lightness is clamped into the mode's range, then moved by the mode's icon delta, scaled down when there
    /// is not enough headroom toward that side.
    /// </summary>
    public static (byte R, byte G, byte B) CalculateIconDefault(byte fgR, byte fgG, byte fgB, byte bgR, byte bgG, byte bgB)
    {
        bool isDark = IsDark(bgR, bgG, bgB);
        var (fgL, fgC, fgH) = RgbToOklch(fgR, fgG, fgB);
        bool chromatic = fgC > AchromaticThreshold;

        double iconDefaultL;
        if (isDark)
        {
            const double lo = -DarkFgMinDelta;
            const double hi = 1.0 - DarkFgMaxDelta;
            iconDefaultL = Math.Max(lo, Math.Min(hi, fgL));
        }
        else
        {
            const double lo = -LightFgMinDelta;
            const double hi = 1.0 - LightFgMaxDelta;
            iconDefaultL = Math.Max(lo, Math.Min(hi, fgL));
        }

        double headroomDown = iconDefaultL;
        double headroomUp = 1.0 - iconDefaultL;
        double minBound = isDark ? -DarkFgMinDelta : -LightFgMinDelta;
        double maxBound = isDark ? DarkFgMaxDelta : LightFgMaxDelta;
        double downFactor = minBound <= 0 ? 1.0 : (headroomDown >= minBound ? 1.0 : headroomDown / minBound);
        double upFactor = maxBound <= 0 ? 1.0 : (headroomUp >= maxBound ? 1.0 : headroomUp / maxBound);
        double iconDelta = isDark ? DarkIconDefaultDelta : LightIconDefaultDelta;
        double activeFactor = iconDelta < 0 ? downFactor : upFactor;
        double adjustedL = Math.Max(0, Math.Min(1, iconDefaultL + iconDelta * activeFactor));

        double adjustedC = chromatic ? fgC : 0;
        return OklchToRgb(adjustedL, adjustedC, fgH);
    }

    /// <summary>
    /// Converts 8-bit sRGB to OKLCH: lightness, chroma and hue in degrees (0..360).
    /// </summary>
    public static (double L, double C, double H) RgbToOklch(byte r, byte g, byte b)
    {
        static double Linearize(double channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        double red = Linearize(r);
        double green = Linearize(g);
        double blue = Linearize(b);

        double lmsL = 0.4122214708 * red + 0.5363325363 * green + 0.0514459929 * blue;
        double lmsM = 0.2119034982 * red + 0.6806995451 * green + 0.1073969566 * blue;
        double lmsS = 0.0883024619 * red + 0.2817188376 * green + 0.6299787005 * blue;

        double rootL = Math.Cbrt(lmsL);
        double rootM = Math.Cbrt(lmsM);
        double rootS = Math.Cbrt(lmsS);

        double lightness = 0.2104542553 * rootL + 0.793617785 * rootM - 0.0040720468 * rootS;
        double labA = 1.9779984951 * rootL - 2.428592205 * rootM + 0.4505937099 * rootS;
        double labB = 0.0259040371 * rootL + 0.7827717662 * rootM - 0.808675766 * rootS;

        double chroma = Math.Sqrt(labA * labA + labB * labB);
        double hue = Math.Atan2(labB, labA) * (180.0 / Math.PI);
        if (hue < 0)
        {
            hue += 360.0;
        }
        return (lightness, chroma, hue);
    }

    /// <summary>
    /// Converts OKLCH (hue in degrees) to 8-bit sRGB, clamping out-of-gamut channels.
    /// </summary>
    public static (byte R, byte G, byte B) OklchToRgb(double l, double c, double h)
    {
        static double Delinearize(double channel)
        {
            double value = Math.Max(0, Math.Min(1, channel));
            return value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1.0 / 2.4) - 0.055;
        }

        static byte ToByte(double channel) => (byte)Math.Round(Math.Max(0, Math.Min(255, Delinearize(channel) * 255.0)));

        double hueRadians = h * (Math.PI / 180.0);
        double labA = c * Math.Cos(hueRadians);
        double labB = c * Math.Sin(hueRadians);

        double rootL = l + 0.3963377774 * labA + 0.2158037573 * labB;
        double rootM = l - 0.1055613458 * labA - 0.0638541728 * labB;
        double rootS = l - 0.0894841775 * labA - 1.291485548 * labB;

        double lmsL = rootL * rootL * rootL;
        double lmsM = rootM * rootM * rootM;
        double lmsS = rootS * rootS * rootS;

        double red = 4.0767416621 * lmsL - 3.3077115913 * lmsM + 0.2309699292 * lmsS;
        double green = -1.2684380046 * lmsL + 2.6097574011 * lmsM - 0.3413193965 * lmsS;
        double blue = -0.0041960863 * lmsL - 0.7034186147 * lmsM + 1.707614701 * lmsS;

        return (ToByte(red), ToByte(green), ToByte(blue));
    }
}
