namespace TheBrain.Core.UpdateChannels;

/// <summary>
/// Whether this build's release channel may run. The stable channel always may; another channel only
/// with a grant from the server: a closed channel is blocked, and one with no grant yet waits for a sign-in.
/// </summary>
public class ChannelAccessDecision
{
    public const string StableChannel = "stable";

    public bool IsBlocked { get; private init; }
    public bool RequiresSignIn { get; private init; }
    public string Channel { get; private init; } = StableChannel;

    /// <param name="grants">The server's answer per channel: true granted, false closed.</param>
    public static ChannelAccessDecision Evaluate(IReadOnlyDictionary<string, bool>? grants, string channel)
    {
        if (string.Equals(channel, StableChannel, StringComparison.OrdinalIgnoreCase)) return new() { Channel = channel };
        if (grants != null && grants.TryGetValue(channel.ToLowerInvariant(), out var granted))
            return new() { Channel = channel, IsBlocked = !granted };
        return new() { Channel = channel, IsBlocked = true, RequiresSignIn = true };
    }
}
