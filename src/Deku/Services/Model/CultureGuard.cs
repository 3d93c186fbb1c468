using System.Globalization;

namespace Deku.Services.Model;

/// <summary>
/// Puts the process culture on the Gregorian calendar. A culture whose default calendar is another one
/// (Thai Buddhist, Persian, Hijri...) made date parsing of brain files and server answers drop the year.
/// </summary>
public static class CultureGuard
{
    /// <summary>Switches a non-Gregorian calendar to the Gregorian one; returns what was changed, or null when nothing was.</summary>
    public static string? NormalizeCalendar()
    {
        var culture = CultureInfo.CurrentCulture;
        if (culture.DateTimeFormat.Calendar is GregorianCalendar)
            return null;

        var normalized = (CultureInfo)culture.Clone();
        var gregorian = culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault();
        if (gregorian != null)
            normalized.DateTimeFormat.Calendar = gregorian;
        else
            normalized = (CultureInfo)CultureInfo.InvariantCulture.Clone();

        CultureInfo.CurrentCulture = normalized;
        CultureInfo.DefaultThreadCurrentCulture = normalized;
        return $"Culture {culture.Name} used {culture.DateTimeFormat.Calendar.GetType().Name}; dates now use the Gregorian calendar" +
               (gregorian == null ? " of the invariant culture" : "");
    }
}
