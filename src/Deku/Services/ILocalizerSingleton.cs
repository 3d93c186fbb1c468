using TheBrain.Sys;

namespace Deku.Services;

/// <summary>The localizer shared by singletons (not tied to a circuit).</summary>
public interface ILocalizerSingleton : ILocalizer
{
}
