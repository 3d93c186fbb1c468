// Stand-in for ElectronNET.Core's StartupMethod: the ways an Electron.NET app can be launched.
namespace ElectronNET.Runtime.Data;

public enum StartupMethod
{
    PackagedElectronFirst,
    PackagedDotnetFirst,
    UnpackedElectronFirst,
    UnpackedDotnetFirst,
}
