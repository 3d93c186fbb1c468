namespace TheBrain.Core.Response;

/// <summary>A server's answer: whether the call succeeded and the item it answered.</summary>
public sealed class ItemResponse<T>
{
    public bool Success { get; init; }
    public T? Item { get; init; }

    public bool IsSuccess() => Success;
}
