namespace TheBrain.Client;

/// <summary>Checks for, downloads and applies app updates.</summary>
public interface IUpdateHelper
{
    event EventHandler? OnUpdateTriggered;
    event EventHandler? OnUpdateFailed;
    event EventHandler? OnApplyUpdateRejected;

    void BeginInteractiveUpdate();
    void HandleStartupUpdateCheck();
}
