namespace Deku.Services;

/// <summary>Turns a deep link (brain://...) into the app route it points at.</summary>
public interface IDeepLinkService
{
    Task<string?> ParseDeepLinkUriAsync(Uri uri);
}
