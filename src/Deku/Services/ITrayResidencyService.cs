namespace Deku.Services;

/// <summary>Keeping the app in the tray when its windows close, and starting it hidden at login.</summary>
public interface ITrayResidencyService
{
    Task<TrayResidencyStatus> GetStatusAsync();
    Task<TrayResidencyStatus> ApplyAsync(bool keepInTray, bool startHiddenAtLogin);
    Task<TrayResidencyStatus> ApplyCurrentSettingsAsync();
    Task ApplyStartupStateAsync();
    Task<bool> LaunchedWithQuickThoughtAsync();
    Task<List<string>> LaunchQuickThoughtPathsAsync();
}

public sealed record TrayResidencyStatus(bool KeepInTray, bool StartHiddenAtLogin, bool AutostartSupported);
