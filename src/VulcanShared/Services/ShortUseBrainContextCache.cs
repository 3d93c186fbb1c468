namespace VulcanShared.Services;

/// <summary>Keeps brain contexts open a short while for repeated short uses; FlushCache releases them.</summary>
public class ShortUseBrainContextCache
{
    private readonly List<IDisposable> _contexts = new();

    public void FlushCache()
    {
        lock (_contexts)
        {
            foreach (var context in _contexts) context.Dispose();
            _contexts.Clear();
        }
    }
}
