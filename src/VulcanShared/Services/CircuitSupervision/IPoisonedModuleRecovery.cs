namespace VulcanShared.Services.CircuitSupervision;

/// <summary>Recovers the current circuit's view when its JS module map is poisoned.</summary>
public interface IPoisonedModuleRecovery
{
    bool TryRecover(string reason);
    bool TryClaimAutoReload();
}
