using System.Security.Cryptography;
using System.Text;
using TheBrain.Client.Model;

namespace TheBrain.Client;

/// <summary>
/// Stand-in for the product's account server at sign-in: any non-empty user name and password sign in, as an account
/// for that name whose user id is made from the name (the same name always has the same id). It checks no password
/// and grants nothing more: licences, sync and thumbnails still answer as unreachable (OfflineServerLogicConnector).
/// The code that sign-in with the browser brings back (IExternalAuthProvider) is taken as a user name is, with itself
/// as the password (LoginPage): it signs in as the account of that name.
/// </summary>
public static class OfflineAccountServer
{
    public static Task<(Account? Account, string? Error)> SignInAsync(string username, string password)
    {
        username = username.Trim();
        if (username.Length == 0 || string.IsNullOrEmpty(password))
            return Task.FromResult<(Account?, string?)>((null, "Sign-in refused: a user name and a password are needed."));
        var account = new Account
        {
            UserId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(username.ToLowerInvariant()))),
            Username = username,
            FirstName = username.Split('@')[0],
            EmailAddress = username.Contains('@') ? username : null,
            IsAuthenticated = true,
        };
        return Task.FromResult<(Account?, string?)>((account, null));
    }
}
