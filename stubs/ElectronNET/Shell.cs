// Stand-in for ElectronNET.API.Shell: records (and prints) what it is asked to open or trash and launches nothing.
namespace ElectronNET.API;

public class Shell
{
    private readonly List<string> _opened = new();

    /// <summary>The URLs and paths asked to be opened, trashed or shown, as "verb target".</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_opened) return _opened.ToList(); }
    }

    public Task<string> OpenExternalAsync(string url) => Record("openExternal", url, string.Empty);

    public Task<string> OpenPathAsync(string path) => Record("openPath", path, string.Empty);

    public Task<bool> TrashItemAsync(string fullPath) => Record("trashItem", fullPath, true);


    private Task<T> Record<T>(string verb, string target, T result)
    {
        lock (_opened) _opened.Add($"{verb} {target}");
        Console.WriteLine($"shell {verb} {target}");
        return Task.FromResult(result);
    }
}
