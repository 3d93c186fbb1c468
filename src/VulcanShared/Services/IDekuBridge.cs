namespace VulcanShared.Services;

/// <summary>The shared code's way into the host app's native side (ElectronDekuBridge on the desktop).</summary>
public interface IDekuBridge
{
}
