namespace TheBrain.Client;

/// <summary>Plain HttpClients; the process-wide proxy (HttpClient.DefaultProxy) applies to them.</summary>
public class StandardHttpClientFactory : IHttpClientFactory
{
    public HttpClient CreateClient() => new();
}
