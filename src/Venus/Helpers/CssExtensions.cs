using System.Globalization;

namespace Venus.Helpers;

/// <summary>Writes numbers as CSS wants them: invariant culture, no exponent.</summary>
public static class CssExtensions
{
    public static string ToCss(this double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
