using TheBrain.Client;
using TheBrain.Sys;

namespace VulcanShared.Services;

/// <summary>Shows hosted dialogs in windows of their own; null from ShowAsync means "show it in the page".</summary>
public interface IDialogWindowService
{
    bool IsEnabled { get; set; }
    Task<HostedDialogRequest?> ShowAsync(HostedDialogRequest request);
    Task CloseAsync(HostedDialogRequest request, Task<WindowPageAnchor?>? shrinkInto = null);
    Task CloseTabDialogsAsync(Guid tabId, Type? contentType = null);
    bool HasDialogsToReopen(Guid tabId);
    IReadOnlyList<HostedDialogRequest> TakeDialogsToReopen(Guid tabId, Guid brainId);
}
