namespace VulcanShared.Services.ExternalAuth;

/// <summary>Exchanges a licence key for an account token with the account server.</summary>
public interface IExternalAuthExchangeService
{
}
