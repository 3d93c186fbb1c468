namespace Deku.Services;

/// <summary>
/// Deep links name a brain and optionally a thought by id (brain://{brainId}/{thoughtId}, or those ids in the path
/// of a link to the app's site); they route to /brain/{brainId}[/{thoughtId}].
/// </summary>
public class DeepLinkService : IDeepLinkService
{
    public Task<string?> ParseDeepLinkUriAsync(Uri uri)
    {
        var ids = Ids(uri);
        return Task.FromResult(ids.Count switch
        {
            0 => null,
            1 => $"/brain/{ids[0]}",
            _ => $"/brain/{ids[0]}/{ids[1]}"
        });
    }

    /// <summary>The ids in a deep link's host and path, in order.</summary>
    public static List<Guid> Ids(Uri uri) =>
        uri.Host.Split('/').Concat(uri.AbsolutePath.Split('/'))
            .Select(part => Guid.TryParse(part, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).ToList();
}
