using TheBrain.Client;

namespace VulcanShared.Pages.BrainView;

/// <summary>A page that shows a brain in a tab: its brain, its open brain context, and thought selection changes.</summary>
public interface IBrainTabContext
{
    event Func<object?, EventArgs, Task>? SelectionChanged;
    ExtendedBrainInfo Brain { get; }
    BrainContext? BrainContext { get; }
}
