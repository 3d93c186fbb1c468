using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Orion.Shared.Middleware;

namespace Norvanex.Services;

/// <summary>The "OrionApiKey" scheme: the user is the owner of the request's local API key (Name = user id).</summary>
public class LocalOrionApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly IOrionClientSettings _clientSettings;

    public LocalOrionApiKeyAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, UrlEncoder encoder, IOrionClientSettings clientSettings)
        : base(options, loggerFactory, encoder)
    {
        _clientSettings = clientSettings;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (LocalOrionApiKeyMiddleware.ReadApiKey(Request) is not { } key)
            return Task.FromResult(AuthenticateResult.NoResult());
        if (_clientSettings.FindUserIdByApiKey(key) is not { } userId)
            return Task.FromResult(AuthenticateResult.Fail("The API key is not valid."));

        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.Name, userId.ToString()),
            new Claim(ClaimTypes.NameIdentifier, userId.ToString())
        }, Scheme.Name);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
    }
}
