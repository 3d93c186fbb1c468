using System;
using System.Net;
using System.Net.Http;

using TheBrain.Client;
using TheBrain.Sys.Logging;
using IHttpClientFactory = TheBrain.Client.IHttpClientFactory;

namespace Norvanex.Services;


/// <summary>
/// Factory for creating HttpClient instances with proper proxy configuration for Electron environment
/// </summary>
public class ElectronHttpClientFactory : IHttpClientFactory
{
    private readonly CoreSettings _coreSettings;
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.ElectronHttpClientFactory");
    /// <summary>
    /// Initializes a new instance of the ElectronHttpClientFactory class
    /// </summary>
    /// <param name="coreSettings">Core settings containing proxy configuration</param>
    public ElectronHttpClientFactory(CoreSettings coreSettings)
    {
        _coreSettings = coreSettings;
    }

    /// <summary>
    /// Creates an HttpClient instance with proper proxy configuration
    /// </summary>
    /// <returns>Configured HttpClient instance</returns>
    public HttpClient CreateClient()
    {
        HttpClient httpClient;
        
        if (_coreSettings.UseProxy)
        {
            try
            {
                string proxyUrl = _coreSettings.ProxyAddress + ":" + _coreSettings.ProxyPort;
                var credentials = new NetworkCredential(_coreSettings.ProxyUsername, _coreSettings.ProxyPassword);
                
                var proxy = new WebProxy(proxyUrl, false)
                {
                    Credentials = credentials
                };
                
                // The proxy credentials sit on the WebProxy. Credentials on the handler stay null,
                // so target servers never receive them, and PreAuthenticate sends them to the
                // proxy up front.
                var handler = new HttpClientHandler()
                {
                    Proxy = proxy,
                    PreAuthenticate = true,
                    UseDefaultCredentials = false,
                    Credentials = null
                };
                
                // The client owns this new handler and disposes it along with itself.
                httpClient = new HttpClient(handler);
                logger.Debug(LogMessage.Create($"Created HttpClient with proxy: {proxyUrl}"));
            }
            catch (Exception ex)
            {
                // Any setup failure, such as a malformed proxy address, yields a direct client, so
                // requests then bypass the proxy.
                logger.Error(LogMessage.Create($"Failed to setup proxy. Exception: {ex}"));

                httpClient = new HttpClient();
            }
        }
        else
        {
            httpClient = new HttpClient();
        }
        
        // Set common timeout
        httpClient.Timeout = TimeSpan.FromMinutes(2);
        
        return httpClient;
    }
} 
