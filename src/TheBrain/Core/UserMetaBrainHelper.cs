using System.Security.Cryptography;
using System.Text;

namespace TheBrain.Core;

/// <summary>The user's meta brain (the Brain Box): one per user, its id derived from the user id.</summary>
public static class UserMetaBrainHelper
{
    public static Guid GetBrainId(Guid userId) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes("user-meta-brain:" + userId)));

    public static bool IsUserMetaBrainId(Guid brainId, Guid userId) =>
        brainId != Guid.Empty && brainId == GetBrainId(userId);
}
