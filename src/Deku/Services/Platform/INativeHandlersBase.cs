namespace Deku.Services.Platform;

/// <summary>Platform hand-offs to the core: base font size, and activations waiting for the UI.</summary>
public interface INativeHandlersBase
{
    Action<double> BaseFontSizeAction { get; set; }
    double GetBaseFontSize();
    string PendingFileActivationRequest { get; set; }
    string PendingReminderNavigationRequest { get; set; }
    string[] PendingInspectableActivationRequest { get; set; }
}
