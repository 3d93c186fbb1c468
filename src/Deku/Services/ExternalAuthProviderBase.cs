using Microsoft.AspNetCore.WebUtilities;
using TheBrain.Cloud.Core;
using TheBrain.Sys.Logging;
using VulcanShared.Services.ExternalAuth;

namespace Deku.Services;

/// <summary>
/// Browser sign-in: opens the SSO start page (or the authorize page) through the platform, and finishes when the
/// platform hands the callback URL (brain://auth0/callback or https://.../auth/callback) to <see cref="HandleAuthCallback"/>.
/// </summary>
public abstract class ExternalAuthProviderBase : IExternalAuthProvider
{
    private static readonly ILogger logger = LogManager.GetLogger("Deku.Services.ExternalAuthProviderBase");
    private const string RedirectUri = "brain://auth0/callback";

    private static TaskCompletionSource<string>? _pendingCallback;

    protected readonly CloudConfiguration _cloudConfiguration;
    protected readonly System.Net.Http.IHttpClientFactory _httpClientFactory;

    protected ExternalAuthProviderBase(CloudConfiguration cloudConfiguration, System.Net.Http.IHttpClientFactory httpClientFactory)
    {
        _cloudConfiguration = cloudConfiguration;
        _httpClientFactory = httpClientFactory;
    }

    protected abstract Task OpenBrowserAsync(string url);

    protected virtual bool UsesSsoStartPage => false;

    public async Task<string?> SignInAsync(CancellationToken cancellationToken = default)
    {
        var state = Guid.NewGuid().ToString("N");
        var callback = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _pendingCallback, callback)?.TrySetCanceled();

        var page = UsesSsoStartPage ? "/sso/start" : "/authorize";
        var url = QueryHelpers.AddQueryString(_cloudConfiguration.ServerUrl.TrimEnd('/') + page,
            new Dictionary<string, string?> { ["response_type"] = "code", ["redirect_uri"] = RedirectUri, ["state"] = state });
        await OpenBrowserAsync(url);

        using var registration = cancellationToken.Register(() => callback.TrySetCanceled());
        var query = QueryHelpers.ParseQuery(new Uri(await callback.Task).Query);
        if (query["state"] != state)
        {
            logger.Warn(LogMessage.Create("Sign-in callback with a stale or missing state ignored"));
            return null;
        }
        return query.TryGetValue("code", out var code) ? code.ToString() : null;
    }

    /// <summary>Hands the sign-in callback URL, as delivered to the app, to the sign-in waiting for it.</summary>
    public static void HandleAuthCallback(string url)
    {
        if (Interlocked.Exchange(ref _pendingCallback, null) is { } callback) callback.TrySetResult(url);
        else logger.Info(LogMessage.Create("Sign-in callback received with no sign-in in progress"));
    }
}
