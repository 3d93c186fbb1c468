namespace VulcanShared.Pages.ContentWindow;

/// <summary>Local files waiting to be opened by the main window's local-file picker.</summary>
public static class LocalFileOpenRequests
{
    private static readonly List<string> _pending = new();
    private static object? _runner;

    /// <summary>Whether a window is there to take the paths.</summary>
    public static bool HasRunner => _runner != null;

    public static void Register(object runner) => _runner = runner;

    public static void Unregister(object runner) => Interlocked.CompareExchange(ref _runner, null, runner);

    public static void Enqueue(string[] paths)
    {
        lock (_pending)
            _pending.AddRange(paths);
    }

    /// <summary>
    /// Lets a window close once the local files handed to it are opened, waiting at most the timeout:
    /// while paths are still waiting to be taken, the window is about to open them.
    /// </summary>
    public static async Task LetWindowCloseAsync(int windowId, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            lock (_pending)
                if (_pending.Count == 0)
                    return;
            await Task.Delay(50);
        }
    }

    /// <summary>Takes the waiting paths (those with the extension, when one is given), oldest first.</summary>
    public static string[] TakeAll(string? extension = null)
    {
        lock (_pending)
        {
            var paths = _pending.Where(p => extension == null || p.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
            _pending.RemoveAll(paths.Contains);
            return paths;
        }
    }
}
