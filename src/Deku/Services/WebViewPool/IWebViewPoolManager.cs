namespace Deku.Services.WebViewPool;

/// <summary>The web-view pool of one window.</summary>
public interface IWebViewPoolManager
{
    int Id { get; }
}
