namespace TheBrain.Core.Response;

/// <summary>A read blob: its stream, and its file when it is one on disk.</summary>
public class BlobReadResponse : IAsyncDisposable
{
    public bool BlobExists => Stream != null;

    public ValueTask DisposeAsync() => Stream?.DisposeAsync() ?? ValueTask.CompletedTask;

    public Stream? Stream { get; set; }
    public string? FilePath { get; set; }

    public bool IsSuccess() => Stream != null;
}
