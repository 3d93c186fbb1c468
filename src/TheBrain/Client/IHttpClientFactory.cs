namespace TheBrain.Client;

/// <summary>Makes the HttpClient the client libraries talk to servers with (proxy settings applied).</summary>
public interface IHttpClientFactory
{
    HttpClient CreateClient();
}
