namespace Deku.Services;

/// <summary>The system-wide shortcut that opens the quick capture window.</summary>
public interface IQuickCaptureHotkeyService
{
    string DefaultAccelerator { get; }
    Task<QuickCaptureHotkeyStatus> GetStatusAsync();
    Task<QuickCaptureHotkeyStatus> ApplyAsync(bool enabled, string accelerator);
    Task<QuickCaptureHotkeyStatus> ApplyCurrentSettingsAsync();
}

public sealed record QuickCaptureHotkeyStatus(bool Enabled, string Accelerator, bool Registered);
