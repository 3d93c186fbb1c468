namespace Deku.Services.Platform;

public interface IMainThreadDispatcher
{
    bool IsMainThread { get; }
    void CaptureContext();
    Task InvokeOnMainThreadAsync(Action action);
    Task InvokeOnMainThreadAsync(Func<Task> asyncAction);
    Task<T> InvokeOnMainThreadAsync<T>(Func<T> func);
    Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> asyncFunc);
}
