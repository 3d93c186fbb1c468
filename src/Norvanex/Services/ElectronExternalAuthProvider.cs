using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Deku.Services;
using TheBrain.Cloud.Core;

namespace Norvanex.Services;

/// <summary>
/// Electron implementation of IExternalAuthProvider using ElectronNET.
/// Opens the user's default browser for OAuth authentication.
/// </summary>
public class ElectronExternalAuthProvider : ExternalAuthProviderBase
{
    public ElectronExternalAuthProvider(
        CloudConfiguration cloudConfiguration,
        System.Net.Http.IHttpClientFactory httpClientFactory)
        : base(cloudConfiguration, httpClientFactory)
    {
    }

    protected override Task OpenBrowserAsync(string url)
    {
        return Electron.Shell.OpenExternalAsync(url);
    }

    protected override bool UsesSsoStartPage => true;
}
