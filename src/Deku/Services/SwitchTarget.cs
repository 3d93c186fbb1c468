namespace Deku.Services;

/// <summary>The account an account switch goes to.</summary>
public class SwitchTarget
{
    public SwitchTarget(Guid userId) => UserId = userId;

    public Guid UserId { get; }
}
