namespace VulcanShared.Services.CircuitSupervision;

/// <summary>What kind of page a supervised circuit belongs to.</summary>
public enum SupervisedCircuitKind { Unknown, MainWindow, PoolView, Lightweight }

public enum SupervisorActionType { ReloadViewSmart, ReloadWindow, TerminateCircuit }

/// <summary>A recovery step the supervisor core asks its host to carry out.</summary>
public record SupervisorAction(SupervisorActionType Type, string CircuitId, SupervisedCircuitKind Kind, int WindowId, int SlotId, string Reason)
{
    public override string ToString() => $"{Type} circuit={CircuitId} kind={Kind} window={WindowId} slot={SlotId} ({Reason})";
}

/// <summary>The core's answer to a poisoned module map: an optional action, and whether the error page is suppressed.</summary>
public record PoisonRecoveryResult(SupervisorAction? Action, bool SuppressErrorPage, string Reason);
