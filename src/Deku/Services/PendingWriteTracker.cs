namespace Deku.Services;

public record PendingWriteFlushResult(bool Completed, int Pending)
{
    public override string ToString() => Completed ? "all writes done" : $"{Pending} write(s) pending";
}

/// <summary>Keeps the writes still under way so an exit or update can wait for them.</summary>
public class PendingWriteTracker
{
    private readonly List<Task> _writes = new();

    public static PendingWriteTracker Default { get; } = new();

    public void Track(Task write)
    {
        lock (_writes) _writes.Add(write);
        write.ContinueWith(_ => { lock (_writes) _writes.Remove(write); });
    }

    public async Task<PendingWriteFlushResult> FlushAndWaitAsync(TimeSpan timeout)
    {
        Task[] writes;
        lock (_writes) writes = _writes.ToArray();
        var all = Task.WhenAll(writes);
        var completed = await Task.WhenAny(all, Task.Delay(timeout)) == all;
        return new(completed, writes.Count(w => !w.IsCompleted));
    }
}
