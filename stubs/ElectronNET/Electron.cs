// Stand-in for ElectronNET.API.Electron: the entry point to the (in-process, in-memory) Electron host.
namespace ElectronNET.API;

public static class Electron
{
    public static App App { get; } = new();
    public static AutoUpdater AutoUpdater { get; } = new();
    public static WindowManager WindowManager { get; } = new();
    public static Menu Menu { get; } = new();
    public static Dialog Dialog { get; } = new();
    public static Notification Notification { get; } = new();
    public static Tray Tray { get; } = new();
    public static GlobalShortcut GlobalShortcut { get; } = new();
    public static Shell Shell { get; } = new();
    public static Screen Screen { get; } = new();
    public static HostHook HostHook { get; } = new();
    public static PowerMonitor PowerMonitor { get; } = new();
}
