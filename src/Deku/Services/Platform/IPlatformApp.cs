namespace Deku.Services.Platform;

/// <summary>The running app: whether it is an installed build, and the window that last took input.</summary>
public interface IPlatformApp
{
    bool IsPackaged { get; }
    IPlatformWindow? LastActiveWindow { get; }
    void SetLastWindowToReceiveInput(IMainPage mainPage, string inputType);
}
