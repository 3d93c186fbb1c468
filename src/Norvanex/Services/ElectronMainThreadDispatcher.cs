/*
 * Runs work on a captured SynchronizationContext that is treated as the main thread.
 * CaptureContext stores the current context once, and later calls never replace it. Each
 * InvokeOnMainThreadAsync overload runs the work inline when nothing was captured or the caller is
 * already on that context. Otherwise it posts the work and returns a task that completes with the
 * work's result or exception.
 */
using Deku.Services.Platform;

namespace Norvanex.Services;

public class ElectronMainThreadDispatcher : IMainThreadDispatcher
{
	private readonly object _lock = new();
	private SynchronizationContext? _capturedContext;

	public void CaptureContext()
	{
		lock (_lock)
		{
			// Only the first capture counts, so a later call from another thread cannot redirect
			// dispatch.
			if (_capturedContext == null)
			{
				_capturedContext = SynchronizationContext.Current;
			}
		}
	}

	public bool IsMainThread
	{
		get
		{
			if (_capturedContext == null)
				return true; // Not captured yet, assume main thread (Electron main process)

			return SynchronizationContext.Current == _capturedContext;
		}
	}

	public Task InvokeOnMainThreadAsync(Action action)
	{
		// On the inline path, exceptions from the action reach the caller directly instead of
		// through the returned task.
		if (_capturedContext == null || SynchronizationContext.Current == _capturedContext)
		{
			action();
			return Task.CompletedTask;
		}

		var tcs = new TaskCompletionSource();
		_capturedContext.Post(_ =>
		{
			try
			{
				action();
				tcs.SetResult();
			}
			catch (Exception ex)
			{
				tcs.SetException(ex);
			}
		}, null);
		return tcs.Task;
	}

	public Task InvokeOnMainThreadAsync(Func<Task> asyncAction)
	{
		if (_capturedContext == null || SynchronizationContext.Current == _capturedContext)
		{
			return asyncAction();
		}

		var tcs = new TaskCompletionSource();
		// The posted delegate starts RunAsync without awaiting it. The returned task completes
		// only when the async work finishes, not when it starts.
		_capturedContext.Post(_ => { _ = RunAsync(); }, null);
		return tcs.Task;

		async Task RunAsync()
		{
			try
			{
				await asyncAction();
				tcs.SetResult();
			}
			catch (Exception ex)
			{
				tcs.SetException(ex);
			}
		}
	}

	public Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
	{
		if (_capturedContext == null || SynchronizationContext.Current == _capturedContext)
		{
			return Task.FromResult(func());
		}

		var tcs = new TaskCompletionSource<T>();
		_capturedContext.Post(_ =>
		{
			try
			{
				tcs.SetResult(func());
			}
			catch (Exception ex)
			{
				tcs.SetException(ex);
			}
		}, null);
		return tcs.Task;
	}

	public Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> asyncFunc)
	{
		if (_capturedContext == null || SynchronizationContext.Current == _capturedContext)
		{
			return asyncFunc();
		}

		var tcs = new TaskCompletionSource<T>();
		_capturedContext.Post(_ => { _ = RunAsync(); }, null);
		return tcs.Task;

		async Task RunAsync()
		{
			try
			{
				var result = await asyncFunc();
				tcs.SetResult(result);
			}
			catch (Exception ex)
			{
				tcs.SetException(ex);
			}
		}
	}
}
