using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

/// <summary>
/// macOS: the default app for .md is chosen in Finder (Get Info, "Open with", Change All), so the state is not
/// read here and the reason names where to make the change.
/// </summary>
public sealed class MacLocalFileAssociations : ILocalFileAssociations
{
    public bool ConfirmsInSystemUi => false;

    public Task<DefaultAppState> GetMarkdownStateAsync() => Task.FromResult(DefaultAppState.Undetermined);

    public Task<string?> MakeDefaultForMarkdownAsync() =>
        Task.FromResult<string?>("on macOS the default app for Markdown files is set in Finder: Get Info, Open with, Change All");
}
