using TheBrain.Client.Model;

namespace TheBrain.Client;

/// <summary>The accounts that can be switched to: every signed-in account but the local user.</summary>
public static class SignedInAccounts
{
    public static List<Account> GetSignedInAccounts(IClientLogic clientLogic)
        => clientLogic.SignedInAccounts.Where(account => account.UserId != Account.LOCAL_USER_ID).ToList();
}
