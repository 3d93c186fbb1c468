namespace VulcanShared.Services;

/// <summary>
/// Opens a web address in the user's browser.
/// </summary>
public interface IUrlOpener
{
    Task OpenUrlAsync(string url, bool useSameTarget = false);
}
