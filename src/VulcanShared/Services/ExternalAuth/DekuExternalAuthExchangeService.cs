namespace VulcanShared.Services.ExternalAuth;

/// <summary>The licence-key exchange; the account server can't be reached here, so no exchange is made.</summary>
public class DekuExternalAuthExchangeService : IExternalAuthExchangeService
{
}
