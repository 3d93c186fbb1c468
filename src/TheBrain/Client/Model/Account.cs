namespace TheBrain.Client.Model;

/// <summary>A signed-in user's account; LOCAL_USER_ID is the user of a signed-out app.</summary>
public class Account
{
    public static readonly Guid LOCAL_USER_ID = new("00000000-0000-0000-0000-00000000000a");

    public Guid UserId { get; set; }
    public string? Username { get; set; }
    public string? EmailAddress { get; set; }
}
