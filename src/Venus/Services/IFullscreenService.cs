namespace Venus.Services;

/// <summary>Full screen for the focused window.</summary>
public interface IFullscreenService
{
    void EnterFullScreen();
    void ExitFullScreen();
}
