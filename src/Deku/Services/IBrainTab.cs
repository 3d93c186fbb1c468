using TheBrain.Client;

namespace Deku.Services;

/// <summary>A tab of a window: a brain, the brains list or a custom route.</summary>
public interface IBrainTab
{
    Guid Id { get; }
    Guid UserId { get; }
    Guid BrainId { get; }
    bool IsBrainBox { get; }
    bool IsBrainsListPageTab { get; }
    string BrainName { get; set; }
    string BrainIconSrc { get; set; }
    TabState TabState { get; }
}
