using System;
using Deku.Services.Platform;

namespace Norvanex.Services;

/// <summary>
/// Desktop implementation of <see cref="INativeHandlersBase"/>.
/// Provides desktop-specific native handler methods for text size,
/// file activation, and reminder navigation.
/// </summary>
public class ElectronNativeHandlers : INativeHandlersBase
{
    /// <summary>
    /// Always reports that nothing was moved.
    /// </summary>
    public bool MoveLegacyData()
    {
        return false;
    }

    public Action<double> BaseFontSizeAction { get; set; }

    /// <summary>
    /// Always 0 here. BaseFontSizeAction is never invoked in this class.
    /// </summary>
    public double GetBaseFontSize()
    {
        // Desktop default
        return 0;
    }

    public string PendingFileActivationRequest { get; set; }

    public string PendingReminderNavigationRequest { get; set; }

    public string[] PendingInspectableActivationRequest { get; set; }
}
