namespace Deku.Services.Platform;

/// <summary>Files shipped with the app (under its Resources folder).</summary>
public interface IBundledResourceProvider
{
    Task<Stream?> GetStreamAsync(string resourceName);
    Task<bool> ExistsAsync(string resourceName);
}
