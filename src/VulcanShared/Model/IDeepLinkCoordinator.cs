namespace VulcanShared.Model;

/// <summary>Hands a deep link to the window and tab that should take it.</summary>
public interface IDeepLinkCoordinator
{
    Task HandleDeepLinkAsync(string url);
}
