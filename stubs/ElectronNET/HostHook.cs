// Stand-in for ElectronNET.API.HostHook: answers the app's Electron-side scripts (host hooks) from in-memory state.
namespace ElectronNET.API;

public class HostHook
{
    public Task<T> CallAsync<T>(string socketEventName, params object[] arguments) => Task.FromResult(default(T)!);
}
