using TheBrain.Core.Model.Api;

namespace TheBrain.Cloud.Core;

/// <summary>A user as the server knows it.</summary>
public class CommonUser
{
    public Guid Id { get; set; }
    public string? EmailAddress { get; set; }
    public string? Username { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public UserType UserType { get; set; }
    public AccountType AccountType { get; set; }
    public bool IsVerified { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsNamed { get; set; }
    public DateTime ServicesExpiry { get; set; }
}
