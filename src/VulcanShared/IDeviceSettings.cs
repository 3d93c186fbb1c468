namespace VulcanShared;

/// <summary>Settings of this device.</summary>
public interface IDeviceSettings
{
    /// <summary>How many tab web views are kept loaded across all windows.</summary>
    int TabPoolSize { get; }
    bool AllowOfflineAccess { get; }
}
