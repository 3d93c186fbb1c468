// Stand-in for ElectronNET.API.HostHook: answers the app's Electron-side scripts (host hooks) from in-memory state.
using System.Collections.Concurrent;
using System.Text.Json;

namespace ElectronNET.API;

public class HostHook
{
    private static readonly ConcurrentDictionary<string, Func<object[], object?>> _handlers = new();

    /// <summary>Lets a test stand in for the Electron-side script of a channel (null removes it).</summary>
    public static void Handle(string channel, Func<object[], object?>? handler)
    {
        if (handler == null) _handlers.TryRemove(channel, out _);
        else _handlers[channel] = handler;
    }

    /// <summary>The answer crosses as JSON, as it does from the host; a channel nobody answers gives default.</summary>
    public Task<T> CallAsync<T>(string socketEventName, params object[] arguments) =>
        Task.FromResult(_handlers.TryGetValue(socketEventName, out var handler) && handler(arguments) is { } answer
            ? JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(answer), new JsonSerializerOptions(JsonSerializerDefaults.Web))!
            : default(T)!);
}
