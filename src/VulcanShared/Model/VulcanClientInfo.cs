using TheBrain.Client.Model;

namespace VulcanShared.Model;

/// <summary>This client and its signed-in user (none: the local user).</summary>
public class VulcanClientInfo
{
    public Account? Account { get; set; }
    public Guid UserId => Account?.UserId ?? Account.LOCAL_USER_ID;
    public bool IsLoggedIn => Account != null;
    public Guid ClientId { get; } = Guid.NewGuid();
}
