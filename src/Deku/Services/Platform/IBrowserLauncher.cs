namespace Deku.Services.Platform;

/// <summary>
/// Launches the external browser.
/// </summary>
public interface IBrowserLauncher
{
    Task<bool> OpenAsync(string url);

    Task<bool> OpenAsync(Uri uri);
}
