namespace VulcanShared.Services.ExternalAuth;

/// <summary>Sign-in through the system browser (OAuth / SSO).</summary>
public interface IExternalAuthProvider
{
    /// <summary>Opens the sign-in page in the browser and waits for its callback: the authorization code, or null.</summary>
    Task<string?> SignInAsync(CancellationToken cancellationToken = default);
}
