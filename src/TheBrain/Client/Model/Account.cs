namespace TheBrain.Client.Model;

/// <summary>A user account; LOCAL_USER_ID is the signed-out local user's.</summary>
public class Account
{
    public static readonly Guid LOCAL_USER_ID = new("00000000-0000-0000-0000-00000000000a");

    public Guid? UserId { get; set; }

    public string? Username { get; set; }

    /// <summary>Whether the account signed in with the server (the local user never has).</summary>
    public bool IsAuthenticated { get; set; }

    public string? EmailAddress { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }
}
