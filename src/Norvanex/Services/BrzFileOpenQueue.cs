/*
 * Collects file paths per window id behind one lock, so paths can be queued from any thread and
 * claimed once. TakeAll removes a window's whole list.
 */
namespace Norvanex.Services;

/// <summary>
/// Holds file paths waiting to be opened, grouped by window id.
/// </summary>
public class BrzFileOpenQueue
{
    private readonly object _lock = new();
    private readonly Dictionary<int, List<string>> _pathsByWindow = new();

    public void Enqueue(int windowId, IEnumerable<string> paths)
    {
        lock (_lock)
        {
            if (!_pathsByWindow.TryGetValue(windowId, out var list))
            {
                list = new List<string>();
                _pathsByWindow[windowId] = list;
            }
            // Enqueuing an empty sequence still creates an entry, so HasPaths then returns true.
            list.AddRange(paths);
        }
    }

    public bool HasPaths(int windowId)
    {
        lock (_lock)
        {
            return _pathsByWindow.ContainsKey(windowId);
        }
    }

    public List<string> TakeAll(int windowId)
    {
        lock (_lock)
        {
            return _pathsByWindow.Remove(windowId, out var list)
                ? list
                : new List<string>();
        }
    }
}
