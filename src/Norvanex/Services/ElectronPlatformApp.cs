/*
 * Remembers the window of the page that last received input, exposed as LastActiveWindow; a null
 * page clears it. IsPackaged is always false.
 */
using Deku.Services.Platform;
using ElectronNET.API;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

public class ElectronPlatformApp : IPlatformApp
{
    public bool IsPackaged => false;

    private IPlatformWindow? _lastActiveWindow;
    public IPlatformWindow? LastActiveWindow => _lastActiveWindow;

    public void SetLastWindowToReceiveInput(IMainPage mainPage, string inputType)
    {
        _lastActiveWindow = mainPage?.Window;
    }
}
