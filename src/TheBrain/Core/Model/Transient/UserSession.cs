namespace TheBrain.Core.Model.Transient;

/// <summary>A signed-in session of a user.</summary>
public class UserSession
{
    public Guid UserId { get; set; }
}

/// <summary>An e-mail verification code sent to a user.</summary>
public class VerificationCode
{
    public Guid UserId { get; set; }
    public string? Code { get; set; }
}
