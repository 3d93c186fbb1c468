namespace VulcanShared.Services;

/// <summary>Counts the brain contexts (open brain stores) in use.</summary>
public class BrainDataManager
{
    private int _brainContextCount;

    public int BrainContextCount => Volatile.Read(ref _brainContextCount);

    public void OnBrainContextOpened() => Interlocked.Increment(ref _brainContextCount);

    public void OnBrainContextClosed() => Interlocked.Decrement(ref _brainContextCount);
}
