namespace Deku.Services;

/// <summary>Writes (saves of notes and settings) still running; closing and quitting wait for them.</summary>
public class PendingWriteTracker
{
    private readonly HashSet<Task> _pending = new();

    public static PendingWriteTracker Default { get; } = new();

    /// <summary>Counts the write as pending until it ends.</summary>
    public void Track(Task write)
    {
        lock (_pending) _pending.Add(write);
        write.ContinueWith(done => { lock (_pending) _pending.Remove(done); }, TaskScheduler.Default);
    }

    /// <summary>Waits for the pending writes, at most the timeout; Completed tells whether all ended.</summary>
    public async Task<FlushResult> FlushAndWaitAsync(TimeSpan timeout)
    {
        Task[] pending;
        lock (_pending) pending = _pending.ToArray();
        var all = Task.WhenAll(pending);
        var completed = await Task.WhenAny(all, Task.Delay(timeout)) == all;
        lock (_pending) return new FlushResult(completed, pending.Length, _pending.Count);
    }

    public record FlushResult(bool Completed, int Waited, int StillPending);
}
