namespace VulcanShared.Services;

/// <summary>The state the window controls drawn by pages show (maximize or restore).</summary>
public interface IWindowControlActionService
{
    bool IsMaximized(int windowId);
}
