using System.Security.Cryptography;
using System.Text;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Time-limited access to the developer tools: a password bound to the user's email and the day (UTC) turns them
/// on for <see cref="AccessDuration"/>.
/// </summary>
public class DevToolsAccessService
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.DevToolsAccessService");

    public static readonly TimeSpan AccessDuration = TimeSpan.FromHours(8);

    private DateTime? _enabledUntilUtc;

    public bool IsDevToolsEnabled => _enabledUntilUtc > DateTime.UtcNow;

    /// <summary>"h:mm" left while enabled, else null.</summary>
    public string? TimeRemaining => IsDevToolsEnabled ? (_enabledUntilUtc!.Value - DateTime.UtcNow).ToString(@"h\:mm") : null;

    public bool TryEnableDevTools(string userEmail, string password)
    {
        if (string.IsNullOrWhiteSpace(userEmail) || !string.Equals(password?.Trim(), GeneratePassword(userEmail), StringComparison.OrdinalIgnoreCase))
        {
            logger.Warn(LogMessage.Create("DevTools access refused: wrong password"));
            return false;
        }
        _enabledUntilUtc = DateTime.UtcNow + AccessDuration;
        logger.Info(LogMessage.Create($"DevTools access enabled for {AccessDuration.TotalHours}h"));
        return true;
    }

    /// <summary>Today's password for the email.</summary>
    public static string GeneratePassword(string userEmail)
    {
        var seed = $"devtools|{userEmail.Trim().ToLowerInvariant()}|{DateTime.UtcNow:yyyy-MM-dd}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)))[..10].ToLowerInvariant();
    }
}
