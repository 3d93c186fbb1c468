namespace TheBrain.Client;

/// <summary>Device traits of the platform for the client.</summary>
public interface INativeClientUtilities
{
    bool IsNarrowDevice { get; }
    void SetIdleTimerDisabled(bool disableIdleTimer);
}
