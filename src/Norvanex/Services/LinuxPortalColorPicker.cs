using Venus.Services;

namespace Norvanex.Services;

/// <summary>The screen color picker on Linux, where it goes through the desktop portal (org.freedesktop.portal.Screenshot PickColor).</summary>
public class LinuxPortalColorPicker : IScreenColorPicker
{
}
