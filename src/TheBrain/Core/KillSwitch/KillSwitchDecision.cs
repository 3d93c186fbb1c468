namespace TheBrain.Core.KillSwitch;

/// <summary>Whether a kill-switch rule blocks this version, and which.</summary>
public class KillSwitchDecision
{
    public static readonly KillSwitchDecision NotBlocked = new(null);

    private KillSwitchDecision(KillSwitchRule? matchedRule) => MatchedRule = matchedRule;

    public KillSwitchRule? MatchedRule { get; }
    public bool IsBlocked => MatchedRule != null;

    public static KillSwitchDecision Evaluate(IEnumerable<KillSwitchRule>? rules, Version version) =>
        new(rules?.FirstOrDefault(r => r.Matches(version)));
}
