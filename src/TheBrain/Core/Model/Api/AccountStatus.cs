namespace TheBrain.Core.Model.Api;

/// <summary>An account's standing with the server.</summary>
public class AccountStatus
{
    public AccountType AccountType { get; set; }
}

/// <summary>An invitation to a brain or an organization.</summary>
public class Invitation
{
    public Guid Id { get; set; }
}

/// <summary>Where a new account came from (campaign, referrer).</summary>
public class AccountAttributionInfo
{
    public string? Source { get; set; }
}
