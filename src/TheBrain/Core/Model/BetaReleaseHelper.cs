using System.Reflection;

namespace TheBrain.Core.Model;

/// <summary>A beta build carries its expiry date (AssemblyMetadata "BetaExpiryDate"); past it the app does not start.</summary>
public static class BetaReleaseHelper
{
    public static DateTime? ExpiryDate { get; } = DateTime.TryParse(
        Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BetaExpiryDate")?.Value,
        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var date) ? date : null;

    public static bool AppIsExpired => DateTime.UtcNow > ExpiryDate;
}
