namespace TheBrain.Core;

/// <summary>A client's account changed: signed in, signed out or switched.</summary>
public class AccountChangedEventArgs : EventArgs
{
    public Guid OldUserId { get; init; }

    public Guid NewUserId { get; init; }

    public bool IsAccountSwitch { get; init; }
}
