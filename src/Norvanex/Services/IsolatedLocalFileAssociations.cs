using System.Threading.Tasks;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

/// <summary>
/// The isolated dev instance's handler registration - nothing registered, so opening a Markdown file
/// from another app doesn't hand it to a dev instance instead of the installed TheBrain
/// </summary>
public sealed class IsolatedLocalFileAssociations : ILocalFileAssociations
{
    public bool ConfirmsInSystemUi
    {
        get
        {
            return false;
        }
    }

    public Task<DefaultAppState> GetMarkdownStateAsync()
    {
        return Task.FromResult(DefaultAppState.Undetermined);
    }

    public Task<string> MakeDefaultForMarkdownAsync()
    {
        // The reason is known and says more than the generic one, naming what's wrong
        // instead of only that something is
        return Task.FromResult("a development run with data of its own leaves the default app to the installed TheBrain");
    }
}
