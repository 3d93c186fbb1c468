using VulcanShared.Services;

namespace Deku.Services;

/// <summary>Holds the handling of file-system changes in brain folders while a pause handle is open (per brain folder, or all).</summary>
public class DekuAttachmentFolderPauses : IFileSystemEventProcessor
{
    private readonly Dictionary<string, int> _pauses = new();

    public IDisposable GetPauseHandle(string? brainDirectory, bool pauseAll)
    {
        var key = pauseAll ? "*" : brainDirectory ?? "*";
        lock (_pauses)
            _pauses[key] = _pauses.GetValueOrDefault(key) + 1;
        return new Handle(() =>
        {
            lock (_pauses)
                if (--_pauses[key] == 0)
                    _pauses.Remove(key);
        });
    }

    public bool IsPaused(string brainDirectory)
    {
        lock (_pauses)
            return _pauses.ContainsKey("*") || _pauses.ContainsKey(brainDirectory);
    }

    private sealed class Handle(Action release) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                release();
        }
    }
}
