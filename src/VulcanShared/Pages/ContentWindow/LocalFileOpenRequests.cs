namespace VulcanShared.Pages.ContentWindow;

/// <summary>Local files waiting to be opened by the main window's local-file picker.</summary>
public static class LocalFileOpenRequests
{
    private static readonly List<string> _pending = new();

    public static void Enqueue(string[] paths)
    {
        lock (_pending)
            _pending.AddRange(paths);
    }

    /// <summary>Takes the waiting paths, oldest first.</summary>
    public static string[] TakeAll()
    {
        lock (_pending)
        {
            var paths = _pending.ToArray();
            _pending.Clear();
            return paths;
        }
    }
}
