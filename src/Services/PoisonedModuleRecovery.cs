using Microsoft.AspNetCore.Components;
using VulcanShared.Services.CircuitSupervision;

namespace Norvanex.Services;

/// <summary>
/// Implementation of VulcanShared's IPoisonedModuleRecovery: hands recovery of a poisoned view and the
/// error page's auto reload claim to the circuit supervisor for the current circuit.
/// </summary>
public class PoisonedModuleRecovery : IPoisonedModuleRecovery
{
    private readonly ElectronCircuitContext circuitContext;
    private readonly CircuitSupervisorService supervisor;
    private readonly NavigationManager navigationManager;

    public PoisonedModuleRecovery(ElectronCircuitContext circuitContext, CircuitSupervisorService supervisor, NavigationManager navigationManager)
    {
        this.circuitContext = circuitContext;
        this.supervisor = supervisor;
        this.navigationManager = navigationManager;
    }

    public bool TryRecover(string reason) => supervisor.TryRecoverPoisonedView(circuitContext, navigationManager.Uri, reason);

    public bool TryClaimAutoReload() => supervisor.TryClaimErrorPageAutoReload(circuitContext);
}
