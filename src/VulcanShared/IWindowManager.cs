namespace VulcanShared;

/// <summary>Opens, tracks and closes the app's windows.</summary>
public interface IWindowManager
{
    bool IsInMaintenanceMode { get; }
    Task CloseAllWindowsAndExitAsync();
    Task<bool> EnterMaintenanceModeAsync(string message, Func<IProgress<double>, Task> maintenanceTask, object currentWindow = null);
    Task ShowMaintenanceCompleteAsync(string message);
    Task ExitMaintenanceModeAsync();
}
