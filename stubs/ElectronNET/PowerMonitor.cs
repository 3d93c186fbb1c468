// Stand-in for ElectronNET.API.PowerMonitor: the OS's suspend and resume events, raised by Emit as the Electron host would.
namespace ElectronNET.API;

public class PowerMonitor
{
    public event Action? OnSuspend;
    public event Action? OnResume;

    /// <summary>Raises "suspend" or "resume".</summary>
    public void Emit(string eventName) => (eventName switch { "suspend" => OnSuspend, "resume" => OnResume, _ => null })?.Invoke();
}
