/*
 * Serves named resources from a Resources folder under the app's base directory. The stream method
 * returns an open read stream, or null when the file is absent. Both methods build the path the
 * same way and finish synchronously.
 */
using Deku.Services.Platform;

namespace Norvanex.Services;

public class ElectronBundledResourceProvider : IBundledResourceProvider
{
    public Task<Stream?> GetStreamAsync(string resourceName)
    {
        string path = GetResourcePath(resourceName);
        if (!File.Exists(path))
        {
            return Task.FromResult<Stream?>(null);
        }

        // The caller owns the returned FileStream and must dispose it.
        return Task.FromResult<Stream?>(File.OpenRead(path));
    }

    public Task<bool> ExistsAsync(string resourceName)
    {
        string path = GetResourcePath(resourceName);
        return Task.FromResult(File.Exists(path));
    }

    private static string GetResourcePath(string resourceName)
    {
        return Path.Combine(AppContext.BaseDirectory, "Resources", resourceName);
    }
}
