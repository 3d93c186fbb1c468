namespace VulcanShared.Services;

/// <summary>What the current Blazor circuit shows: its window id.</summary>
public interface ICircuitContext
{
    int WindowId { get; }
}
